namespace Dormevan.Ui.ViewModels.SettingsViewModel;

/// <summary>
/// Общие настройки сервера (LPortCommonServerSettings и IsMainServer).
/// </summary>
public class CommonSettingsViewModel
{
    public TimeSpan MinInstantDataReadInterval { get; set; }
    public TimeSpan MinArchiveDataReadInterval { get; set; }
    public TimeSpan FailedArchiveReReadInterval { get; set; }
    /// <summary>
    /// An int count despite the Interval suffix, unlike the three TimeSpan settings above it.
    /// </summary>
    public int FailedArchiveReReadCountInterval { get; set; }
    public bool IsMainServer { get; set; }
}
