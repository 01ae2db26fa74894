/*
 * Renders a toolbar holding a single add button whose click sets IsAddedNewUser to true on the
 * injected StateUsersService, leaving any reaction to that flag to code reading the shared
 * service. The panel container wraps a buttons container, which wraps the button, each passed to
 * its parent as a ChildContent render fragment.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Dormevan.Ui.Shared.InsrumentsPanel;
using Dormevan.Ui.StateServices;

namespace Dormevan.Ui.Components.AdminPageComponents
{
    public class AdminPageInstumentsPanel : ComponentBase
    {
        [Inject]
        private StateUsersService StateUsersService { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The integer sequence numbers are fixed literals that Blazor's diffing uses to match
            // frames between renders, so they must stay constant and unique within this method.
            builder.OpenComponent<InstrumentsPanelContainer>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(panel =>
            {
                panel.OpenComponent<InstrumentButtonsContainer>(2);
                panel.AddAttribute(3, "ColSize", 12);
                panel.AddAttribute(4, "Css", "justify-content-start");
                panel.AddAttribute(5, "ChildContent", (RenderFragment)(buttons =>
                {
                    buttons.OpenComponent<InstrumentButton>(6);
                    buttons.AddAttribute(7, "Text", "Добавить");
                    buttons.AddAttribute(8, "Image", "bi-plus-lg");
                    buttons.AddAttribute(9, "ImageColor", "text-success");
                    buttons.AddAttribute(10, "IsButtonEnabled", true);
                    buttons.AddAttribute(11, "ButtonClickedCallback", EventCallback.Factory.Create(this, () =>
                    {
                        // The flag is only ever set to true here and never reset by this
                        // component.
                        StateUsersService.IsAddedNewUser = true;
                    }));
                    buttons.CloseComponent();
                }));
                panel.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
