/*
 * Renders one table header cell whose text comes from ColumnName. The cell's CSS class comes from
 * Css, which UsersTable never sets, so it stays empty there.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Dormevan.Ui.Components.AdminPageComponents
{
    public class UsersTableHeader : ComponentBase
    {
        [Parameter]
        public string ColumnName { get; set; } = string.Empty;

        [Parameter]
        public string Css { get; set; } = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The scope="col" attribute marks the cell as a header for its column.
            builder.OpenElement(0, "th");
            builder.AddAttribute(1, "scope", "col");
            builder.AddAttribute(2, "class", Css);
            builder.OpenElement(3, "p");
            builder.AddContent(4, ColumnName);
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
