namespace Dormevan.Ui.ViewModels.UsersPageViewModels;

/// <summary>
/// Строка таблицы пользователей; Role — текст роли ("Администратор", "Модератор устройств", "Гость").
/// </summary>
public class UserViewModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    /// <summary>
    /// All three flags start false; edit and create validity are kept in separate flags.
    /// </summary>
    public bool IsEdited { get; set; }
    public bool IsEditInvalid { get; set; }
    public bool IsCreateInvalid { get; set; }
}
