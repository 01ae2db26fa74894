using Dormevan.LPort.OpcServer.Interface;

namespace Dormevan.Ui;

/// <summary>
/// Новое, ещё не сохранённое устройство: свой Id, включено в опрос, состояния опроса нет.
/// </summary>
public class ModelDevice : ILPortDevice
{
    public ModelDevice(string Name, string Url)
    {
        // Each instance gets a new Id. Two devices with the same name and URL are therefore
        // distinct.
        Id = Guid.NewGuid();
        this.Name = Name;
        this.Url = Url;
        IsEnabled = true;
    }

    public Guid Id { get; }
    public string Name { get; set; }
    public string Url { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsChanged { get; set; }
    /// <summary>
    /// These members are fixed, so a new device always reports unknown status, no queue position
    /// and zero counters.
    /// </summary>
    public bool IsConfigRead => false;
    public CommunicationStatus Status => CommunicationStatus.Unknown;
    public int? QueuePosition => null;
    public string LastError => null;
    public DateTime? LastCall => null;
    public DateTime? LastSuccessCall => null;
    public int TotalCallsCount => 0;
    public int FailedCallsCount => 0;
    public DateTime? AdviseDepth => null;
    public int SentBytes => 0;
    public int ReceivedBytes => 0;
    public TimeSpan? DisplayDeviceTimeDelta => null;
}
