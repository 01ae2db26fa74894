/*
 * Defines the scheme names for TCP/IP device addresses and gathers all five in the Addresses list,
 * starting with the automatic one.
 */
namespace Dormevan.Ui.Data.DeviceAddressSchemes;

public static class TcpIpAddressScheme
{
    public const string AutoAddress = "ip-auto";
    public const string HttpAddress = "http-trf";
    public const string HttpsAddress = "https-trf";
    public const string TcpAddress = "tcp-trf";
    public const string UdpAddress = "udp-lapb-trf";

    public static readonly List<string> Addresses = new()
    {
        AutoAddress,
        HttpAddress,
        HttpsAddress,
        TcpAddress,
        UdpAddress
    };
}
