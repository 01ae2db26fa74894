namespace Dormevan.Ui.ViewModels;

/// <summary>
/// Форма входа.
/// </summary>
public class LoginViewModel
{
    public string UserName { get; set; } = string.Empty;
    /// <summary>
    /// Plain text as typed; it is not hashed here.
    /// </summary>
    public string Password { get; set; } = string.Empty;
}
