/*
 * Places the given child content in a spaced Bootstrap row, used as the wrapper for one settings
 * input.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Dormevan.Ui.Components.SettingsPageComponents.SettingsContainers
{
    public class SettingsInputElementContainer : ComponentBase
    {
        [Parameter]
        public RenderFragment? ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row mt-3 mb-3");
            builder.AddContent(2, ChildContent);
            builder.CloseElement();
        }
    }
}
