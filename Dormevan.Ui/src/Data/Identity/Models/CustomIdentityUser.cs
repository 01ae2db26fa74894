/*
 * Credentials that CanLogin checks against the stored XML users.
 */
namespace Dormevan.Ui.Data.Identity.Models;

public class CustomIdentityUser
{
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
