/*
 * Checks the common settings form: both archive-read intervals must be set, and the re-read count
 * must also be above zero.
 */
using FluentValidation;
using Dormevan.Ui.ViewModels.SettingsViewModel;

namespace Dormevan.Ui.Validators;

public class CommonSettingsValidator : AbstractValidator<CommonSettingsViewModel>
{
    public CommonSettingsValidator()
    {
        RuleFor(x => x.FailedArchiveReReadInterval).NotEmpty().WithMessage("Интервал перечитывания при ошибке не указан");
        RuleFor(x => x.MinArchiveDataReadInterval).NotEmpty().WithMessage("Интервал чтения не указан");
        // WithMessage replaces only GreaterThan's message. A failed NotEmpty, which catches null
        // or the type's default value, keeps the library's default text.
        RuleFor(x => x.FailedArchiveReReadCountInterval).NotEmpty().GreaterThan(0).WithMessage("Интервал чтения не указан");

    }
}
