/*
 * Creates the XML user store at the given path only when no file exists there yet. The new
 * document has an AuthenticationSettings root with an empty UsersRoot and a RolesRoot that holds
 * one empty element per role name.
 */
using System.Xml.Linq;

namespace Dormevan.Ui.Data;

public static class AuthUsersInitializer
{
    public static void CreateStorageStructure(string usersDataPath)
    {
        var roles = new List<string> { UserRole.AdministratorRoleName, UserRole.GuestRoleName, UserRole.DeviceModeratorRoleName };

        // An existing file is returned from untouched, so a store that lacks some roles is never
        // rewritten here.
        if (CheckIsStorageExists(usersDataPath))
        {
            return;
        }

        File.Create(usersDataPath).Dispose();

        var authenticationSettings = new XDocument(
            new XDeclaration("1.0", "utf-8", "yes"),
            new XElement("AuthenticationSettings",
                new XElement("UsersRoot"),
                new XElement("RolesRoot")
            )
        );
        
        // Role names become element names, so they must be valid XML names.
        roles.ForEach(role => authenticationSettings.Element("AuthenticationSettings")?.Element("RolesRoot")?.Add(new XElement(role)));
        
        authenticationSettings.Save(usersDataPath);
    }

    private static bool CheckIsStorageExists(string usersDataPath) => File.Exists(usersDataPath);
}
