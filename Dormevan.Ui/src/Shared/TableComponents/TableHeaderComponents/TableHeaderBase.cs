using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.Extensions;
using Microsoft.AspNetCore.Components;

namespace Dormevan.Ui.Shared.TableComponents.TableHeaderComponents;

/// <summary>
/// Sortable column header: the column's Display name, its sort strategy and the sort order that a
/// click cycles through Not, Asc, Desc.
/// </summary>
public abstract class TableHeaderBase<TColumn, TStrategy> : ComponentBase
    where TColumn : Enum
{
    /// <summary>
    /// Set in every OnAfterRender and never cleared.
    /// </summary>
    private bool _isRendered;

    [Parameter] public TColumn TableColumnType { get; set; }

    [Parameter] public TStrategy SortedDeviceColumnContext { get; set; }

    [Parameter] public bool IsSortable { get; set; }

    protected string ColumnName => TableColumnType.GetDisplayName();

    public SortOrder SortOrder { get; private set; }

    protected void SetSortDirection()
    {
        // Desc and any other value return to Not, so a third click clears the sort.
        SortOrder = SortOrder switch
        {
            SortOrder.Not => SortOrder.Asc,
            SortOrder.Asc => SortOrder.Desc,
            _ => SortOrder.Not
        };
    }

    /// <summary>
    /// Called on the previously sorted header when another column is sorted; the first one
    /// recorded is a placeholder that never rendered.
    /// </summary>
    public void RemoveSorting()
    {
        SortOrder = SortOrder.Not;
        // Skipped before the first render; InvokeAsync allows calls from outside the component's
        // synchronization context.
        if (_isRendered)
            InvokeAsync(StateHasChanged);
    }

    protected override void OnAfterRender(bool firstRender) => _isRendered = true;

    public abstract void SortTable();
}
