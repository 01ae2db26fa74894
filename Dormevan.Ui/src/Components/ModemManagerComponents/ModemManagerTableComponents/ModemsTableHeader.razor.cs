/*
 * Renders one column header cell and starts a table sort when it is clicked. The cell shows the
 * column name and two arrows, and at most one arrow is visible depending on SortOrder. A click on
 * a sortable column updates the direction through the base class. It then raises a sort event on
 * StateModemsSortService carrying the column's strategy and order, and records itself as that
 * service's current header. ModemsTable listens to the same service for header changes so it can
 * reset the previous column.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Dormevan.Ui.Data.EventsArgs;
using Dormevan.Ui.Services.SortModemsService;
using Dormevan.Ui.Shared.TableComponents.TableHeaderComponents;
using Dormevan.Ui.StateServices;

namespace Dormevan.Ui.Components.ModemManagerComponents.ModemManagerTableComponents;

public class ModemsTableHeader : TableHeaderBase<Data.Enums.ModemTableColumnType, ISortModemsServiceStrategy>
{
    [Inject]
    private StateModemsSortService? StateModemsSortService { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "th");
        __builder.AddAttribute(1, "scope", "col");
        __builder.AddAttribute(2, "class", IsSortable ? "sortable-header" : "");
        // The click handler is attached to every header, sortable or not; SortTable does the
        // filtering.
        __builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SortTable));
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "p-0 w-100 d-flex flex-row justify-content-between");
        __builder.OpenElement(6, "p");
        __builder.AddAttribute(7, "class", "m-0 p-0 align-self-center");
        __builder.AddContent(8, ColumnName);
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\r\n        ");
        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "d-flex flex-column m-2");
        __builder.OpenElement(12, "i");
        // opacity-0 hides an arrow but keeps its space, so the header width stays the same when
        // the direction changes.
        __builder.AddAttribute(13, "class", "bi bi-sort-up " + (SortOrder == Data.Enums.SortOrder.Asc ? "opacity-100" : "opacity-0"));
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\r\n            ");
        __builder.OpenElement(15, "i");
        __builder.AddAttribute(16, "class", "bi bi-sort-down " + (SortOrder == Data.Enums.SortOrder.Desc ? "opacity-100" : "opacity-0"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    public override void SortTable()
    {
        if (!IsSortable)
        {
            return;
        }
        
        // The direction is updated before the strategy check. A sortable column without a strategy
        // therefore still changes its arrows, but it never triggers a sort.
        SetSortDirection();

        if (SortedDeviceColumnContext is null)
        {
            return;
        }
        
        StateModemsSortService!.InvokeModemsSortTableEvent(
            new SortModemTableEventCallbackArgs(SortedDeviceColumnContext, SortOrder));
        
        // This is assigned after the event is raised, so the sort request goes out before the
        // service learns which header now owns it.
        StateModemsSortService.ModemsTableHeader = this;
    }
}
