/*
 * Gives access to port devices, either all ILPortDevice items or one page as PageDevicesViewModel
 * chosen by DevicesParameters. A page can be ordered by a sort strategy and a SortOrder. Writes
 * come as a batch save, a single save or an update.
 */
using System.Collections.Generic;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.Services.SortDevicesService;
using Dormevan.Ui.ViewModels.OpcStateViewModels;

namespace Dormevan.Ui.Services.Interfaces;

public interface IPortDevicesService
{
    IEnumerable<ILPortDevice> GetAllPortDevices();
    PageDevicesViewModel GetPageDevices(DevicesParameters devicesParameters);
    PageDevicesViewModel GetSortedPageDevices(DevicesParameters devicesParameters, ISortDevicesServiceStrategy sortStrategy, SortOrder sortOrder);
    void SaveDevices(IEnumerable<ILPortDevice> devices);
    void SaveDevice(ILPortDevice device);
    void UpdateDevice(ILPortDevice device);
}
