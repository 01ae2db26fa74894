/*
 * Defines the two OPC UA address schemes, opc.tcp and opc.https, and collects them in
 * OpcUaAddresses.
 */
namespace Dormevan.Ui.Data.DeviceAddressSchemes;

public static class OpcUaAddressScheme
{
    public const string TcpAddress = "opc.tcp";
    public const string HttpsAddress = "opc.https";

    public static readonly List<string> OpcUaAddresses = new()
    {
        TcpAddress,
        HttpsAddress
    };
}
