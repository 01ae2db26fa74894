/*
 * Renders a fixed markup block: a red paragraph, inside a centred flex container, saying there are
 * no devices to display.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Dormevan.Ui.Components.OpcStatePageComponents;

public class DevicesNotFountMessage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0,
            "<div class=\"d-flex align-self-center align-middle\"><p class=\"text-danger\">Нет устройств для вывода</p></div>");
    }
}
