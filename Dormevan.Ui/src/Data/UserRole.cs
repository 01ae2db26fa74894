/*
 * Maps role names to their display texts and back.
 */
using System;

namespace Dormevan.Ui.Data;

public static class UserRole
{
    public const string AdministratorText = "Администратор";

    public const string GuestText = "Гость";

    public const string DeviceModeratorText = "Модератор устройств";
    
    public const string AdministratorRoleName = "Administrator";

    public const string GuestRoleName = "Guest";

    public const string DeviceModeratorRoleName = "DeviceModerator";

    /// <summary>
    /// Any name that is not one of the three role names, including null, falls to the discard and
    /// gives an empty string.
    /// </summary>
    public static string BuildCorrectStringName(string name)
    {
        var roleDescription = name switch
        {
            AdministratorRoleName => AdministratorText,
            GuestRoleName => GuestText,
            DeviceModeratorRoleName=> DeviceModeratorText,
            _ => string.Empty
        };

        return roleDescription;
    }
    
    /// <summary>
    /// Unlike the reverse lookup, any text that is not one of the three display texts, including
    /// null, throws ArgumentOutOfRangeException rather than returning a default.
    /// </summary>
    public static string BuildRoleNameFromTextEquivalent(string text)
    {
        var roleDescription = text switch
        {
            AdministratorText => AdministratorRoleName,
            GuestText => GuestRoleName,
            DeviceModeratorText => DeviceModeratorRoleName,
            _ => throw new ArgumentOutOfRangeException(nameof(text), text, null)
        };

        return roleDescription;
    }
};
