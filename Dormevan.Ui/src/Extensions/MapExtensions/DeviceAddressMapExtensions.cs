/*
 * Copies a device's Name and Url between ILPortDevice and the EditedDevice form.
 */
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.ViewModels;
using Dormevan.Ui.ViewModels.SettingsViewModel;

namespace Dormevan.Ui.Extensions.MapExtensions;

public static class DeviceAddressMapExtensions
{
    public static EditedDevice MapIlPortDeviceToEditedForm(this ILPortDevice portDevice)
    {
        return new EditedDevice() { Name = portDevice.Name, Url = portDevice.Url };
    }
    
    /// <summary>
    /// Writes into the given device and returns that same instance instead of creating a new one.
    /// </summary>
    public static ILPortDevice MapEditedDeviceFormToExistIlPort(this EditedDevice editedDevice, ILPortDevice portDevice)
    {
        portDevice.Name = editedDevice.Name;
        portDevice.Url = editedDevice.Url;

        return portDevice;
    }
    
    /// <summary>
    /// Builds a new ModelDevice from the form for devices that do not exist yet.
    /// </summary>
    public static ILPortDevice MapEditedDeviceFormToIlPort(this EditedDevice editedDevice)
    {
        var portDevice = new ModelDevice(Name: editedDevice.Name, Url: editedDevice.Url);

        return portDevice;
    }
}
