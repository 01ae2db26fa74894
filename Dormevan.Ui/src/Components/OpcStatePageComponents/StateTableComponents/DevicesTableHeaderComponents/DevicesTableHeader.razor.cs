/*
 * Renders a column header for the device table, shows the current sort direction, and reports sort
 * requests through StateDataSortingService. The column name, sortability, sort order and sorted
 * column context all come from TableHeaderBase.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.Data.EventsArgs;
using Dormevan.Ui.Services.SortDevicesService;
using Dormevan.Ui.Shared.TableComponents.TableHeaderComponents;
using Dormevan.Ui.StateServices;

namespace Dormevan.Ui.Components.OpcStatePageComponents.StateTableComponents.DevicesTableHeaderComponents;

public class DevicesTableHeader : TableHeaderBase<DeviceTableColumnType, ISortDevicesServiceStrategy>
{
    [Inject]
    private StateDataSortingService StateDataSortingService { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "th");
        builder.AddAttribute(1, "scope", "col");
        builder.AddAttribute(2, "class", IsSortable ? "sortable-header" : "");
        // The click handler is attached even on unsortable columns; SortTable ignores those
        // clicks.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SortTable));

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "p-0 w-100 d-flex flex-row justify-content-between");

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "m-0 p-0 align-self-center");
        builder.AddContent(8, ColumnName);
        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n        ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "d-flex flex-column m-2");

        builder.OpenElement(12, "i");
        // Both arrows are always rendered and only their opacity changes: Asc shows the up arrow,
        // Desc shows the down arrow, and any other order hides both.
        builder.AddAttribute(13, "class", "bi bi-sort-up " + (SortOrder == SortOrder.Asc ? "opacity-100" : "opacity-0"));
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n            ");

        builder.OpenElement(15, "i");
        builder.AddAttribute(16, "class", "bi bi-sort-down " + (SortOrder == SortOrder.Desc ? "opacity-100" : "opacity-0"));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    public override void SortTable()
    {
        if (!IsSortable)
        {
            return;
        }
        
        // SetSortDirection runs before the context check, so it takes effect even when no sort
        // event is raised.
        SetSortDirection();
        
        if (SortedDeviceColumnContext == null)
        {
            return;
        }
    
        // The event carries the column context and the new order. After raising it, the header
        // registers itself with the service.
        StateDataSortingService.InvokeSortTableEvent(new SortTableEventCallbackArgs(SortedDeviceColumnContext, SortOrder));
        StateDataSortingService.SetHeaderComponentValue(this);
    }
}
