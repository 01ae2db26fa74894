/*
 * Wraps one table row's cells in a tr and makes the row selectable for administrators. The role is
 * read once in OnInitialized. An administrator's row gets a pointer cursor, highlight classes
 * based on selection, and a click that adds its modem to ModemsViewService. Other users get a
 * plain row.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Dormevan.Ui.Data.ViewServices;
using Dormevan.Ui.StateServices;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Components.ModemManagerComponents.ModemManagerTableComponents;

public class ModemsTableRow : ComponentBase
{
    [Inject]
    private UserInformationStateContainer? UserInformationStateContainer { get; set; }

    [Inject]
    private ModemsViewService? ModemsViewService { get; set; }
    
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    [EditorRequired]
    public PageModemViewModel? Modem { get; set; }

    private bool _isAllowToEdit;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The two branches use different sequence numbers, so switching between them replaces the
        // row element instead of patching it.
        if (_isAllowToEdit)
        {
            __builder.OpenElement(0, "tr");
            // The background comes from CompareModemWithModelsById and the text colour from
            // IsModemSelected. The embedded line breaks only separate class names.
            __builder.AddAttribute(1, "class", "disable-user-select\r\n            "
                + (Modem!.CompareModemWithModelsById(ModemsViewService!.SelectedModems) ? "bg-secondary" : "")
                + "\r\n            "
                + (ModemsViewService.IsModemSelected(Modem) ? "text-light" : ""));
            __builder.AddAttribute(2, "style", "cursor: pointer;");
            __builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                ModemsViewService.AddSelectedModem(Modem);
            }));
            __builder.AddContent(4, ChildContent);
            __builder.CloseElement();
            return;
        }

        __builder.OpenElement(5, "tr");
        __builder.AddContent(6, ChildContent);
        __builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        UpdateEditPermission();
    }

    private void UpdateEditPermission()
    {
        // This is an exact, case-sensitive match on the role string. Because it runs only during
        // initialization, a later role change is not seen until the row is created again.
        _isAllowToEdit = UserInformationStateContainer!.Role == "Administrator";
    }
}
