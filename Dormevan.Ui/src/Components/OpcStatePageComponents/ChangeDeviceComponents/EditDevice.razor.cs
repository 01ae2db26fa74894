/*
 * Code-behind for a modal that edits a port device. The device parameter is copied into an
 * editable form model once, and on save the form is mapped back onto that device. The saved device
 * then goes to one of two view-service calls, chosen by IsEditedExistDevice. Finally the changed
 * callback is raised, then the close callback.
 */
using Microsoft.AspNetCore.Components;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Components.OpcStatePageComponents.EditAddressComponents;
using Dormevan.Ui.Data.Interfaces.ViewServices;
using Dormevan.Ui.Extensions.MapExtensions;
using Dormevan.Ui.Services.Interfaces;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Components.OpcStatePageComponents.ChangeDeviceComponents;

public partial class EditDevice
{
    [Parameter]
    [EditorRequired]
    public EventCallback EditWindowCloseCallback { get; set; }

    [Parameter]
    [EditorRequired]
    public EventCallback DeviceChangedCallback { get; set; }

    [Parameter]
    [EditorRequired]
    public ILPortDevice EditedDevice { get; set; }

    [Parameter]
    public bool IsEditedExistDevice { get; set; } = false;

    [Inject]
    private IPortDevicesViewService PortDevicesViewService { get; set; }

    [Inject]
    private IPortDevicesService PortDevicesService { get; set; }

    private string _modalTitle = string.Empty;

    EditAddress _editAddress = new EditAddress();

    private EditedDevice DeviceEditedForm { get; set; } = new EditedDevice();

    protected override void OnInitialized()
    {
        // OnInitialized runs once per component instance, so a later parameter update does not
        // reset the form.
        DeviceEditedForm = EditedDevice.MapIlPortDeviceToEditedForm();
    }

    protected override void OnParametersSet() => 
        _modalTitle = $"Редактировать устройство - {DeviceEditedForm.Name}";

    private async Task SaveEditDevice()
    {
        _editAddress.BuildDeviceAddress();

        // The mapping result replaces the EditedDevice parameter value that both save paths read.
        EditedDevice = DeviceEditedForm.MapEditedDeviceFormToExistIlPort(EditedDevice);

        if (IsEditedExistDevice)
            SaveExistEditedDevice();
        else
            SaveNotSavedDevice();

        // The parent is told of the change before it is told to close the modal.
        await DeviceChangedCallback.InvokeAsync();
        await EditWindowCloseCallback.InvokeAsync();
    }

    private void SaveExistEditedDevice() => 
        PortDevicesViewService.AddChangedDevice(EditedDevice.MapIlPortDeviceToTableDevice());

    private void SaveNotSavedDevice() => 
        PortDevicesViewService.UpdateNotSavedDevice(EditedDevice);
}
