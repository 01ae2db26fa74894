/*
 * Orders modems for a table column by the host of their server info, ascending or descending, and
 * by modem Id when the order is Not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Enums;

namespace Dormevan.Ui.Services.SortModemsService.Tables
{
    public class ModemUrlConcreteStrategySortService: ISortModemsServiceStrategy
    {
        
        public IEnumerable<IModemInfo> SortModems(IEnumerable<IModemInfo> modems, SortOrder sortOrder)
        {
            // ServerInfo.Host is read for each modem only when the result is enumerated, and equal
            // hosts keep their input order.
            return sortOrder switch
            {
                SortOrder.Not => modems.OrderBy(modem => modem.Id),
                SortOrder.Asc => modems.OrderBy(modem => modem.ServerInfo.Host),
                SortOrder.Desc => modems.OrderByDescending(modem => modem.ServerInfo.Host),
                _ => throw new ArgumentOutOfRangeException(nameof(sortOrder), sortOrder, null)
            };
        }
    }
}
