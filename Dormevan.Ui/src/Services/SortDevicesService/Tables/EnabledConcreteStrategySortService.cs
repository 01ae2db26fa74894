/*
 * Orders port devices for a table column by their enabled flag, and by Id when the order is Not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Enums;

namespace Dormevan.Ui.Services.SortDevicesService.Tables
{
    public class EnabledConcreteStrategySortService: ISortDevicesServiceStrategy
    {
        public IEnumerable<ILPortDevice> SortPortDevices(IEnumerable<ILPortDevice> portDevices, SortOrder sortOrder)
        {
            // Asc puts disabled devices (false) before enabled ones and Desc does the reverse;
            // devices with the same flag stay in input order.
            return sortOrder switch
            {
                SortOrder.Not => portDevices.OrderBy(device => device.Id),
                SortOrder.Asc=> portDevices.OrderBy(device => device.IsEnabled),
                SortOrder.Desc => portDevices.OrderByDescending(device => device.IsEnabled),
                _ => throw new ArgumentOutOfRangeException(nameof(sortOrder), sortOrder, null)
            };
        }
        
    }
}
