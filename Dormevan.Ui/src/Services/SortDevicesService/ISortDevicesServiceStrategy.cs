/*
 * Strategy contract that returns port devices sorted by the given sort order.
 */
using System.Collections.Generic;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Enums;

namespace Dormevan.Ui.Services.SortDevicesService;

public interface ISortDevicesServiceStrategy
{
    IEnumerable<ILPortDevice> SortPortDevices(IEnumerable<ILPortDevice> portDevices, SortOrder sortOrder);
}
