/*
 * Renders the modem list as a table with two parts: a header row of ModemsTableHeader columns,
 * most of which carry their own sort strategy, and one ModemsTableRow per entry of ModemsInfos.
 * Each row has cells for number, host and port, name, init string, usage kind, SIM, phone number
 * and current state. For modems matched against ModemsViewService.SelectedModems, the address and
 * name cells show a pencil icon that passes the modem to OpenEditModemFormCallback. The component
 * also tracks which header holds the active sort. It subscribes to StateModemsSortService in
 * OnInitialized, clears the previous header when another one reports a change, and unsubscribes in
 * Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.Data.EventsArgs;
using Dormevan.Ui.Data.ViewServices;
using Dormevan.Ui.Services.SortModemsService;
using Dormevan.Ui.Services.SortModemsService.Tables;
using Dormevan.Ui.Shared.TableComponents;
using Dormevan.Ui.StateServices;
using Dormevan.Ui.ViewModels;
using IModemInfo = Dormevan.LPort.OpcServer.Interface.IModemInfo;
using TableHeaderContainer = Dormevan.Ui.Shared.TableComponents.TableHeaderComponents.TableHeaderContainer;
using TableBodyContainer = Dormevan.Ui.Shared.TabControl.TableBodyContainer;

namespace Dormevan.Ui.Components.ModemManagerComponents.ModemManagerTableComponents;

/// <summary>
/// Implements IDisposable so Blazor calls Dispose when the component leaves the tree, which
/// detaches the handler from the sort service.
/// </summary>
public class ModemsTable : ComponentBase, IDisposable
{
    /// <summary>
    /// Header that currently holds the sort. It starts as an instance that is never rendered, so
    /// the first header change calls RemoveSorting on that unrendered instance before the real
    /// header takes its place.
    /// </summary>
    private ModemsTableHeader _headerComponent = new ModemsTableHeader();

    /// <summary>
    /// Sequence numbers are fixed per position in each builder so Blazor's diff can match frames
    /// between renders. Any added element or attribute needs its own number, unique within that
    /// builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<TableContainer>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)((__builder1) =>
{
__builder1.OpenComponent<TableHeaderContainer>(0);
__builder1.AddAttribute(1, "ChildContent", (RenderFragment)((__builder2) =>
{
// The Number column passes no sort strategy, so a click on it never raises a sort event. SortTable
// in ModemsTableHeader returns either on IsSortable or on the missing strategy.
__builder2.OpenComponent<ModemsTableHeader>(0);
__builder2.AddAttribute(1, "TableColumnType", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ModemTableColumnType>(ModemTableColumnType.Number));
__builder2.CloseComponent();
__builder2.AddMarkupContent(2, "\r\n        ");
__builder2.OpenComponent<ModemsTableHeader>(3);
__builder2.AddAttribute(4, "TableColumnType", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ModemTableColumnType>(ModemTableColumnType.Url));
// Each sortable column gets its own strategy instance. The header forwards it in the sort event,
// so that strategy decides how rows are ordered for this column.
__builder2.AddAttribute(5, "SortedDeviceColumnContext", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ISortModemsServiceStrategy>(new ModemUrlConcreteStrategySortService()));
__builder2.AddAttribute(6, "IsSortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
__builder2.CloseComponent();
__builder2.AddMarkupContent(7, "\r\n        ");
__builder2.OpenComponent<ModemsTableHeader>(8);
__builder2.AddAttribute(9, "TableColumnType", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ModemTableColumnType>(ModemTableColumnType.ComPort));
__builder2.AddAttribute(10, "SortedDeviceColumnContext", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ISortModemsServiceStrategy>(new ModemComPortConcreteStrategySortService()));
__builder2.AddAttribute(11, "IsSortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
__builder2.CloseComponent();
__builder2.AddMarkupContent(12, "\r\n        ");
__builder2.OpenComponent<ModemsTableHeader>(13);
__builder2.AddAttribute(14, "TableColumnType", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ModemTableColumnType>(ModemTableColumnType.InitString));
__builder2.AddAttribute(15, "SortedDeviceColumnContext", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ISortModemsServiceStrategy>(new ModemInitStringConcreteStrategySortService()));
__builder2.AddAttribute(16, "IsSortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
__builder2.CloseComponent();
__builder2.AddMarkupContent(17, "\r\n        ");
__builder2.OpenComponent<ModemsTableHeader>(18);
__builder2.AddAttribute(19, "TableColumnType", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ModemTableColumnType>(ModemTableColumnType.ModemType));
__builder2.AddAttribute(20, "SortedDeviceColumnContext", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ISortModemsServiceStrategy>(new ModemTypeConcreteStrategySortService()));
__builder2.AddAttribute(21, "IsSortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
__builder2.CloseComponent();
__builder2.AddMarkupContent(22, "\r\n        ");
__builder2.OpenComponent<ModemsTableHeader>(23);
__builder2.AddAttribute(24, "TableColumnType", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ModemTableColumnType>(ModemTableColumnType.SimCard));
__builder2.AddAttribute(25, "SortedDeviceColumnContext", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ISortModemsServiceStrategy>(new ModemSimCardConcreteStrategySortService()));
__builder2.AddAttribute(26, "IsSortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
__builder2.CloseComponent();
__builder2.AddMarkupContent(27, "\r\n        ");
__builder2.OpenComponent<ModemsTableHeader>(28);
__builder2.AddAttribute(29, "TableColumnType", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ModemTableColumnType>(ModemTableColumnType.PhoneNumber));
__builder2.AddAttribute(30, "SortedDeviceColumnContext", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ISortModemsServiceStrategy>(new ModemPhoneNumberConcreteStrategySortService()));
__builder2.AddAttribute(31, "IsSortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
__builder2.CloseComponent();
__builder2.AddMarkupContent(32, "\r\n        ");
__builder2.OpenComponent<ModemsTableHeader>(33);
// Current state is displayed but explicitly marked not sortable and given no strategy.
__builder2.AddAttribute(34, "TableColumnType", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ModemTableColumnType>(ModemTableColumnType.CurrentState));
__builder2.AddAttribute(35, "IsSortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
__builder2.CloseComponent();
}));
__builder1.CloseComponent();
__builder1.AddMarkupContent(2, "\r\n    ");
__builder1.OpenComponent<TableBodyContainer>(3);
__builder1.AddAttribute(4, "ChildContent", (RenderFragment)((__builder2) =>
{
// The parent must supply ModemsInfos, because a null value makes this foreach throw
// NullReferenceException. Rows appear in the order the sequence yields them, since this component
// does no ordering itself.
foreach (var modem in ModemsInfos!)
{
__builder2.OpenComponent<ModemsTableRow>(0);
__builder2.AddAttribute(1, "Modem", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PageModemViewModel>(modem));
__builder2.AddAttribute(2, "ChildContent", (RenderFragment)((__builder3) =>
{
__builder3.OpenElement(0, "td");
__builder3.AddContent(1, modem.Number);
__builder3.CloseElement();
__builder3.AddMarkupContent(2, "\r\n                ");
__builder3.OpenElement(3, "td");
__builder3.OpenElement(4, "b");
// Host and port are shown in bold around a colon, so host modem-a and port 4001 render as
// modem-a:4001.
__builder3.AddContent(5, modem.Host);
__builder3.CloseElement();
__builder3.AddContent(6, ":");
__builder3.OpenElement(7, "b");
__builder3.AddContent(8, modem.Port);
__builder3.CloseElement();
// The pencil appears only for modems that CompareModemWithModelsById matches against the current
// selection. The same check repeats for the name cell below, so both icons show or hide together.
if (modem.CompareModemWithModelsById(ModemsViewService!.SelectedModems))
{
__builder3.AddMarkupContent(9, "&nbsp;\r\n\t\t    ");
__builder3.OpenElement(10, "span");
// Hands this row's modem to the parent. No stopPropagation is set, so the click also bubbles to
// the row's own onclick in ModemsTableRow when that handler is present.
__builder3.AddAttribute(11, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () =>
{
await OpenEditModemFormCallback.InvokeAsync(modem);
}
));
__builder3.AddMarkupContent(12, "<i class=\"bi bi-pencil-fill text-white\"></i>");
__builder3.CloseElement();
}
__builder3.CloseElement();
__builder3.AddMarkupContent(13, "\r\n                ");
__builder3.OpenElement(14, "td");
__builder3.AddContent(15, modem.Name);
if (modem.CompareModemWithModelsById(ModemsViewService!.SelectedModems))
{
__builder3.AddMarkupContent(16, "&nbsp;\r\n\t\t    ");
__builder3.OpenElement(17, "span");
__builder3.AddAttribute(18, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () =>
{
await OpenEditModemFormCallback.InvokeAsync(modem);
}
));
__builder3.AddMarkupContent(19, "<i class=\"bi bi-pencil-fill text-white\"></i>");
__builder3.CloseElement();
}
__builder3.CloseElement();
__builder3.AddMarkupContent(20, "\r\n                ");
__builder3.OpenElement(21, "td");
__builder3.AddContent(22, modem.InitString);
__builder3.CloseElement();
__builder3.AddMarkupContent(23, "\r\n                ");
__builder3.OpenElement(24, "td");
__builder3.AddContent(25, modem.ModemUsageKind);
__builder3.CloseElement();
__builder3.AddMarkupContent(26, "\r\n                ");
__builder3.OpenElement(27, "td");
__builder3.AddContent(28, modem.SimId);
__builder3.CloseElement();
__builder3.AddMarkupContent(29, "\r\n                ");
__builder3.OpenElement(30, "td");
__builder3.AddContent(31, modem.SelfPhoneNumber);
__builder3.CloseElement();
__builder3.AddMarkupContent(32, "\r\n                ");
__builder3.OpenElement(33, "td");
__builder3.AddContent(34, modem.CurrentState);
__builder3.CloseElement();
}));
__builder2.CloseComponent();
}
}));
__builder1.CloseComponent();
}));
__builder.CloseComponent();

    }
    
    /// <summary>
    /// Rows to display; enumerated again on every render.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public IEnumerable<PageModemViewModel>? ModemsInfos { get; set; }

    /// <summary>
    /// Receives the modem whose pencil icon was clicked.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public EventCallback<PageModemViewModel> OpenEditModemFormCallback { get; set; }

    /// <summary>
    /// Blazor fills injected properties before the first lifecycle call, which is why these are
    /// dereferenced with ! in OnInitialized and during rendering.
    /// </summary>
    [Inject]
    private ModemsViewService? ModemsViewService { get; set; }

    [Inject]
    private StateModemsSortService? StateModemsSortService { get; set; }

    private string BuildUsageKindText(IModemInfo modem)
    {
        return modem.UsageKind switch
        {
            ModemUsageKind.None => string.Empty,
            ModemUsageKind.Poll => "Опрос",
            ModemUsageKind.Answer => "Прием звонка",
            ModemUsageKind.Universal => "Универсальный",
            _ => string.Empty
        };
    }

    protected override void OnInitialized()
    {
        // Without the matching removal in Dispose, the service would keep a reference to this
        // component and keep calling it after it is gone.
        StateModemsSortService!.OnModemsSortHeaderColumnChange += RemoveSortingIfHeaderChanged!;
    }

    /// <summary>
    /// Receives the header that now owns the sort. If it is the one already tracked, nothing
    /// happens. Otherwise the old header's sorting is cleared and the new one is remembered, so the
    /// previous column's arrows reset when another column takes over.
    /// </summary>
    private void RemoveSortingIfHeaderChanged(ModemsTableHeader headerComponent)
    {
        if (_headerComponent.Equals(headerComponent))
        {
            return;
        }
        
        // Order matters here: RemoveSorting must run on the old reference before it is
        // overwritten.
        _headerComponent.RemoveSorting();
        _headerComponent = headerComponent;
    }

    public void Dispose()
    {
        // Removes the same handler instance added in OnInitialized.
        StateModemsSortService!.OnModemsSortHeaderColumnChange -= RemoveSortingIfHeaderChanged!;
    }
}
