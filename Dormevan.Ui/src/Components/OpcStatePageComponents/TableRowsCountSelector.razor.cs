/*
 * Renders a dropdown for choosing how many device rows the table shows and reports the choice
 * through OnRowsCountChangedCallback. Menu visibility is kept in IsDropDownActive and toggled by
 * the button, which adds or removes the show class. Picking an entry stores it as the displayed
 * count, closes the menu, and then notifies the parent.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Dormevan.Ui.Components.OpcStatePageComponents;

public class TableRowsCountSelector : ComponentBase
{
    [Parameter, EditorRequired] public EventCallback<int> OnRowsCountChangedCallback { get; set; }

    /// <summary>
    /// Starts at 25 to match the first menu entry; only ChangeRowsCount changes it, and the parent
    /// never sets it.
    /// </summary>
    private int SelectedRowsCount { get; set; } = 25;

    private bool IsDropDownActive { get; set; }
    private IEnumerable<int> MaxRowsNumbers { get; set; } = new List<int> { 25, 50, 100, 150, 200 };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "btn-group");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "btn btn-primary dropdown-toggle");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "id", "dropDownButton");
        builder.AddAttribute(6, "data-bs-toggle", "dropdown");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangeDropDownView));
        builder.AddMarkupContent(8, "\r\n        Количество выводимых устройств: ");
        builder.AddContent(9, SelectedRowsCount);
        builder.CloseElement();

        builder.AddMarkupContent(10, "\r\n    ");

        builder.OpenElement(11, "ul");
        // While IsDropDownActive is true, the show class makes the menu visible.
        builder.AddAttribute(12, "class", "dropdown-menu " + (IsDropDownActive ? "show" : ""));
        builder.AddAttribute(13, "aria-labelledby", "dropDownButton");

        foreach (var rowsCountNumber in MaxRowsNumbers)
        {
            builder.OpenElement(14, "li");
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "class", "dropdown-item");
            builder.AddAttribute(17, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeRowsCount(rowsCountNumber)));
            builder.AddContent(18, rowsCountNumber);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void ChangeDropDownView()
    {
        IsDropDownActive = !IsDropDownActive;
    }

    private async Task ChangeRowsCount(int rowsCountNumber)
    {
        SelectedRowsCount = rowsCountNumber;
        // The menu had to be open for an item to be clicked, so toggling here closes it before the
        // parent is notified.
        ChangeDropDownView();
        await OnRowsCountChangedCallback.InvokeAsync(rowsCountNumber);
    }
}
