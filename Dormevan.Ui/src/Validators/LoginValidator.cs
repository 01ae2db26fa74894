/*
 * Requires a non-empty user name and password before login, each failure giving its own message.
 */
using FluentValidation;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Validators;

public class LoginValidator : AbstractValidator<LoginViewModel>
{
    public LoginValidator()
    {
        RuleFor(l => l.UserName).NotEmpty().WithMessage("Имя пользователя не указано");
        RuleFor(l => l.Password).NotEmpty().WithMessage("Пароль не указан");
    }
}
