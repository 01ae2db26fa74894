/*
 * Checks an OPC UA address: either dotted IPv4 with an optional "/nn" suffix, or a dotted domain.
 */
using FluentValidation;
using System.Text.RegularExpressions;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Validators;

public class OpcUaValidator : AbstractValidator<OpcUaViewModel>
{
    public OpcUaValidator()
    {

        // Both forms accept an optional ":digits" port, so "opc.example.com:4840" passes the
        // domain pattern, whose last label must be 2–6 letters.
        RuleFor(o => o.Address).Must(address =>
            Regex.IsMatch(address,
                @"^([01]?\d\d?|2[0-4]\d|25[0-5])(?:\.[01]?\d\d?|\.2[0-4]\d|\.25[0-5]){3}(?:/[0-2]\d|/3[0-2])?(:\d{1,64})?$") ||
            Regex.IsMatch(address, @"^((?!-)[A-Za-z0-9-]{1,63}(?<!-)\.)+[A-Za-z]{2,6}(:\d{1,64})?$"))
            .WithMessage("Указан не верный формат адреса");

    }
}
