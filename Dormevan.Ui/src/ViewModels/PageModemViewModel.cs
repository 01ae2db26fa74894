namespace Dormevan.Ui.ViewModels;

/// <summary>
/// Строка таблицы модемов. Тип модема хранится текстом ("Опрос", "Прием", "Универсальный").
/// </summary>
public class PageModemViewModel
{
    public int Number { get; }
    public Guid Id { get; }
    public string Host { get; }
    public string Port { get; }
    /// <summary>
    /// COM-порт модема.
    /// </summary>
    public string Name { get; }
    public string SimId { get; }
    public string InitString { get; }
    public string ModemUsageKind { get; }
    public string SelfPhoneNumber { get; }
    public string CurrentState { get; }

    /// <summary>
    /// Parameter order differs from the property order: PortName comes ninth and is stored in Name,
    /// so positional callers must follow this list.
    /// </summary>
    public PageModemViewModel(int Number, Guid Id, string Host, string Port, string SimId, string InitString,
        string UsageKind, string SelfPhone, string PortName, string CurrentState)
    {
        this.Number = Number;
        this.Id = Id;
        this.Host = Host;
        this.Port = Port;
        this.SimId = SimId;
        this.InitString = InitString;
        ModemUsageKind = UsageKind;
        SelfPhoneNumber = SelfPhone;
        Name = PortName;
        this.CurrentState = CurrentState;
    }

    /// <summary>
    /// Matches on Id alone; Number, Host and the rest are ignored, and an empty sequence gives
    /// false.
    /// </summary>
    public bool CompareModemWithModelsById(IEnumerable<PageModemViewModel> modems) => modems.Any(modem => modem.Id == Id);
}
