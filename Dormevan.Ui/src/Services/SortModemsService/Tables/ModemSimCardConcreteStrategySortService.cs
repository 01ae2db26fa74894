/*
 * Orders modems for a table column by SIM id, ascending or descending, and by modem Id when the
 * order is Not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Enums;

namespace Dormevan.Ui.Services.SortModemsService.Tables
{
    public class ModemSimCardConcreteStrategySortService: ISortModemsServiceStrategy
    {
        
        public IEnumerable<IModemInfo> SortModems(IEnumerable<IModemInfo> modems, SortOrder sortOrder)
        {
            // Sorting is deferred until enumeration, and modems with equal SimId keep their input
            // order.
            return sortOrder switch
            {
                SortOrder.Not => modems.OrderBy(modem => modem.Id),
                SortOrder.Asc => modems.OrderBy(modem => modem.SimId),
                SortOrder.Desc => modems.OrderByDescending(modem => modem.SimId),
                _ => throw new ArgumentOutOfRangeException(nameof(sortOrder), sortOrder, null)
            };
        }
    }
}
