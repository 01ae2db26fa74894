/*
 * Code-behind for a panel whose removal action clears modems through the view service and then
 * tells the parent via a required callback.
 */
using Microsoft.AspNetCore.Components;
using Dormevan.Ui.Data.ViewServices;
using Dormevan.Ui.StateServices;

namespace Dormevan.Ui.Components.ModemManagerComponents;

public partial class ModemInstrumentsPanel
{
    [Inject]
    private UserInformationStateContainer UserInformationStateContainer { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; }

    [Inject]
    private ModemsViewService ModemsViewService { get; set; }

    [Parameter]
    [EditorRequired]
    public EventCallback AddButtonClickedCallback { get; set; }

    [Parameter]
    [EditorRequired]
    public EventCallback ModemsRemovedCallback { get; set; }

    private async Task RemoveModems()
    {
        // Removal is awaited, so the parent's callback runs only after it finishes.
        await InvokeAsync(ModemsViewService.RemoveModems);
        await ModemsRemovedCallback.InvokeAsync();
    }
}
