/*
 * Holds the page route strings in one place. GetConfigurationLink builds a device configuration
 * link from ConfigurationBase.
 */
using System;
using System.Net;

namespace Dormevan.Ui.Data;

public static class RoutePath
{
    public const string MainPage = "/";
    
    public const string Login = "/account/login";
    
    public const string Logout = "/account/logout";
    
    public const string Settings = "/settings";
    
    public const string ConfigurationBase = "/configuration/";
    
    public const string ModemManager = "/modem_manager";
    
    public const string AdminPage = "/admin";

    public const string LicensePage = "/licenses";

    /// <summary>
    /// The device id goes into the path, while the name and URL go into the query string, each
    /// URL-encoded. For example, the name "Pump 1" becomes DeviceName=Pump+1.
    /// </summary>
    public static string GetConfigurationLink(Guid deviceId, string deviceName, string url)
    {
        return $"{ConfigurationBase}{deviceId}?DeviceName={WebUtility.UrlEncode(deviceName)}&DeviceUrl={WebUtility.UrlEncode(url)}";
    }
}
