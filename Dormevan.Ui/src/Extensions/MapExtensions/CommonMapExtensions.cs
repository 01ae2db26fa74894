/*
 * Mapping extensions between layers: a port device is wrapped in a table row view model, and a
 * user view model is copied into a UserDto.
 */
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data;
using Dormevan.Ui.Data.Dtos;
using Dormevan.Ui.ViewModels.OpcStateViewModels;
using Dormevan.Ui.ViewModels.UsersPageViewModels;

namespace Dormevan.Ui.Extensions.MapExtensions
{
    /// <summary>
    /// Расширения для работы мапинга полей данных представления.
    /// </summary>
    public static class CommonMapExtensions
    {
        public static TableDeviceViewModel MapIlPortDeviceToTableDevice(this ILPortDevice device)
        {
            return new TableDeviceViewModel(device);
        }

        public static UserDto MapUserViewModelToUserDto(this UserViewModel user)
        {
            // The role is held as display text in the view model and is turned back into a role
            // name by UserRole.BuildRoleNameFromTextEquivalent; the other fields are copied as
            // they are.
            return new UserDto()
            {
                Id = user.Id,
                Name = user.Name,
                Password = user.Password,
                Role = UserRole.BuildRoleNameFromTextEquivalent(user.Role),
            };
        }
    }
}
