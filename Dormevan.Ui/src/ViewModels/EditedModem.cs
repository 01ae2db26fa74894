namespace Dormevan.Ui.ViewModels;

/// <summary>
/// Форма добавления и изменения модема; Name — COM-порт.
/// </summary>
public class EditedModem
{
    public Guid Id { get; set; }
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Name { get; set; } = string.Empty;
    public string InitString { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to Опрос, so a new modem gets that usage kind unless changed.
    /// </summary>
    public ModemKind UsageKind { get; set; } = ModemKind.Опрос;
}
