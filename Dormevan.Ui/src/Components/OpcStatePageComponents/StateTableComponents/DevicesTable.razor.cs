/*
 * Renders a device-state grid as a Blazor component whose render tree is built in code: a table
 * container whose header holds one column header per device column, and whose body lists pending
 * added devices followed by one row per supplied device. Cell text comes from each device's port
 * data and communication quality through small formatting helpers, with times converted to local
 * time. A pencil icon appears on selected rows when editing is allowed, and clicks are passed to
 * the parent through OpenEditFormCallback. The component subscribes to the sorting service's
 * header-change event on initialization and unsubscribes on disposal, so that only the most
 * recently changed header keeps its sort.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Components.OpcStatePageComponents.StateTableComponents.DevicesTableBodyComponents;
using Dormevan.Ui.Components.OpcStatePageComponents.StateTableComponents.DevicesTableHeaderComponents;
using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.Data.EventsArgs;
using Dormevan.Ui.Data.Interfaces.ViewServices;
using Dormevan.Ui.Services.Interfaces;
using Dormevan.Ui.Services.SortDevicesService;
using Dormevan.Ui.Services.SortDevicesService.Tables;
using Dormevan.Ui.Shared.TabControl;
using Dormevan.Ui.Shared.TableComponents;
using Dormevan.Ui.Shared.TableComponents.TableHeaderComponents;
using Dormevan.Ui.StateServices;
using Dormevan.Ui.ViewModels.OpcStateViewModels;

namespace Dormevan.Ui.Components.OpcStatePageComponents.StateTableComponents
{
    public class DevicesTable : ComponentBase, IDisposable
    {
        [Inject] private IPortDevicesViewService PortDevicesViewService { get; set; } = null!;
        [Inject] private StateInstrumentPanelService StateInstrumentPanelService { get; set; } = null!;
        [Inject] private StateDataSortingService StateDataSortingService { get; set; } = null!;
        [Inject] private NavigationManager NavigationManager { get; set; } = null!;
        /// <summary>
        /// Tracks the header that currently owns the sort. It starts as a separately constructed
        /// instance rather than one from the render tree, so the first header change calls
        /// RemoveSorting on that instance before replacing it.
        /// </summary>
        private DevicesTableHeader _headerComponent = new DevicesTableHeader();
        private bool ShowAddNewRow { get; set; }
        private bool IsRowSelected { get; set; }

        #region Parameters

        /// <summary>
        /// Enumerated on every body render, and rows follow its order, so any reordering done by
        /// the caller shows here directly.
        /// </summary>
        [Parameter, EditorRequired] public IEnumerable<TableDeviceViewModel> PortDevices { get; set; } = null!;
        [Parameter, EditorRequired] public DevicesParameters DevicesParameters { get; set; } = null!;
        [Parameter] public EventCallback<EditDeviceEventCallbackArgs> OpenEditFormCallback { get; set; }
        /// <summary>
        /// Defaults to true. When false, editable cells never get the pencil icon.
        /// </summary>
        [Parameter] public bool IsAllowToEdit { get; set; } = true;

        #endregion

        protected override void OnInitialized()
        {
            // Paired with the unsubscribe in Dispose; without it the service would keep calling
            // this component after it leaves the page.
            StateDataSortingService.OnSortHeaderColumnChange += RemoveSortingIfHeaderChanged;
        }

        #region Render

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Each lambda RenderFragment has its own sequence space, so the numbers 0–3 inside it
            // may repeat the outer ones.
            builder.OpenComponent<TableContainer>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(tableBuilder =>
            {
                tableBuilder.OpenComponent<TableHeaderContainer>(0);
                tableBuilder.AddAttribute(1, "ChildContent", (RenderFragment)BuildHeader);
                tableBuilder.CloseComponent();

                tableBuilder.OpenComponent<TableBodyContainer>(2);
                tableBuilder.AddAttribute(3, "ChildContent", (RenderFragment)BuildBody);
                tableBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void BuildHeader(RenderTreeBuilder builder)
        {
            // Rebuilt on every header render, so each render passes fresh strategy instances.
            // Array order sets column order and must match the cell order in BuildDeviceCells. The
            // number column has no strategy and is not sortable.
            var headers = new (DeviceTableColumnType ColumnType, ISortDevicesServiceStrategy? Strategy, bool IsSortable)[]
            {
                (DeviceTableColumnType.Number, null, false),
                (DeviceTableColumnType.Name, new NameConcreteStrategySortService(), true),
                (DeviceTableColumnType.Url, new UrlConcreteStrategySortService(), true),
                (DeviceTableColumnType.Enabled, new EnabledConcreteStrategySortService(), true),
                (DeviceTableColumnType.Configured, new ConfiguredConcreteStrategySortService(), true),
                (DeviceTableColumnType.AdviseDepth, new AdviseDepthConcreteStrategySortService(), true),
                (DeviceTableColumnType.QueuePosition, new QueuePositionConcreteStrategySortService(), true),
                (DeviceTableColumnType.CommunicationQuality, new CommunicationQualityConcreteStrategySortService(), true),
                (DeviceTableColumnType.DeviceTimeDelta, new DeviceTimeDeltaConcreteStrategySortService(), true),
                (DeviceTableColumnType.LastError, new LastErrorConcreteStrategySortService(), true),
                (DeviceTableColumnType.LastCall, new LastCallConcreteStrategySortService(), true),
                (DeviceTableColumnType.LastSuccessCall, new LastSuccessfulCallConcreteStrategySortService(), true),
                (DeviceTableColumnType.SentReceived, new SentReceivedConcreteStrategySortService(), true)
            };

            foreach (var header in headers)
            {
                // Each loop pass reuses sequences 0–3, which Blazor allows inside loops. Headers
                // have no key, so they are matched by position when the tree is diffed.
                builder.OpenComponent<DevicesTableHeader>(0);
                builder.AddAttribute(1, "TableColumnType", header.ColumnType);
                builder.AddAttribute(2, "SortedDeviceColumnContext", header.Strategy);
                // The attribute is set only when true. Non-sortable columns fall back to the
                // header component's own default.
                if (header.IsSortable)
                {
                    builder.AddAttribute(3, "IsSortable", true);
                }

                builder.CloseComponent();
            }
        }

        private void BuildBody(RenderTreeBuilder builder)
        {
            // Added devices come from the view service, not the PortDevices parameter, and are
            // listed above the existing devices. Their edit callback just forwards to the parent's
            // callback.
            foreach (var addedDevice in PortDevicesViewService.AddedPortDevices)
            {
                builder.OpenComponent<AddedDeviceRow>(0);
                builder.AddAttribute(1, "AddedDevice", addedDevice);
                builder.AddAttribute(2, "OpenEditFormCallback",
                    EventCallback.Factory.Create<EditDeviceEventCallbackArgs>(this,
                        async args => await OpenEditFormCallback.InvokeAsync(args)));
                builder.CloseComponent();
            }

            foreach (var device in PortDevices)
            {
                // Sequence 3 differs from the added rows' 0, so the diff can tell the two row
                // kinds apart.
                builder.OpenComponent<DevicesTableRow>(3);
                builder.AddAttribute(4, "Device", device);
                // Cells are passed as the row's ChildContent. Each closure captures its own device
                // because a C# foreach variable is scoped to each iteration.
                builder.AddAttribute(5, "ChildContent", (RenderFragment)(rowBuilder => BuildDeviceCells(rowBuilder, device)));
                builder.CloseComponent();
            }
        }

        private void BuildDeviceCells(RenderTreeBuilder builder, TableDeviceViewModel device)
        {
            builder.OpenElement(0, "td");
            builder.AddAttribute(1, "class", "fw-bolder fs-6");
            builder.AddContent(2, device.DeviceNumber);
            builder.CloseElement();

            // Name and URL go through AddEditableTextCell with sequences 3 and 4. Each call opens
            // a region, so its inner numbering 0–6 does not collide with the numbers in this
            // method.
            AddEditableTextCell(builder, 3, device.PortDevice.Name, device);
            AddEditableTextCell(builder, 4, GetDeviceCorrectUrl(device.PortDevice.Url), device);

            builder.OpenElement(5, "td");
            if (device.PortDevice.IsEnabled)
            {
                builder.OpenElement(6, "i");
                // A selected row shows a light icon and any other row a warning-coloured one.
                // Disabled devices get an empty cell.
                builder.AddAttribute(7, "class",
                    "bi bi-lightning-fill " + (PortDevicesViewService.IsDeviceSelected(device) ? "text-light" : "text-warning"));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(8, "td");
            builder.AddContent(9, device.PortDevice.IsConfigRead ? "Да" : "Нет");
            builder.CloseElement();

            builder.OpenElement(10, "td");
            // Uses the one-argument overload, so the value is shown without seconds.
            builder.AddContent(11, ToShortDisplayTimeString(device.PortDevice.AdviseDepth));
            builder.CloseElement();

            builder.OpenElement(12, "td");
            builder.AddContent(13, GetQueuePositionText(device.PortDevice));
            builder.CloseElement();

            builder.OpenElement(14, "td");
            // When CommunicationQuality is null, all three numbers render empty and the cell reads
            // "% (/)".
            builder.AddContent(15, device.CommunicationQuality?.SuccessfulCallsPercent);
            builder.AddContent(16, "% (");
            builder.AddContent(17, device.CommunicationQuality?.SuccessfulCallsCount);
            builder.AddContent(18, "/");
            builder.AddContent(19, device.CommunicationQuality?.TotalCallsCount);
            builder.AddContent(20, ")");
            builder.CloseElement();

            builder.OpenElement(21, "td");
            builder.AddContent(22, device.PortDevice.DisplayDeviceTimeDelta);
            builder.CloseElement();

            builder.OpenElement(23, "td");
            // The cell stays empty until at least one call has been counted for the device.
            builder.AddContent(24, GetLastErrorText(device.PortDevice, device.CommunicationQuality));
            builder.CloseElement();

            builder.OpenElement(25, "td");
            // Call times include seconds, unlike the advise depth cell.
            builder.AddContent(26, ToShortDisplayTimeString(device.PortDevice.LastCall, true));
            builder.CloseElement();

            builder.OpenElement(27, "td");
            builder.AddContent(28, ToShortDisplayTimeString(device.PortDevice.LastSuccessCall, true));
            builder.CloseElement();

            builder.OpenElement(29, "td");
            builder.AddContent(30, device.PortDevice.SentBytes);
            builder.AddContent(31, " / ");
            builder.AddContent(32, device.PortDevice.ReceivedBytes);
            builder.CloseElement();
        }

        /// <summary>
        /// The sequence argument is used only for the region. Everything inside numbers from 0,
        /// independent of the caller.
        /// </summary>
        private void AddEditableTextCell(RenderTreeBuilder builder, int sequence, string text, TableDeviceViewModel device)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "td");
            builder.AddAttribute(1, "class", "text-wrap");
            builder.AddContent(2, text);
            // The pencil is shown only when editing is allowed and the device matches, by id, one
            // of the currently selected devices.
            if (IsAllowToEdit && device.CompareDeviceWithDevicesById(PortDevicesViewService.SelectedPortDevices))
            {
                builder.AddMarkupContent(3, "&nbsp;");
                builder.OpenElement(4, "span");
                builder.AddAttribute(5, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this,
                        async () => await OpenEditFormCallback.InvokeAsync(new EditDeviceEventCallbackArgs(true, device))));
                builder.AddMarkupContent(6, "<i class=\"bi bi-pencil-fill text-white\"></i>");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        #endregion

        #region Text Helper

        /// <summary>
        /// Returns the device's last error when the call count is above zero and the error text is
        /// non-empty. Returns "OK" when calls were counted but there is no error text, and null
        /// when quality is missing or the count is zero. For example, TotalCallsCount 5 with
        /// LastError "" gives "OK", while TotalCallsCount 0 gives null.
        /// </summary>
        private string GetLastErrorText(ILPortDevice context, CommunicationQuality? quality)
        {
            var result = context.LastError;
            if (quality is not null && quality.Value.TotalCallsCount > 0)
            {
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }

                return "OK";
            }

            return null;
        }

        private string GetQueuePositionText(ILPortDevice context)
        {
            // QueuePosition is shown one-based only while a request is queued, so position 0
            // displays "1". Connect and DataExchange show fixed labels, and any other status shows
            // nothing.
            var status = context.Status;
            return (status switch
            {
                CommunicationStatus.Request => (context.QueuePosition + 1).ToString(),
                CommunicationStatus.Connect => "Соединение",
                CommunicationStatus.DataExchange => "Передача данных",
                _ => string.Empty
            })!;
        }

        private string GetDeviceCorrectUrl(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return string.Format(
                    $"{uri.Scheme}{Uri.SchemeDelimiter}{uri.Authority}{uri.PathAndQuery}");
            return string.Empty;
        }

        /// <summary>
        /// Raised by the sorting service when a header column changes. If it is the same header,
        /// its sort stays. Otherwise the previous header's sort is cleared and the new header
        /// becomes the tracked one.
        /// </summary>
        private void RemoveSortingIfHeaderChanged(DevicesTableHeader deviceHeader)
        {
            if (_headerComponent.Equals(deviceHeader))
            {
                return;
            }

            _headerComponent.RemoveSorting();
            _headerComponent = deviceHeader;
        }

        /// <summary>
        /// Опциональный аргумент пришлось убрать и сделать его через перегрузку, потому как использование в Razor без аргументов
        /// не сработало и перестало рендерить строку вообще, не записывая в лог ошибок
        /// </summary>
        public string ToShortDisplayTimeString(DateTime? time)
        {
            return ToShortDisplayTimeString(time, false);
        }

        /// <summary>
        /// Null gives an empty string. The value is converted to local time and compared with
        /// today's local date: today's values show only the time, and other days show date and
        /// time. "T" and "G" include seconds, while "t" and "g" omit them, all in the current
        /// culture. For example, yesterday's value with withSeconds true uses "G".
        /// </summary>
        public string ToShortDisplayTimeString(DateTime? time, bool withSeconds)
        {
            if (!time.HasValue)
            {
                return "";
            }

            var value = time.Value.ToLocalTime();
            if (withSeconds)
            {
                if (value.Date == DateTime.Now.Date)
                {
                    return value.ToString("T");
                }

                return value.ToString("G");
            }

            if (value.Date == DateTime.Now.Date)
            {
                return value.ToString("t");
            }

            return value.ToString("g");
        }

        #endregion

        public void Dispose()
        {
            // Removes the handler added in OnInitialized, so a disposed component is no longer
            // called by the sorting service.
            StateDataSortingService.OnSortHeaderColumnChange -= RemoveSortingIfHeaderChanged;
        }
    }
}
