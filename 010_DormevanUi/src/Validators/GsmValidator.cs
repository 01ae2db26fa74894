using FluentValidation;
using Dormevan.Ui.ViewModels;
using System.Text.RegularExpressions;

namespace Dormevan.Ui.Validators;

public class GsmValidator : AbstractValidator<GsmViewModel>
{
    public GsmValidator()
    {
        // Needs a 7, 8 or +7 prefix, ten digits, and optionally ":digits".
        RuleFor(g => g.PhoneNumber).Matches(new Regex(@"^((\+7|7|8)+([0-9]){10})(:\d{1,64})?$")).WithMessage("Введен неверный формат номера");

    }
}
