using Dormevan.LPort.OpcServer.Interface;

namespace Dormevan.Ui.Services;

/// <summary>
/// Копия устройства сервера для правки в UI (как DeviceStateWrapper в 004): заданные Name, Url,
/// IsEnabled и IsChanged перекрывают значения устройства, остальное читается из него.
/// </summary>
public class DeviceWrapper : ILPortDevice
{
    private readonly ILPortDevice _orig;
    private string _name;
    private string _url;
    private bool? _isEnabled;
    private bool? _isChanged;

    public DeviceWrapper(ILPortDevice orig)
    {
        _orig = orig;
    }

    public Guid Id => _orig.Id;
    /// <summary>
    /// A null backing field means "not overridden", so setting Name or Url to null brings back the
    /// device's own value.
    /// </summary>
    public string Name { get => _name ?? _orig.Name; set => _name = value; }
    public string Url { get => _url ?? _orig.Url; set => _url = value; }
    public bool IsEnabled { get => _isEnabled ?? _orig.IsEnabled; set => _isEnabled = value; }
    public bool IsChanged { get => _isChanged ?? _orig.IsChanged; set => _isChanged = value; }
    /// <summary>
    /// These members are read from the wrapped device on every access, not captured when the
    /// wrapper is built.
    /// </summary>
    public bool IsConfigRead => _orig.IsConfigRead;
    public CommunicationStatus Status => _orig.Status;
    public int? QueuePosition => _orig.QueuePosition;
    public string LastError => _orig.LastError;
    public DateTime? LastCall => _orig.LastCall;
    public DateTime? LastSuccessCall => _orig.LastSuccessCall;
    public int TotalCallsCount => _orig.TotalCallsCount;
    public int FailedCallsCount => _orig.FailedCallsCount;
    public DateTime? AdviseDepth => _orig.AdviseDepth;
    public int SentBytes => _orig.SentBytes;
    public int ReceivedBytes => _orig.ReceivedBytes;
    public TimeSpan? DisplayDeviceTimeDelta => _orig.DisplayDeviceTimeDelta;
}
