/*
 * Holds two read-only setting-name strings shared by other code.
 */
namespace Dormevan.Ui.Data;

public static class Constant
{
    public static readonly string AuthenticationSettingsName = "UsersDataPath";
    public static readonly string LogFileSettingsName = "LogFilePath";
}
