/*
 * Gives access to modems as raw IModemInfo items or as PageModemViewModel rows, which can be
 * ordered by a sort strategy and a SortOrder. Add takes IModemInfo, update takes EditedModem, and
 * remove takes only an id.
 */
using System;
using System.Collections.Generic;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.Services.SortModemsService;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Services.Interfaces;

public interface IModemsService
{
    IEnumerable<IModemInfo> GetModems();
    IEnumerable<PageModemViewModel> GetPageModems();
    IEnumerable<PageModemViewModel> GetSortedPageModems(ISortModemsServiceStrategy sortStrategy, SortOrder sortOrder);
    void AddModem(IModemInfo addedModem);
    void UpdateModem(EditedModem updatedModem);
    void RemoveModem(Guid removedModemId);
}
