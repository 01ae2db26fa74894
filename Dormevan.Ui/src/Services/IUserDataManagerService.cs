/*
 * Manages user accounts. Create, change and delete take a UserDto, while users are read
 * asynchronously as UserViewModel items and role names are returned synchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dormevan.Ui.Data.Dtos;
using Dormevan.Ui.ViewModels.UsersPageViewModels;

namespace Dormevan.Ui.Services;

public interface IUserDataManagerService
{
    Task CreateUser(UserDto user);
    Task ChangeUserData(UserDto user);
    Task<IEnumerable<UserViewModel>> GetUsersAsync();
    Task DeleteUser(UserDto user);
    IEnumerable<string> GetUsersRoles();
}
