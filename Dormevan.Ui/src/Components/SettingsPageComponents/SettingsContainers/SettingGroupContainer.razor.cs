/*
 * Lays out a settings group as a card body followed by a card footer. The caller supplies both
 * sections as fragments, and a null fragment leaves its div empty.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Dormevan.Ui.Components.SettingsPageComponents.SettingsContainers
{
    public class SettingGroupContainer : ComponentBase
    {
        [Parameter]
        public RenderFragment? Body { get; set; }

        [Parameter]
        public RenderFragment? Footer { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card-body");
            builder.AddContent(2, Body);
            builder.CloseElement();
            // The literal line break only adds whitespace between the two divs in the output
            // markup.
            builder.AddMarkupContent(3, "\r\n");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "card-footer bg-white");
            builder.AddContent(6, Footer);
            builder.CloseElement();
        }
    }
}
