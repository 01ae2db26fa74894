/*
 * Lists the scheme names for GSM and AT device addresses and groups some of them so an address
 * scheme can be classed as HTTP or TRF. Both checks are exact, case-sensitive matches using
 * List.Contains.
 */
namespace Dormevan.Ui.Data.DeviceAddressSchemes;

public static class GsmAddressScheme
{
    public const string AutoAddress = "at-auto";
    public const string GsmTrfAddress = "gsm-lapb-trf";
    public const string AtTrfAddress = "at-lapb-trf";
    public const string GsmAddress = "gsm";
    public const string GsmHttpAddress = "gsm-http-trf";
    public const string GsmLapbHttpAddress = "gsm-lapb-http-trf";
    public const string AtHttpAddress = "at-lapb-http-trf";
    public const string AtHttpsAddress = "at-lapb-https-trf";

    /// <summary>
    /// Default LAPB addresses for each transport: 0 for TRF, and the HTTP and HTTPS ports 80 and
    /// 443.
    /// </summary>
    public const int DefaultTrfLapbAddress = 0;
    public const int DefaultHttpLapbAddress = 80;
    public const int DefaultHttpsLapbAddress = 443;

    public static readonly List<string> Addresses = new()
    {
        AutoAddress,
        GsmTrfAddress,
        AtTrfAddress,
        GsmAddress,
        GsmHttpAddress,
        GsmLapbHttpAddress,
        AtHttpAddress,
        AtHttpsAddress
    };

    /// <summary>
    /// AutoAddress and AtHttpsAddress are in neither group, so both checks return false for them.
    /// </summary>
    public static readonly List<string> HttpAddresses = new()
    {
        GsmAddress,
        GsmHttpAddress,
        GsmLapbHttpAddress,
        AtHttpAddress
    };

    public static readonly List<string> TrfAddresses = new()
    {
        GsmTrfAddress,
        AtTrfAddress
    };

    /// <summary>
    /// Compares the whole string, so only a bare scheme name such as gsm-http-trf returns true, not
    /// a full address.
    /// </summary>
    public static bool IsUrlIsHttp(string url)
    {
        return HttpAddresses.Contains(url);
    }

    public static bool IsUrlIsTrf(string url)
    {
        return TrfAddresses.Contains(url);
    }
}
