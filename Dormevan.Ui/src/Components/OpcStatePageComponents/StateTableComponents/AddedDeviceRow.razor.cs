/*
 * Renders a table row for the device in AddedDevice and highlights it when IPortDevicesViewService
 * lists it as selected. Selection is read again on every render. Clicking the row calls
 * AddSelectedDevice, and only a selected row gets a pencil cell that hands the device back through
 * OpenEditFormCallback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Dormevan.Ui.Data.EventsArgs;
using Dormevan.Ui.Data.Interfaces.ViewServices;
using Dormevan.Ui.ViewModels.OpcStateViewModels;

namespace Dormevan.Ui.Components.OpcStatePageComponents.StateTableComponents;

public class AddedDeviceRow : ComponentBase
{
    /// <summary>
    /// Attribute written onto every element of the row, including those in the raw markup, so
    /// styles bound to it match all the cells.
    /// </summary>
    private const string ScopeAttribute = "b-uik1464y54";

    [Parameter, EditorRequired]
    public TableDeviceViewModel AddedDevice { get; set; } = null!;

    [Parameter, EditorRequired]
    public EventCallback<EditDeviceEventCallbackArgs> OpenEditFormCallback { get; set; } 
    
    [Inject]
    private IPortDevicesViewService PortDevicesViewService { get; set; } = null!;
    
    private bool _isEditAddedDeviceFormShowed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "tr");
        // Chosen by an id check against SelectedPortDevices: a matching device gets bg-secondary
        // and any other gets added-device. text-light is always present.
        builder.AddAttribute(1, "class", "text-light \r\n        "
            + (AddedDevice.CompareDeviceWithDevicesById(PortDevicesViewService.SelectedPortDevices) ? "bg-secondary" : "added-device"));
        builder.AddAttribute(2, "style", "cursor: pointer;");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PortDevicesViewService.AddSelectedDevice(AddedDevice)));
        builder.AddAttribute(4, ScopeAttribute);

        builder.OpenElement(5, "td");
        builder.AddAttribute(6, ScopeAttribute);
        builder.AddContent(7, AddedDevice.DeviceNumber);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n    ");

        builder.OpenElement(9, "td");
        builder.AddAttribute(10, ScopeAttribute);
        builder.AddContent(11, AddedDevice.PortDevice.Name);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n    ");

        builder.OpenElement(13, "td");
        builder.AddAttribute(14, ScopeAttribute);
        builder.AddContent(15, AddedDevice.PortDevice.Url);
        builder.CloseElement();

        // Ten empty cells follow the three filled ones. They are written as one markup block, so
        // the renderer tracks no separate frame for each cell.
        builder.AddMarkupContent(16,
            "\r\n    <td b-uik1464y54></td>\r\n    <td b-uik1464y54></td>\r\n    <td b-uik1464y54></td>\r\n    <td b-uik1464y54></td>\r\n    <td b-uik1464y54></td>\r\n    <td b-uik1464y54></td>\r\n    <td b-uik1464y54></td>\r\n    <td b-uik1464y54></td>\r\n    <td b-uik1464y54></td>\r\n    <td b-uik1464y54></td>");

        // Uses the same id check as the class. The edit cell appears only on a selected row, and
        // its click passes false together with the device in EditDeviceEventCallbackArgs.
        if (AddedDevice.CompareDeviceWithDevicesById(PortDevicesViewService.SelectedPortDevices))
        {
            builder.OpenElement(17, "td");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                async () => await OpenEditFormCallback.InvokeAsync(new EditDeviceEventCallbackArgs(false, AddedDevice))));
            builder.AddAttribute(19, ScopeAttribute);
            builder.AddMarkupContent(20, "<i class=\"bi bi-pencil-fill text-white\" b-uik1464y54></i>");
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
