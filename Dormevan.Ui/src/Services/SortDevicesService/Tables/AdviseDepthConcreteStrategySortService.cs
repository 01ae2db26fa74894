/*
 * Orders port devices for a table column by advise depth, ascending or descending, and by Id when
 * the order is Not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Enums;

namespace Dormevan.Ui.Services.SortDevicesService.Tables
{
    public class AdviseDepthConcreteStrategySortService: ISortDevicesServiceStrategy
    {
        public IEnumerable<ILPortDevice> SortPortDevices(IEnumerable<ILPortDevice> portDevices, SortOrder sortOrder)
        {
            // OrderBy is stable and deferred: equal depths keep input order, and sorting runs only
            // when the caller enumerates.
            return sortOrder switch
            {
                SortOrder.Not => portDevices.OrderBy(device => device.Id),
                SortOrder.Asc=> portDevices.OrderBy(device => device.AdviseDepth),
                SortOrder.Desc => portDevices.OrderByDescending(device => device.AdviseDepth),
                _ => throw new ArgumentOutOfRangeException(nameof(sortOrder), sortOrder, null)
            };
        }
    }
}
