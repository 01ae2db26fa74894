/*
 * Names the configuration section that SettingsManager binds into ApplicationSettings.
 */
namespace Dormevan.Ui.Data.Configuration;

public static class ConfigurationConstants
{
    public static readonly string ApplicationSettingsSection = "ApplicationSettings";
}
