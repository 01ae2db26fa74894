/*
 * Sort strategy for modem tables keyed on the modem's own phone number: ascending or descending by
 * SelfPhoneNumber, or Id order when sorting is off. The ordering runs lazily, when the caller
 * enumerates it.
 */
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Enums;

namespace Dormevan.Ui.Services.SortModemsService.Tables;

public class ModemPhoneNumberConcreteStrategySortService : ISortModemsServiceStrategy
{
    public IEnumerable<IModemInfo> SortModems(IEnumerable<IModemInfo> modems, SortOrder sortOrder)
    {
        // An undefined SortOrder value throws at once, before any modem is read.
        return sortOrder switch
        {
            SortOrder.Not => modems.OrderBy(modem => modem.Id),
            SortOrder.Asc => modems.OrderBy(modem => modem.SelfPhoneNumber),
            SortOrder.Desc => modems.OrderByDescending(modem => modem.SelfPhoneNumber),
            _ => throw new ArgumentOutOfRangeException(nameof(sortOrder), sortOrder, null)
        };
    }
}
