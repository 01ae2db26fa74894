namespace Dormevan.Ui.ViewModels.SettingsViewModel;

/// <summary>
/// Главные настройки сервера (LPortMainServerSettings).
/// </summary>
public class MainSettingsViewModel
{
    public TimeSource TimeSource { get; set; }
    /// <summary>
    /// Starts empty rather than null; NtpPort starts at 0 until set.
    /// </summary>
    public string NtpHost { get; set; } = string.Empty;
    public int NtpPort { get; set; }
}
