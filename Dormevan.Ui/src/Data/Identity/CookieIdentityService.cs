/*
 * Checks login credentials against users stored in an XML file and, on a match, builds a
 * cookie-authentication principal carrying name and role claims. CanLogin reloads the whole file
 * on every call, takes the children of a UsersRoot element under the document root, deserializes
 * each into XmlUserIdentity and keeps the first whose name matches and whose stored password
 * verifies. Any failure returns false with an empty principal.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.Configuration;
using Dormevan.Ui.Data.Identity.Models;
using Dormevan.Ui.Extensions;

namespace Dormevan.Ui.Data.Identity;

public class CookieIdentityService
{
    private readonly string _authenticationFilePath;
    private readonly IConfiguration _configuration;
    private readonly Hash _hash;

    public CookieIdentityService(IConfiguration configuration, Hash hash)
    {
        _configuration = configuration;
        _hash = hash;
        // The path is copied once here, so later configuration changes do not reach this instance.
        _authenticationFilePath = _configuration.GetSection(Constant.AuthenticationSettingsName).Value;
    }

    /// <summary>
    /// Проверяет возможно ли логиниться пользователю
    /// </summary>
    /// <param name="user">Пользователь с паролем и именем, из формы</param>
    public async Task<(bool IsCanIdentity, ClaimsPrincipal Principal)> CanLogin(CustomIdentityUser user)
    {
        var xDocument = await GetXmlDocument();

        var users = GetUsersElementsFromDocument(xDocument);

        if (users is null)
        {
            // A missing root or UsersRoot element counts as having no users, so login fails
            // instead of throwing.
            return (false, new ClaimsPrincipal());
        }

        var deserializedUsers = GetDeserializedUsers(users).ToList();

        var existedUser = deserializedUsers
            .FirstOrDefault(userXml =>
                userXml is not null &&
                userXml.Name == user.UserName &&
                _hash.VerifyPassword(user.Password, userXml.Password, _hash.GenerateDefaultSalt()));

        return existedUser is null
            ? (false, new ClaimsPrincipal())
            : (true, BuildUserClaimsPrincipal(existedUser));
    }

    /// <summary>
    /// Создание клейма из пользователя
    /// </summary>
    /// <param name="user">Существующий пользователь</param>
    /// <returns></returns>
    private ClaimsPrincipal BuildUserClaimsPrincipal(XmlUserIdentity user)
    {
        var claims = new List<Claim>
        {
            new (ClaimTypes.Name, user.Name),
            new (ClaimTypes.Role, user.Role),
        };

        // Giving the identity a non-null authentication type makes IsAuthenticated report true.
        var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);

        return new ClaimsPrincipal(identity);
    }

    private async Task<XDocument> GetXmlDocument()
    {
        // A missing file makes the StreamReader constructor throw, and CanLogin lets that
        // exception propagate.
        using var fileReader = new StreamReader(_authenticationFilePath);
        var xDocument = await XDocument.LoadAsync(fileReader, LoadOptions.None, default);
        return xDocument;
    }

    /// <summary>
    /// Получение сериализованных объектов из xml документа
    /// </summary>
    /// <param name="xDocument">xml документ</param>
    /// <returns></returns>
    private List<XElement>? GetUsersElementsFromDocument(XDocument xDocument)
    {
        var root = xDocument.Root;

        if (root is null)
        {
            return null;
        }

        var users = root.Element("UsersRoot");

        if (users is null)
        {
            return null;
        }

        // Every child element of UsersRoot is treated as a user, whatever its tag name.
        return users.Elements().ToList();
    }

    private IEnumerable<XmlUserIdentity?> GetDeserializedUsers(IEnumerable<XElement> users)
    {
        return users.Select(xmlUser => xmlUser.DeserializeXmlToObject<XmlUserIdentity>());
    }
}
