/*
 * Orders port devices for a table column by their displayed device time delta, ascending or
 * descending, and by Id when the order is Not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Enums;

namespace Dormevan.Ui.Services.SortDevicesService.Tables
{
    public class DeviceTimeDeltaConcreteStrategySortService: ISortDevicesServiceStrategy
    {
        public IEnumerable<ILPortDevice> SortPortDevices(IEnumerable<ILPortDevice> portDevices, SortOrder sortOrder)
        {
            // Keys compare with the type's default comparer; any undefined SortOrder value throws
            // here, before anything is sorted.
            return sortOrder switch
            {
                SortOrder.Not => portDevices.OrderBy(device => device.Id),
                SortOrder.Asc=> portDevices.OrderBy(device => device.DisplayDeviceTimeDelta),
                SortOrder.Desc => portDevices.OrderByDescending(device => device.DisplayDeviceTimeDelta),
                _ => throw new ArgumentOutOfRangeException(nameof(sortOrder), sortOrder, null)
            };
        }
    }
}
