using FluentValidation;
using Dormevan.Ui.ViewModels;
using System.Text.RegularExpressions;

namespace Dormevan.Ui.Validators;

public class TcpIpValidator : AbstractValidator<TcpIpViewModel>
{
    public TcpIpValidator()
    {
        RuleFor(t => t.IpAddress).Matches(
            new Regex(@"^([01]?\d\d?|2[0-4]\d|25[0-5])(?:\.[01]?\d\d?|\.2[0-4]\d|\.25[0-5]){3}(?:/[0-2]\d|/3[0-2])?(:\d{1,64})?$"));
    }
}
