using FluentValidation;
using Dormevan.Ui.ViewModels;
using System.Text.RegularExpressions;

namespace Dormevan.Ui.Validators;

public class GsmValidator : AbstractValidator<GsmViewModel>
{
    /// <summary>
    /// Matches lets a null number through; the empty default fails the pattern.
    /// </summary>
    public GsmValidator()
    {
        // Needs a 7 or 8 prefix, ten digits, and optionally ":digits"; a "+" can't stand in the device address.
        RuleFor(g => g.PhoneNumber).Matches(new Regex(@"^((7|8)+([0-9]){10})(:\d{1,64})?$")).WithMessage("Введен неверный формат номера");

    }
}
