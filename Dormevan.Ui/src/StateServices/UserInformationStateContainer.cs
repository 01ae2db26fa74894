namespace Dormevan.Ui.StateServices;

/// <summary>
/// Имя и роль (Administrator, DeviceModerator, Guest) вошедшего пользователя; заполняется в MainLayout.
/// </summary>
public class UserInformationStateContainer
{
    /// <summary>
    /// Plain properties: changing either one raises no event.
    /// </summary>
    public string UserName { get; set; } = string.Empty;

    public string Role { get; set; } = string.Empty;
}
