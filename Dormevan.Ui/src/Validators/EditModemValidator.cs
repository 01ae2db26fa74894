/*
 * Validates an edited modem. It needs a port above zero, a non-empty name, and a host that is
 * either a dotted IPv4 address or a single hostname label.
 */
using FluentValidation;
using System.Text.RegularExpressions;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Validators;

public class EditModemValidator : AbstractValidator<EditedModem>
{
    public EditModemValidator()
    {
        RuleFor(p => p.Port).GreaterThan(0).WithMessage("Неправильно введен порт. Должен быть больше 0.");
        RuleFor(p => p.Host).Must(host =>
                Regex.IsMatch(host,
                    @"^([01]?\d\d?|2[0-4]\d|25[0-5])(?:\.[01]?\d\d?|\.2[0-4]\d|\.25[0-5]){3}(?:/[0-2]\d|/3[0-2])?$") ||
                Regex.IsMatch(host, @"^((?!-)[A-Za-z0-9-]{1,63}(?<!-))$"))
            .WithMessage("Неправильный формат ввода адреса. Адрес должен представлять собой ip или доменное имя");
        RuleFor(p => p.Name).NotEmpty().WithMessage("Имя не введено");
    }
}
