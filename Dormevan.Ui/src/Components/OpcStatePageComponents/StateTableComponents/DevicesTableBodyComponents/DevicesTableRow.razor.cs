/*
 * Wraps a device row's cells in a tr. For any role but Guest, it makes the row clickable and
 * colours it by which pending lists of IPortDevicesViewService contain the device. The permission
 * is fixed once in OnInitialized, while the lists are read again on every render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Dormevan.Ui.Data;
using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.Data.EventsArgs;
using Dormevan.Ui.Data.Interfaces.ViewServices;
using Dormevan.Ui.StateServices;
using Dormevan.Ui.ViewModels.OpcStateViewModels;

namespace Dormevan.Ui.Components.OpcStatePageComponents.StateTableComponents.DevicesTableBodyComponents;

public class DevicesTableRow : ComponentBase
{
    [Parameter, EditorRequired]
    public TableDeviceViewModel Device { get; set; } = null!;

    [Parameter]
    public RenderFragment ChildContent { get; set; } = null!;
    
    [Inject]
    private UserInformationStateContainer UserInformationStateContainer { get; set; } = null!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;
    
    [Inject]
    private IPortDevicesViewService PortDevicesViewService { get; set; } = null!;

    /// <summary>
    /// Computed once, so a later change of UserInformationStateContainer.Role does not update an
    /// already initialized row.
    /// </summary>
    private bool _isAllowToEdit;
    
    protected override void OnInitialized()
    {
        UpdateEditPermission();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_isAllowToEdit)
        {
            const string separator = "\r\n                ";

            builder.OpenElement(0, "tr");
            // Each list adds its class only when it holds the device by id, so several classes can
            // combine: a device that is both selected and deleted gets bg-secondary and bg-danger
            // together. text-light uses IsDeviceSelected instead of the id comparison. The
            // separators put each part on its own line of the attribute value.
            builder.AddAttribute(1, "class", "disable-user-select" + separator
                + (Device.CompareDeviceWithDevicesById(PortDevicesViewService.SelectedPortDevices) ? "bg-secondary" : "") + separator
                + (Device.CompareDeviceWithDevicesById(PortDevicesViewService.DeletedPortDevices) ? "bg-danger" : "") + separator
                + (Device.CompareDeviceWithDevicesById(PortDevicesViewService.DevicesToEnabled) ? "bg-warning" : "") + separator
                + (Device.CompareDeviceWithDevicesById(PortDevicesViewService.ReReadDevices) ? "bg-primary" : "") + separator
                + (Device.CompareDeviceWithDevicesById(PortDevicesViewService.StopDevices) ? "bg-danger opacity-75" : "") + separator
                + (Device.CompareDeviceWithDevicesById(PortDevicesViewService.ChangedDevices) ? "bg-info" : "") + separator
                + (PortDevicesViewService.IsDeviceSelected(Device) ? "text-light" : "") + separator);
            builder.AddAttribute(2, "style", "cursor:pointer;");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PortDevicesViewService.AddSelectedDevice(Device)));
            // A double click leaves the page for the device's configuration route, which is built
            // from the device's id, name and url.
            builder.AddAttribute(4, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => NavigationManager.NavigateTo(RoutePath.GetConfigurationLink(Device.PortDevice.Id, Device.PortDevice.Name, Device.PortDevice.Url))));
            builder.AddContent(5, ChildContent);
            builder.CloseElement();
            return;
        }

        // Guest branch: a bare row with no handlers or classes. Its distinct sequence numbers keep
        // it apart from the editable shape when the renderer compares frames.
        builder.OpenElement(6, "tr");
        builder.AddContent(7, ChildContent);
        builder.CloseElement();
    }

    private void UpdateEditPermission()
    {
        _isAllowToEdit = UserInformationStateContainer.Role != "Guest";
    }
}
