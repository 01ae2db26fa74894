using Dormevan.Ui.Data;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Dormevan.Ui.Pages.Account;

/// <summary>
/// Выход: cookie удаляется, пользователь возвращается на страницу входа.
/// </summary>
[AllowAnonymous]
public class LogoutModel : PageModel
{
    /// <summary>
    /// AllowAnonymous lets an expired session still reach sign-out and the redirect to login.
    /// </summary>
    public async Task<IActionResult> OnGetAsync()
    {
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        return Redirect(RoutePath.Login);
    }
}
