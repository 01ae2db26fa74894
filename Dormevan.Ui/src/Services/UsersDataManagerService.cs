/*
 * Manages application users stored in an XML authentication file whose path comes from
 * configuration. Every operation reloads the file through XmlWorkService and deserializes each
 * child of the UsersRoot element into a UserDto. It works on that in-memory list and, for changes,
 * writes the whole list back under UsersRoot. Passwords are hashed with Hash before they are
 * stored and are never handed to the view. Read failures produce an empty user list, while write
 * failures are logged and rethrown as InvalidOperationException with a fixed message.
 */
using Microsoft.Extensions.Configuration;
using Serilog;
using Dormevan.Ui.Data;
using Dormevan.Ui.Data.Dtos;
using Dormevan.Ui.Data.Exceptions;
using Dormevan.Ui.Extensions;
using Dormevan.Ui.ViewModels.UsersPageViewModels;

namespace Dormevan.Ui.Services;

public class UsersDataManagerService : IUserDataManagerService
{
    private readonly string _authenticationFilePath;
    private readonly IConfiguration _configuration;
    private readonly XmlWorkService _xmlWorkService;
    private readonly ILogger _logger;
    private readonly Hash _hash;

    public UsersDataManagerService(IConfiguration configuration,
        XmlWorkService xmlWorkService,
        ILogger logger,
        Hash hash)
    {
        _configuration = configuration;
        _xmlWorkService = xmlWorkService;
        _logger = logger;
        _hash = hash;
        // The path is read once here, so it stays fixed for the lifetime of the service; the
        // null-forgiving operator means a missing key is not checked at this point.
        _authenticationFilePath = _configuration.GetSection(Constant.AuthenticationSettingsName).Value!;
    }
    
    
    public async Task<IEnumerable<UserViewModel>> GetUsersAsync()
    {
        try
        {
            var xDocument = await _xmlWorkService.GetXmlDocumentAsync(_authenticationFilePath);
            var userXmlElements = _xmlWorkService.GetElementsFromDocument(xDocument, "UsersRoot");
            // A missing UsersRoot section throws InvalidOperationException, which the catch below
            // turns into an empty result.
            var userDtos = (userXmlElements ?? throw new InvalidOperationException()).Select(docElem => docElem.DeserializeXmlToObject<UserDto>()).ToList();
            // Entries that failed to deserialize are dropped before role names are normalized.
            userDtos.RemoveAll(us => us == null);
            userDtos.ForEach(user =>
            {
                if (user != null)
                {
                    user.Role = UserRole.BuildCorrectStringName(user.Role);
                }
            });
            // The projection is lazy and never copies the stored hash, so Password is always empty
            // in the returned view models.
            return userDtos.Select(user => new UserViewModel
            {
                Id = user.Id,
                Name = user.Name,
                Role = user.Role,
                Password = string.Empty
            });
        }
        catch (InvalidOperationException ex)
        {
            // Only these three exception types are absorbed. A missing file raises
            // FileNotFoundException, which is an IOException, so it also yields an empty list; any
            // other exception type propagates to the caller.
            _logger.Error("Ошибка при получении пользователя {EX}", ex);
            return Array.Empty<UserViewModel>();
        }
        catch (IOException ex)
        {
            _logger.Error("Ошибка при получении пользователя {EX}", ex);
            return Array.Empty<UserViewModel>();
        }
        catch (ArgumentNullException ex)
        {
            _logger.Error("Ошибка при получении пользователя {EX}", ex);
            return Array.Empty<UserViewModel>();
        }
    }
    
    
    public async Task ChangeUserData(UserDto? user)
    {
        try
        {
            var xDocument = await _xmlWorkService.GetXmlDocumentAsync(_authenticationFilePath);
            var userXmlElements = _xmlWorkService.GetElementsFromDocument(xDocument, "UsersRoot");
            var userDtos = (userXmlElements ?? throw new InvalidOperationException()).Select(docElem => docElem.DeserializeXmlToObject<UserDto>()).ToList();
            // Users are matched by Id, and null entries from failed deserialization are skipped by
            // the null-conditional check.
            var userToChange = userDtos
                .FirstOrDefault(us => us?.Id == user.Id);
            if (userToChange == null)
            {
                // An unknown Id is not treated as an error: nothing is written and the call
                // completes normally.
                return;
            }
            userToChange.Name = user.Name;
            // A null or empty password leaves the stored hash unchanged, so the name and role can
            // be edited without resetting the password.
            if (!string.IsNullOrEmpty(user.Password))
            {
                userToChange.Password = _hash.HashPassword(user.Password);
            }

            userToChange.Role = user.Role;
            // The whole list is rewritten, including the users that did not change.
            await _xmlWorkService.SaveElementsToDocumentAsync(_authenticationFilePath, "UsersRoot", userDtos);
        }
        catch (IOException ex)
        {
            // I/O failures and invalid-operation failures, including those wrapped by
            // XmlWorkService, are rethrown with one fixed message; the original exception appears
            // only in the log.
            _logger.Error("Ошибка при изменении пользователя {EX}", ex);
            throw new InvalidOperationException("Не удалось изменить пользователя");
        }
        catch (InvalidOperationException ex)
        {
            _logger.Error("Ошибка при изменении пользователя {EX}", ex);
            throw new InvalidOperationException("Не удалось изменить пользователя");
        }
    }
    
    public async Task CreateUser(UserDto user)
    {
        try
        {
            var xDocument = await _xmlWorkService.GetXmlDocumentAsync(_authenticationFilePath);
            var userXmlElements = _xmlWorkService.GetElementsFromDocument(xDocument, "UsersRoot");
            var userDtos = (userXmlElements ?? throw new InvalidOperationException()).Select(docElem => docElem.DeserializeXmlToObject<UserDto>()).ToList();
            // Name uniqueness uses exact, case-sensitive string equality, so two names that differ
            // only in case are both accepted.
            var userName = userDtos
                .FirstOrDefault(us => us?.Name == user.Name)?.Name;
            if (!string.IsNullOrEmpty(userName))
            {
                throw new UserNameExistException($"Пользователь с ником {user.Name} существует");
            }
            // New Id is the current maximum plus one, e.g. Ids 1, 2, 5 give 6; the first user gets 1.
            user.Id = (userDtos.MaxBy(us => us.Id)?.Id ?? 0) + 1;
            // The incoming password is plain text and is replaced by its hash on the same object
            // before it is stored.
            user.Password = _hash.HashPassword(user.Password);
            userDtos.Add(user);
            await _xmlWorkService.SaveElementsToDocumentAsync(_authenticationFilePath, "UsersRoot", userDtos);
        }
        catch (IOException ex)
        {
            _logger.Error("Ошибка при создании пользователя {EX}", ex);
            throw new InvalidOperationException("Не удалось изменить пользователя");
        }
        catch (InvalidOperationException ex)
        {
            _logger.Error("Ошибка при создании пользователя {EX}", ex);
            throw new InvalidOperationException("Не удалось изменить пользователя");
        }
    }
    
    public async Task DeleteUser(UserDto? user)
    {
        try
        {
            var xDocument = await _xmlWorkService.GetXmlDocumentAsync(_authenticationFilePath);
            var userXmlElements = _xmlWorkService.GetElementsFromDocument(xDocument, "UsersRoot");
            var userDtos = (userXmlElements ?? throw new InvalidOperationException()).Select(docElem => docElem.DeserializeXmlToObject<UserDto>()).ToList();
            var userToDelete = userDtos
                .FirstOrDefault(us => us?.Id == user.Id);
            if (userToDelete == null)
            {
                // Unlike ChangeUserData, an unknown Id throws here and is caught below, where it
                // is reported with the generic message.
                throw new InvalidOperationException("Пользователь не найден");
            }
            userDtos.Remove(userToDelete);
            // If the deleted user was the last one, the list is now empty.
            // SaveElementsToDocumentAsync rejects an empty list, so this delete fails and the file
            // keeps that user.
            await _xmlWorkService.SaveElementsToDocumentAsync(_authenticationFilePath, "UsersRoot", userDtos);
        }
        catch (IOException ex)
        {
            _logger.Error("Ошибка при удалении пользователя {EX}", ex);
            throw new InvalidOperationException("Не удалось удалить пользователя");
        }
        catch (InvalidOperationException ex)
        {
            _logger.Error("Ошибка при удалении пользователя {EX}", ex);
            throw new InvalidOperationException("Не удалось удалить пользователя");
        }
    }

    public IEnumerable<string> GetUsersRoles()
    {
        // Returns a new list with the same three fixed role names on every call.
        return new List<string> { "Администратор", "Модератор устройств", "Гость" };
    }
}
