/*
 * One user entry from the authentication XML file, mapped by the serializer to a User element with
 * Name, Password and Role children.
 */
using System;
using System.Xml.Serialization;

namespace Dormevan.Ui.Data.Identity.Models;

/// <summary>
/// Модель из xml файла
/// </summary>
[Serializable]
[XmlRoot("User")]
public class XmlUserIdentity
{
    [XmlElement("Name")]
    public string Name { get; set; } = string.Empty;

    [XmlElement("Password")]
    public string Password { get; set; } = string.Empty;

    [XmlElement("Role")]
    public string Role { get; set; } = string.Empty;

    /// <summary>
    /// Compares raw strings, unlike the hash check in CanLogin.
    /// </summary>
    public bool IsEqualToIdentityUser(CustomIdentityUser identityUser) =>
        Name == identityUser.UserName && Password == identityUser.Password;
}
