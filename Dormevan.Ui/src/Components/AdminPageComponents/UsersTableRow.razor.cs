/*
 * Wraps the given child content in a table row that uses the same no-select class as the rows
 * built in UsersTable.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Dormevan.Ui.Components.AdminPageComponents {
	public class UsersTableRow : ComponentBase
	{
		[Parameter]
		public RenderFragment? ChildContent { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "tr");
			builder.AddAttribute(1, "class", "disable-user-select");
			// A null ChildContent renders an empty row.
			builder.AddContent(2, ChildContent);
			builder.CloseElement();
		}
	}
}
