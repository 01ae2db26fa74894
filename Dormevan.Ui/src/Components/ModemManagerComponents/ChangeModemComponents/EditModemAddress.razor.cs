/*
 * Receives the modem model to edit from its parent as a required parameter.
 */
using Microsoft.AspNetCore.Components;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Components.ModemManagerComponents.ChangeModemComponents;

public partial class EditModemAddress
{
    [Parameter] [EditorRequired] public EditedModem EditedModem { get; set; }
}
