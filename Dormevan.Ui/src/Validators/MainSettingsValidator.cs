/*
 * Requires the main settings to have an NTP host and a positive NTP port.
 */
using FluentValidation;
using Dormevan.Ui.ViewModels.SettingsViewModel;

namespace Dormevan.Ui.Validators;

public class MainSettingsValidator : AbstractValidator<MainSettingsViewModel>
{
    public MainSettingsValidator()
    {
        RuleFor(x => x.NtpHost).NotEmpty().WithMessage("Хост NTP сервера не указан");
        // The custom message applies only to GreaterThan, so a port of 0 fails both rules.
        RuleFor(x => x.NtpPort).NotEmpty().GreaterThan(0).WithMessage("NTP порт не указан");
    }
}
