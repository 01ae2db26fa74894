using Dormevan.Ui.Data.Enums;

namespace Dormevan.Ui.ViewModels;

/// <summary>
/// Общий предок моделей адреса; по его наследникам EditedDeviceValidator выбирает правила.
/// </summary>
public abstract class DeviceAddressViewModel
{
    public ProtocolType ProtocolType { get; set; }
}

public class GsmViewModel : DeviceAddressViewModel
{
    /// <summary>
    /// Starts empty, which GsmValidator rejects, so a new model is invalid until a number is set.
    /// </summary>
    public string PhoneNumber { get; set; } = string.Empty;

    public GsmViewModel() { }

    public GsmViewModel(string phoneNumber, ProtocolType protocolType)
    {
        PhoneNumber = phoneNumber;
        ProtocolType = protocolType;
    }
}

public class TcpIpViewModel : DeviceAddressViewModel
{
    public string IpAddress { get; set; } = string.Empty;

    public TcpIpViewModel() { }

    public TcpIpViewModel(string ipAddress, ProtocolType protocolType)
    {
        IpAddress = ipAddress;
        ProtocolType = protocolType;
    }
}

public class SerialPortViewModel : DeviceAddressViewModel
{
    public string PortName { get; set; } = string.Empty;
    public int Speed { get; set; }

    public SerialPortViewModel() { }

    /// <summary>
    /// Unlike the other models, this constructor does not set ProtocolType, which keeps its
    /// default.
    /// </summary>
    public SerialPortViewModel(string portName, int speed)
    {
        PortName = portName;
        Speed = speed;
    }
}

public class OpcUaViewModel : DeviceAddressViewModel
{
    public string Address { get; set; } = string.Empty;

    public OpcUaViewModel() { }

    public OpcUaViewModel(string address, ProtocolType protocolType)
    {
        Address = address;
        ProtocolType = protocolType;
    }
}
