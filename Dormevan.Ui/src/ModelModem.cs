/*
 * Holds one modem's settings behind IModemInfo: the constructor wraps host and port in a
 * ServerInfo, assigns a fresh random Guid and fills every field, and later callers may replace
 * most values through setters.
 */
using Dormevan.LPort.OpcServer.Interface;

namespace Dormevan.Ui;

public class ModelModem : IModemInfo
{
    private Guid uid;
    private ServerInfo serverInfo;
    private String portName;
    private String simId;
    private String initString;
    private ModemUsageKind usageKind;
    private string selfPhoneNumber;

    /// <summary>
    /// Omitted arguments default to the AT&amp;F init string and Masterless usage; SIM id and own
    /// phone number always start as the same fixed values.
    /// </summary>
    internal ModelModem(string host, int port, string name, String init = "AT&F", ModemUsageKind kind = ModemUsageKind.Masterless)
    {
        uid = Guid.NewGuid();
        serverInfo = new ServerInfo { Host = host, Port = port };
        portName = name;
        simId = "2500112344553788264";
        initString = init;
        usageKind = kind;
        selfPhoneNumber = "89990000000";
    }

    /// <summary>
    /// Id has no setter, so it keeps its construction Guid.
    /// </summary>
    public Guid Id
    {
        get => uid;
    }

    public ServerInfo ServerInfo
    {
        get => serverInfo;
        set => serverInfo = value;
    }

    public String PortName
    {
        get => portName;
        set => portName = value;
    }

    public String SimId
    {
        get => simId;
    }
    
    public String InitString
    {
        get => initString;
        set => initString = value;
    }

    public ModemUsageKind UsageKind
    {
        get => usageKind;
        set => usageKind = value;
    }
    
    public String SelfPhoneNumber
    {
        get => selfPhoneNumber;
        set => selfPhoneNumber = value;
    }

    public String CurrentState => throw new NotImplementedException();

}
