/*
 * Orders port devices for a table column by whether their configuration has been read, and by Id
 * when the order is Not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Enums;

namespace Dormevan.Ui.Services.SortDevicesService.Tables
{
    public class ConfiguredConcreteStrategySortService: ISortDevicesServiceStrategy
    {
        public IEnumerable<ILPortDevice> SortPortDevices(IEnumerable<ILPortDevice> portDevices, SortOrder sortOrder)
        {
            // Booleans compare false before true, so Asc lists unread devices first; ties keep
            // input order because OrderBy is stable.
            return sortOrder switch
            {
                SortOrder.Not => portDevices.OrderBy(device => device.Id),
                SortOrder.Asc=> portDevices.OrderBy(device => device.IsConfigRead),
                SortOrder.Desc => portDevices.OrderByDescending(device => device.IsConfigRead),
                _ => throw new ArgumentOutOfRangeException(nameof(sortOrder), sortOrder, null)
            };
        }
    }
}
