using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Services.Interfaces;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Services;

/// <summary>
/// Сервис работы с устройствами на сохранение
/// </summary>
public class SaveDevicesTransferService : ISaveDevicesTransferService
{
    /// <summary>
    /// Both fields are reset on each GetSavedDevicesForm call. One instance therefore holds the
    /// state of only one save at a time.
    /// </summary>
    private List<ILPortDevice> _portDevices;
    private StateDevices? _stateDevices;
    private readonly IPortDevicesService _portDevicesService;
    private readonly ILogger _logger;

    /// <summary>
    /// Конструктор класса <see cref="SaveDevicesTransferService"/>
    /// </summary>
    /// <param name="portDevicesService">
    /// Сервис работы с устройствами LPortDevices
    /// </param>
    /// <param name="logger"> Интерфейс логгера </param>
    public SaveDevicesTransferService(IPortDevicesService portDevicesService, ILogger logger)
    {
        _portDevicesService = portDevicesService;
        _logger = logger;
    }

    /// <inheritdoc />
    public IEnumerable<ILPortDevice> GetSavedDevicesForm(StateDevices stateDevices)
    {
        // The private steps below read this field with the null-forgiving operator, so this
        // assignment must happen before any of them runs.
        _stateDevices = stateDevices;
        // The device list is read anew on every save, so devices changed by other users since the
        // page opened are written back as they are now.
        _portDevices = _portDevicesService.GetAllPortDevices().ToList();

        // Devices are added before the other steps so that devices added in the same request can
        // also be deleted, started, re-read or stopped.
        AddDevices();
        // Deletion runs before the flag updates so that deleted devices are neither flagged nor
        // logged as started or stopped.
        DeleteDevices();
        SetDevicesEnabled();
        SetReReadDevices();
        // Stop runs after enable, so a device listed in both ends up disabled.
        SetStopDevices();

        // The list is returned and not persisted.
        return _portDevices;
    }

/// <summary>
/// Добавляет устройства на сохранение в конфигурацию
/// </summary>
    private void AddDevices()
    {
        // Devices are appended without an Id check. An added device whose Id is already in the
        // list appears twice, and DeleteDevices would then remove both.
        _portDevices.AddRange(_stateDevices!.AddedTablePortDevices.Select(device => device.PortDevice));
    }

    /// <summary>
    /// Удаляет устройства на сохранение из конфигурации
    /// </summary>
    private void DeleteDevices()
    {
        // Each step catches only ArgumentNullException. A failing step logs a warning, and the
        // remaining steps still run.
        try
        {
            // This query is lazy and is re-evaluated for every device checked, giving roughly
            // devices × deleted-ids comparisons.
            var stateDeletedDevicesIds = _stateDevices!.DeletedTablePortDevices.Select(delDevice => delDevice.PortDevice.Id);
            // ToList is needed because removing from _portDevices while the Where still enumerates
            // it would throw InvalidOperationException, which is not caught here.
            var devicesToDelete = _portDevices
                .Where(device => stateDeletedDevicesIds.Contains(device.Id))
                .ToList();
            devicesToDelete.ForEach(device => { _portDevices.Remove(device); });

            // Names are taken from the devices actually removed, so Ids that were not found do not
            // appear in the log.
            var deletedDevicesNames = devicesToDelete.Select(device => device.Name).ToList();
            LogDevicesIfNotEmpty(deletedDevicesNames,
                () => { _logger.Information("Удалены устройства {DeletedDevicesNames}", deletedDevicesNames); });
        }
        catch (ArgumentNullException e)
        {
            _logger.Warning("Произошла ошибка при удалении устройства {Message}", e.Message);
        }
    }

    /// <summary>
    /// Отметить включенные устройства на сохранение
    /// </summary>
    private void SetDevicesEnabled()
    {
        try
        {
            // Ids are matched with Contains, so an Id that is not in the list is ignored without
            // any message.
            var stateEnabledDevicesIds = _stateDevices!.TableDevicesToEnabled.Select(enDevice => enDevice.PortDevice.Id);

            var enabledDevicesNames = new List<string>();
            _portDevices.ForEach(device =>
            {
                if (stateEnabledDevicesIds.Contains(device.Id))
                {
                    device.IsEnabled = true;
                    enabledDevicesNames.Add(device.Name);
                }
            });

            LogDevicesIfNotEmpty(enabledDevicesNames,
                () => { _logger.Information("Запущены устройства: {EnabledDevicesNames}", enabledDevicesNames); });
        }
        catch (ArgumentNullException e)
        {
            _logger.Warning("Произошла ошибка при отправке устройства на опрос {Message}", e.Message);
        }
    }

    /// <summary>
    /// Отметить устройства на сохранение для перечитывания конфигурации
    /// </summary>
    private void SetReReadDevices()
    {
        try
        {
            var stateReReadDevicesIds = _stateDevices!.TableReReadDevices.Select(reDevice => reDevice.PortDevice.Id);

            var reReadDevicesNames = new List<string>();
            _portDevices.ForEach(device =>
            {
                if (stateReReadDevicesIds.Contains(device.Id))
                {
                    // Re-reading toggles IsChanged instead of setting it, so listing the same
                    // device twice in one call leaves the flag unchanged.
                    device.IsChanged = !device.IsChanged;
                    reReadDevicesNames.Add(device.Name);
                }
            });

            LogDevicesIfNotEmpty(reReadDevicesNames, () =>
            {
                _logger.Information(
                    "Устройства, отправленные на перечитывание конфигурации: {ReReadDevicesNames}",
                    reReadDevicesNames);
            });
        }
        catch (ArgumentNullException e)
        {
            _logger.Warning("Произошла ошибка при отправке устройства на перечитывание конфигурации {Message}",
                e.Message);
        }
    }

    /// <summary>
    /// Отметить устройства на сохранение, которым необходимо установить свойство включенности = false
    /// </summary>
    private void SetStopDevices()
    {
        try
        {
            var stateStopDevicesIds = _stateDevices!.TableStopDevices.Select(stopDevice => stopDevice.PortDevice.Id);

            var stoppedDevicesNames = new List<string>();
            _portDevices.ForEach(device =>
            {
                if (stateStopDevicesIds.Contains(device.Id))
                {
                    device.IsEnabled = false;
                    stoppedDevicesNames.Add(device.Name);
                }
            });

            LogDevicesIfNotEmpty(stoppedDevicesNames,
                () => { _logger.Information("Остановлены устройства: {StoppedDevicesNames}", stoppedDevicesNames); });
        }
        catch (ArgumentNullException e)
        {
            _logger.Warning("Произошла ошибка при остановке работы устройства {Message}", e.Message);
        }
    }

    /// <summary>
    /// Выполняет переданную логгерную функцию в случае, если переданные устройства не пустые
    /// </summary>
    /// <param name="deviceNames"> имена устройств </param>
    /// <param name="loggerFunc"> действие </param>
    private void LogDevicesIfNotEmpty(IEnumerable<string> deviceNames, Action loggerFunc)
    {
        // When nothing changed, no log entry is written.
        if (!deviceNames.Any()) return;
        // The message is passed as an Action so that each caller keeps its own template and
        // property name.
        loggerFunc.Invoke();
    }
}
