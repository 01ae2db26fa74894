/*
 * Orders modems for a table column by their usage kind, ascending or descending, and by modem Id
 * when the order is Not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Enums;

namespace Dormevan.Ui.Services.SortModemsService.Tables
{
    public class ModemTypeConcreteStrategySortService: ISortModemsServiceStrategy
    {
        
        public IEnumerable<IModemInfo> SortModems(IEnumerable<IModemInfo> modems, SortOrder sortOrder)
        {
            // UsageKind is compared with its type's default comparer; ties keep input order, and
            // an undefined SortOrder throws.
            return sortOrder switch
            {
                SortOrder.Not => modems.OrderBy(modem => modem.Id),
                SortOrder.Asc => modems.OrderBy(modem => modem.UsageKind),
                SortOrder.Desc => modems.OrderByDescending(modem => modem.UsageKind),
                _ => throw new ArgumentOutOfRangeException(nameof(sortOrder), sortOrder, null)
            };
        }
    }
}
