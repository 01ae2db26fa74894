using Dormevan.Ui.Data;
using Dormevan.Ui.Data.Identity;
using Dormevan.Ui.Data.Identity.Models;
using Dormevan.Ui.ViewModels;
using FluentValidation;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Dormevan.Ui.Pages.Account;

/// <summary>
/// Вход: проверка формы, проверка пароля по файлу пользователей и выдача cookie с именем и ролью.
/// </summary>
[AllowAnonymous]
public class LoginModel : PageModel
{
    private readonly CookieIdentityService _identityService;
    private readonly IValidator<LoginViewModel> _validator;

    public LoginModel(CookieIdentityService identityService, IValidator<LoginViewModel> validator)
    {
        _identityService = identityService;
        _validator = validator;
    }

    [BindProperty]
    public LoginViewModel Input { get; set; } = new();

    /// <summary>
    /// SupportsGet keeps the return address from the query string through to the form post.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string ReturnUrl { get; set; }

    public string ErrorMessage { get; private set; }

    public void OnGet()
    {
    }

    /// <summary>
    /// Validation runs first, so malformed input never reaches the credential check.
    /// </summary>
    public async Task<IActionResult> OnPostAsync()
    {
        var validation = await _validator.ValidateAsync(Input);
        if (!validation.IsValid)
        {
            ErrorMessage = string.Join(" ", validation.Errors.Select(error => error.ErrorMessage));
            return Page();
        }

        // The principal is used only when the check succeeds.
        var (isCanIdentity, principal) = await _identityService.CanLogin(
            new CustomIdentityUser { UserName = Input.UserName, Password = Input.Password });
        if (!isCanIdentity)
        {
            // The same message is used for an unknown user and a wrong password.
            ErrorMessage = "Неверное имя пользователя или пароль";
            return Page();
        }

        // The cookie must be issued before the redirect, because the redirect response carries it.
        await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);
        // LocalRedirect throws on a non-local address, so ReturnUrl cannot point off-site. An
        // empty value goes to the main page.
        return LocalRedirect(string.IsNullOrEmpty(ReturnUrl) ? RoutePath.MainPage : ReturnUrl);
    }
}
