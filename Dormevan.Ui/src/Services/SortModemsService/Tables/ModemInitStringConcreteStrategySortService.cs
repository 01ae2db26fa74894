/*
 * Sort strategy for modem tables keyed on the init string: ascending or descending by InitString,
 * or back to Id order when sorting is off. The ordering is deferred until the result is
 * enumerated.
 */
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Enums;

namespace Dormevan.Ui.Services.SortModemsService.Tables;

public class ModemInitStringConcreteStrategySortService : ISortModemsServiceStrategy
{
    public IEnumerable<IModemInfo> SortModems(IEnumerable<IModemInfo> modems, SortOrder sortOrder)
    {
        // An undefined SortOrder value throws immediately, before any modem is read.
        return sortOrder switch
        {
            SortOrder.Not => modems.OrderBy(modem => modem.Id),
            SortOrder.Asc => modems.OrderBy(modem => modem.InitString),
            SortOrder.Desc => modems.OrderByDescending(modem => modem.InitString),
            _ => throw new ArgumentOutOfRangeException(nameof(sortOrder), sortOrder, null)
        };
    }
}
