/*
 * Validates an edited device by requiring a name and a connection model. The model's own rules are
 * chosen by its runtime type.
 */
using FluentValidation;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Validators;

public class EditedDeviceValidator : AbstractValidator<EditedDevice>
{
    public EditedDeviceValidator()
    {
        RuleFor(n => n.Name).NotEmpty().WithMessage("Имя должно быть заполнено");
        RuleFor(d => d.DeviceAddressModel).NotNull().WithMessage("Не указан вид связи");
        // The validator that matches the concrete model type runs. A model of any other type gets
        // no address check here.
        RuleFor(d => d.DeviceAddressModel).SetInheritanceValidator(v =>
        {
            v.Add(new GsmValidator());
            v.Add(new TcpIpValidator());
            v.Add(new SerialPortValidator());
            v.Add(new OpcUaValidator());
        });
    }
}
