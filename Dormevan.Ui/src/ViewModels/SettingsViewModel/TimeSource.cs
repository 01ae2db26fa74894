/*
 * Time source options; the default value 0 equals the first member.
 */
namespace Dormevan.Ui.ViewModels.SettingsViewModel;

public enum TimeSource
{
    Отключен = 0,
    Локальный = 1,
    NTP_Сервер = 2
}
