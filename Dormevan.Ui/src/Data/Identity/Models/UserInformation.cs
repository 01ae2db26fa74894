/*
 * Pairs a user name with a role; both default to empty strings.
 */
namespace Dormevan.Ui.Data.Identity.Models;

public class UserInformation
{
    public string UserName { get; set; }  = string.Empty;
    
    public string Role { get; set; }  = string.Empty;
}
