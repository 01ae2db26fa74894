/*
 * Accepts serial-port connection settings only when the port name is not empty.
 */
using FluentValidation;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Validators;

public class SerialPortValidator : AbstractValidator<SerialPortViewModel>
{
    public SerialPortValidator()
    {
        RuleFor(s => s.PortName).NotEmpty().WithMessage("Имя порта не введено");
    }
}
