/*
 * Tracks pending edits on the port-devices page. Separate lists hold the devices that are
 * selected, added, deleted, to be enabled, to be re-read, to be stopped and changed. The Add
 * methods fill these lists, and ClearAllDevices empties them.
 */
using System.Collections.Generic;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.ViewModels.OpcStateViewModels;

namespace Dormevan.Ui.Data.Interfaces.ViewServices;

public interface IPortDevicesViewService
{
    List<TableDeviceViewModel> SelectedPortDevices { get; set; }
    List<TableDeviceViewModel> AddedPortDevices { get; set; }
    List<TableDeviceViewModel> DeletedPortDevices { get; set; }
    List<TableDeviceViewModel> DevicesToEnabled { get; set; }
    List<TableDeviceViewModel> ReReadDevices { get; set; }
    List<TableDeviceViewModel> StopDevices { get; set; }
    List<TableDeviceViewModel> ChangedDevices { get; set; }

    bool IsDeviceSelected(TableDeviceViewModel device);
    void AddDevice(TableDeviceViewModel device);
    void AddChangedDevice(TableDeviceViewModel device);
    void AddSelectedDevice(TableDeviceViewModel device);
    /// <summary>
    /// These four Add methods take no device argument, unlike AddDevice, AddChangedDevice and
    /// AddSelectedDevice above.
    /// </summary>
    void AddDeletedDevices();
    void AddEnabledDevices();
    void AddReReadDevices();
    void AddStopDevices();
    void ClearAllDevices();
    void SaveDevices();

    bool IsPageNeedToReload();
    /// <summary>
    /// Takes a list of device rows and returns a list of the same row type.
    /// </summary>
    List<TableDeviceViewModel> ChangeIncomingDeviceViewToUpdate(List<TableDeviceViewModel> devices);
    /// <summary>
    /// Works on the underlying ILPortDevice, not on a TableDeviceViewModel row.
    /// </summary>
    void UpdateNotSavedDevice(ILPortDevice device);
}
