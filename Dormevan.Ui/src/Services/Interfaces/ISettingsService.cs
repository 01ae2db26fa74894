/*
 * Loads and saves the common settings and the main settings view models as two separate get and
 * save pairs.
 */
using Dormevan.Ui.ViewModels.SettingsViewModel;

namespace Dormevan.Ui.Services.Interfaces;

public interface ISettingsService
{
   CommonSettingsViewModel GetCommonSettings();
   void SaveCommonSettings(CommonSettingsViewModel commonSettings);
   MainSettingsViewModel GetMainSettings();
   void SaveMainSettings(MainSettingsViewModel mainSettings);
}
