/*
 * Strategy contract that returns modem info entries sorted by the given sort order.
 */
using System.Collections.Generic;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Enums;

namespace Dormevan.Ui.Services.SortModemsService;

public interface ISortModemsServiceStrategy
{
    IEnumerable<IModemInfo> SortModems(IEnumerable<IModemInfo> modems, SortOrder sortOrder);
}
