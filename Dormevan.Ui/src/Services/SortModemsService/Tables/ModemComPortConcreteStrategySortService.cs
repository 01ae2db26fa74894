/*
 * Sort strategy for modem tables keyed on the COM port name: ascending or descending by PortName,
 * or back to Id order when sorting is off. The LINQ ordering is deferred and runs only when the
 * result is enumerated.
 */
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Enums;

namespace Dormevan.Ui.Services.SortModemsService.Tables;

public class ModemComPortConcreteStrategySortService : ISortModemsServiceStrategy
{
    public IEnumerable<IModemInfo> SortModems(IEnumerable<IModemInfo> modems, SortOrder sortOrder)
    {
        // An undefined SortOrder value throws at once, at the call, not later during enumeration.
        return sortOrder switch
        {
            SortOrder.Not => modems.OrderBy(modem => modem.Id),
            SortOrder.Asc => modems.OrderBy(modem => modem.PortName),
            SortOrder.Desc => modems.OrderByDescending(modem => modem.PortName),
            _ => throw new ArgumentOutOfRangeException(nameof(sortOrder), sortOrder, null)
        };
    }
}
