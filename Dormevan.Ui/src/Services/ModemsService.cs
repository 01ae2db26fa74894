/*
 * Reads and edits the modem list held by the OPC server configurator and turns it into page view
 * models numbered from 1. Every change reads the whole list, edits it in memory and writes the
 * whole list back through UpdateModemInfos, so the service keeps no modem state between calls.
 * Reads log the caught exception types and return null. Add and update log and rethrow, and remove
 * logs and swallows, so callers of each method must handle failure differently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.Extensions.MapExtensions;
using Dormevan.Ui.Services.Interfaces;
using Dormevan.Ui.Services.SortModemsService;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Services;

/// <summary>
///  Сервис работы с модемами
/// </summary>
public class ModemsService : IModemsService
{
    /// <summary>
    /// Source and sink for every modem read and write; the service holds no copy of the list.
    /// </summary>
    private readonly ILPortOpcServerConfigurator _opcServerConfigurator;
    private readonly ILogger _logger;

    public ModemsService(ILPortOpcServerConfigurator opcServerConfigurator, ILogger logger)
    {
        _opcServerConfigurator = opcServerConfigurator;
        _logger = logger;
    }

    /// <inheritdoc />
    public IEnumerable<IModemInfo>? GetModems()
    {
        try
        {
            // Null is the failure signal for callers, so a valid empty list stays distinct from an
            // error.
            return _opcServerConfigurator.GetModemInfos();
        }
        catch (InvalidOperationException e)
        {
            _logger.Error("Ошибка при получении модемов {Ex}", e);
            return null;
        }
        catch (ArgumentNullException e)
        {
            _logger.Error("Ошибка при получении модемов {Ex}", e);
            return null;
        }
        catch (NotImplementedException e)
        {
            _logger.Error("Ошибка при получении модемов {Ex}", e);
            return null;
        }
    }

    /// <inheritdoc />
    public IEnumerable<PageModemViewModel>? GetPageModems()
    {
        // A null here means GetModems already logged the error, so it is passed on unchanged.
        var modems = GetModems();
        if (modems == null)
        {
            return null;
        }

        // Select passes a 0-based index, and the pre-increment turns it into a 1-based row number,
        // so the first modem gets 1. The mapping is deferred and runs when the caller enumerates
        // the result.
        return modems.Select((device, index) =>
            device.MapIModemToModemViewModelWithNumberGeneration(++index));
    }

    /// <inheritdoc />
    public IEnumerable<PageModemViewModel>? GetSortedPageModems(ISortModemsServiceStrategy sortStrategy,
        SortOrder sortOrder)
    {
        try
        {
            // Calls the configurator directly rather than GetModems, so a failure here is caught
            // by this method's own handlers.
            var modems = _opcServerConfigurator.GetModemInfos();
            var sortedModems = sortStrategy.SortModems(modems, sortOrder);
            // Numbers follow the sorted order: the first modem after sorting gets 1, whatever its
            // position in the stored list.
            return sortedModems.Select((device, index) =>
                device.MapIModemToModemViewModelWithNumberGeneration(++index));
        }
        catch (InvalidOperationException e)
        {
            _logger.Error("Ошибка при получении модемов {Ex}", e);
            return null;
        }
        catch (ArgumentNullException e)
        {
            _logger.Error("Ошибка при получении модемов {Ex}", e);
            return null;
        }
        catch (NotImplementedException e)
        {
            _logger.Error("Ошибка при получении модемов {Ex}", e);
            return null;
        }
    }

    /// <inheritdoc />
    public void AddModem(IModemInfo addedModem)
    {
        try
        {
            // Copies to a List so the new modem can be appended before the whole list is written
            // back. No check is made for an existing Id.
            var modems = _opcServerConfigurator.GetModemInfos().ToList();

            modems.Add(addedModem);

            _opcServerConfigurator.UpdateModemInfos(modems);
        }
        catch (InvalidOperationException e)
        {
            _logger.Error("Ошибка при добавлении модема {Ex}", e);
            throw;
        }
        catch (ArgumentNullException e)
        {
            _logger.Error("Ошибка при добавлении модема {Ex}", e);
            throw;
        }
    }

    /// <inheritdoc />
    public void UpdateModem(EditedModem updatedModem)
    {
        try
        {
            var modems = _opcServerConfigurator.GetModemInfos().ToList();

            // Matching is by Id only. Any other edited field can change, but the Id identifies the
            // record.
            var editedModem = modems.FirstOrDefault(modem => modem.Id == updatedModem.Id);
            if (editedModem == null)
            {
                // A missing Id is turned into an InvalidOperationException so it goes through the
                // same log-and-rethrow path below.
                throw new InvalidOperationException();
            }

            // The found object is changed in place, and the edits are sent to the configurator by
            // the UpdateModemInfos call below.
            editedModem.ServerInfo.Host = updatedModem.Host;
            editedModem.ServerInfo.Port = updatedModem.Port;
            editedModem.PortName = updatedModem.Name;
            editedModem.InitString = updatedModem.InitString;
            editedModem.UsageKind = updatedModem.UsageKind.ModemKindToUsageKind();

            _opcServerConfigurator.UpdateModemInfos(modems);
        }
        catch (InvalidOperationException e)
        {
            _logger.Error("Ошибка при добавлении модема {Ex}", e);
            throw;
        }
        catch (ArgumentNullException e)
        {
            _logger.Error("Ошибка при добавлении модема {Ex}", e);
            throw;
        }
    }


    /// <inheritdoc />
    public void RemoveModem(Guid removedModemId)
    {
        try
        {
            var modems = _opcServerConfigurator.GetModemInfos().ToList();

            var removedModem =  modems.FirstOrDefault(modem => modem.Id == removedModemId);
            if (removedModem == null)
            {
                // An unknown Id is a silent no-op, and nothing is written back.
                return;
            }

            modems.Remove(removedModem);

            _opcServerConfigurator.UpdateModemInfos(modems);
        }
        catch (InvalidOperationException e)
        {
            // Unlike add and update, removal errors are only logged, so the caller cannot tell
            // whether the modem was removed.
            _logger.Error("Ошибка при получении модемов {Ex}", e);
        }
        catch (ArgumentNullException e)
        {
            _logger.Error("Ошибка при получении модемов {Ex}", e);
        }
        catch (NotImplementedException e)
        {
            _logger.Error("Ошибка при получении модемов {Ex}", e);
        }
    }
}
