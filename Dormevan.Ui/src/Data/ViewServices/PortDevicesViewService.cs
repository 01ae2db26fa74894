using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Exceptions;
using Dormevan.Ui.Data.Interfaces.ViewServices;
using Dormevan.Ui.Services.Interfaces;
using Dormevan.Ui.StateServices;
using Dormevan.Ui.ViewModels;
using Dormevan.Ui.ViewModels.OpcStateViewModels;

namespace Dormevan.Ui.Data.ViewServices;

/// <summary>
/// Holds the user's pending device changes in separate lists until SaveDevices sends them and
/// clears them all. Row highlighting and button states follow these lists.
/// </summary>
public class PortDevicesViewService : IPortDevicesViewService
{
    private readonly IPortDevicesService _portDevicesService;
    private readonly ISaveDevicesTransferService _saveDevicesTransferService;
    private readonly ILogger _logger;
    private readonly StateDeviceSelectService _stateDeviceSelectService;

    public List<TableDeviceViewModel> SelectedPortDevices { get; set; } = new();
    public List<TableDeviceViewModel> AddedPortDevices { get; set; } = new();
    public List<TableDeviceViewModel> DeletedPortDevices { get; set; } = new();
    public List<TableDeviceViewModel> DevicesToEnabled { get; set; } = new();
    public List<TableDeviceViewModel> ReReadDevices { get; set; } = new();
    public List<TableDeviceViewModel> StopDevices { get; set; } = new();
    public List<TableDeviceViewModel> ChangedDevices { get; set; } = new();

    public PortDevicesViewService(
        IPortDevicesService portDevicesService,
        ISaveDevicesTransferService saveDevicesTransferService,
        ILogger logger,
        StateDeviceSelectService stateDeviceSelectService)
    {
        _portDevicesService = portDevicesService;
        _saveDevicesTransferService = saveDevicesTransferService;
        _logger = logger;
        _stateDeviceSelectService = stateDeviceSelectService;
    }

    /// <summary>
    /// Добавленно ли устройство в сервис
    /// </summary>
    /// <param name="device">Проверяемое устройство</param>
    /// <returns>Результат проверки, если хоть один из листов содержит проверяемое устройство, возвращает true</returns>
    public bool IsDeviceSelected(TableDeviceViewModel device)
    {
        // ChangedDevices is not checked here, so a device that has only been edited does not count
        // as selected.
        return (device.CompareDeviceWithDevicesById(SelectedPortDevices) ||
                device.CompareDeviceWithDevicesById(AddedPortDevices) ||
                device.CompareDeviceWithDevicesById(DeletedPortDevices) ||
                device.CompareDeviceWithDevicesById(DevicesToEnabled) ||
                device.CompareDeviceWithDevicesById(ReReadDevices) ||
                device.CompareDeviceWithDevicesById(StopDevices));
    }

    /// <summary>
    /// Добавление устройства в список добавленных устройств
    /// </summary>
    /// <param name="device"></param>
    public void AddDevice(TableDeviceViewModel device)
    {
        // There is no duplicate check; adding the same device twice keeps both entries.
        AddedPortDevices.Add(device);
        _stateDeviceSelectService.SaveReverseButtonsState = true;
    }

    public void AddChangedDevice(TableDeviceViewModel device)
    {
        // Uses Equals rather than CompareDeviceWithDevicesById. The old entry is replaced, so the
        // latest edit is the one that gets saved.
        var dev = ChangedDevices.FirstOrDefault(cd => cd.Equals(device));

        if (dev is not null)
        {
            ChangedDevices.Remove(dev);
        }

        ChangedDevices.Add(device);
        _stateDeviceSelectService.SaveReverseButtonsState = true;
    }

    /// <summary>
    /// Добавление устройства в лист выбранных устройств.
    /// Если устройство уже содержится в одном из листов:
    /// Выбранные листы
    /// Удаленные листы
    /// Включённые листы
    /// Перечитанные листы
    /// Остановленные листы
    /// оно удаляется из этого листа
    /// </summary>
    /// <param name="device"></param>
    public void AddSelectedDevice(TableDeviceViewModel device)
    {
        // A click on a device that is already in any state list only removes it from that list; it
        // is not selected as well.
        if (RemoveSelectedDeviceIfHasState(device))
        {
            return;
        }

        SelectedPortDevices.Add(device);
        MakeButtonsActiveIfCan();
    }

    /// <summary>
    /// Метод добавляет выбранные устройства в лист удаленных устройств
    /// </summary>
    public void AddDeletedDevices()
    {
        // The whole selection moves to the target list and the selection is emptied. The three
        // methods below follow the same rule.
        DeletedPortDevices.AddRange(SelectedPortDevices);
        SelectedPortDevices.Clear();
        _stateDeviceSelectService.SaveReverseButtonsState = true;
    }

    /// <summary>
    /// Метод добавляет выбранные устройства в лист устройств для включения
    /// </summary>
    public void AddEnabledDevices()
    {
        DevicesToEnabled.AddRange(SelectedPortDevices);
        SelectedPortDevices.Clear();
        _stateDeviceSelectService.SaveReverseButtonsState = true;
    }

    /// <summary>
    /// Метод добавляет выбранные устройства в лист перечитываемых устройств
    /// </summary>
    public void AddReReadDevices()
    {
        ReReadDevices.AddRange(SelectedPortDevices);
        SelectedPortDevices.Clear();
        _stateDeviceSelectService.SaveReverseButtonsState = true;
    }

    /// <summary>
    /// Метод добавляет выбранные устройства в лист остановленных устройств
    /// </summary>
    public void AddStopDevices()
    {
        StopDevices.AddRange(SelectedPortDevices);
        SelectedPortDevices.Clear();
        _stateDeviceSelectService.SaveReverseButtonsState = true;
    }

    /// <summary>
    /// Необходимо ли обновлять страницу
    /// </summary>
    /// <returns></returns>
    public bool IsPageNeedToReload()
    {
        return ChangedDevices.Any();
    }

    /// <summary>
    /// Очищение листов устройств
    /// </summary>
    public void ClearAllDevices()
    {
        // Button states are not reset here; SaveDevices resets SaveReverseButtonsState itself.
        SelectedPortDevices.Clear();
        AddedPortDevices.Clear();
        ChangedDevices.Clear();
        DeletedPortDevices.Clear();
        DevicesToEnabled.Clear();
        ReReadDevices.Clear();
        StopDevices.Clear();
    }

    public void SaveDevices()
    {
        try
        {
            // ChangedDevices is not part of StateDevices. Those devices are sent separately by
            // UpdateDeviceIfHasChanged after the main save.
            var savedDevices = _saveDevicesTransferService
                .GetSavedDevicesForm(new StateDevices(AddedPortDevices, DeletedPortDevices,
                    DevicesToEnabled, ReReadDevices, StopDevices));

            _portDevicesService.SaveDevices(savedDevices);

            // This must run before ClearAllDevices, which empties ChangedDevices. If either save
            // call throws, no list is cleared, so the user can retry.
            UpdateDeviceIfHasChanged();
            ClearAllDevices();
            _stateDeviceSelectService.SaveReverseButtonsState = false;
        }
        catch (InvalidOperationException e)
        {
            _logger.Error("Ошибка при сохранении устройства {Ex}", e);
            // The original exception is only logged and is not attached. Exception types other
            // than these two propagate unchanged.
            throw new DevicesNotSavedException();
        }
        catch (NotImplementedException e)
        {
            _logger.Error("Ошибка при сохранении устройства {Ex}", e);
            throw new DevicesNotSavedException();
        }
    }

    /// <summary>
    /// Only devices still waiting in AddedPortDevices are updated; an unknown id is ignored.
    /// </summary>
    public void UpdateNotSavedDevice(ILPortDevice device)
    {
        var addedDevice =
            AddedPortDevices.FirstOrDefault(addedDevice => addedDevice.PortDevice.Id == device.Id);

        if (addedDevice is null)
        {
            return;
        }

        addedDevice.PortDevice.Name = device.Name;
        addedDevice.PortDevice.Url = device.Url;
    }

    /// <summary>
    /// Изменение устройств полученных в запросе, если они содержатся в листе устройств с изменениями,
    /// если не содержатся, возвращает те же устройства
    /// </summary>
    /// <param name="devices"></param>
    /// <returns></returns>
    public List<TableDeviceViewModel> ChangeIncomingDeviceViewToUpdate(List<TableDeviceViewModel> devices)
    {
        try
        {
            if (!ChangedDevices.Any())
            {
                return devices;
            }

            // Devices are matched by Equals against ChangedDevices. Matched devices are changed in
            // place, and the same list object is returned.
            var filteredDevice = devices
                .Where(dev => ChangedDevices.Contains(dev)).ToList();

            if (!filteredDevice.Any())
            {
                return devices;
            }

            filteredDevice.ForEach(device =>
            {
                var changedDevice = ChangedDevices.FirstOrDefault(cd => cd.Equals(device));

                if (changedDevice is null)
                {
                    return;
                }

                device.PortDevice.Name = changedDevice.PortDevice.Name;
                device.PortDevice.Url = changedDevice.PortDevice.Url;
            });

            return devices;
        }
        catch (ArgumentNullException)
        {
            // A null devices list makes Where throw, and the method then returns null just as it
            // was passed in.
            return devices;
        }
    }

    /// <summary>
    /// Удаляет устройство из выбранных, удаленных, включённых, перечитываемых, остановленных устройств листов, если одно из них содержит устройство
    /// </summary>
    /// <param name="device">Устройство, которое будет удаленно из листов</param>
    /// <returns></returns>
    private bool RemoveSelectedDeviceIfHasState(TableDeviceViewModel device)
    {
        // The lists are checked in this order, and the device is removed only from the first list
        // that holds it.
        if (device.CompareDeviceWithDevicesById(SelectedPortDevices))
        {
            SelectedPortDevices.Remove(device);
            // Leaving the selection recalculates both buttons from the devices still selected. The
            // other branches switch the buttons off regardless of the selection.
            _stateDeviceSelectService.DeleteButtonState = SelectedPortDevices.Any();
            _stateDeviceSelectService.DeviceWorkButtonsState =
                SelectedPortDevices.Any(dev => !String.IsNullOrEmpty(dev.PortDevice.Url));
            return true;
        }

        if (device.CompareDeviceWithDevicesById(DeletedPortDevices))
        {
            DeletedPortDevices.Remove(device);
            _stateDeviceSelectService.DeviceWorkButtonsState = false;
            _stateDeviceSelectService.DeleteButtonState = false;
            return true;
        }

        if (device.CompareDeviceWithDevicesById(DevicesToEnabled))
        {
            DevicesToEnabled.Remove(device);
            _stateDeviceSelectService.DeviceWorkButtonsState = false;
            _stateDeviceSelectService.DeleteButtonState = false;
            return true;
        }

        if (device.CompareDeviceWithDevicesById(ReReadDevices))
        {
            ReReadDevices.Remove(device);
            _stateDeviceSelectService.DeviceWorkButtonsState = false;
            _stateDeviceSelectService.DeleteButtonState = false;
            return true;
        }

        if (device.CompareDeviceWithDevicesById(StopDevices))
        {
            StopDevices.Remove(device);
            _stateDeviceSelectService.DeviceWorkButtonsState = false;
            _stateDeviceSelectService.DeleteButtonState = false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Проверяет, если в листе изменённых устройств есть хоть 1 устройство,
    /// то все устройства в этом листе обновляются в сервисе устройств
    /// </summary>
    private void UpdateDeviceIfHasChanged()
    {
        ChangedDevices.ForEach(device =>
        {
            _portDevicesService.UpdateDevice(device.PortDevice);
        });
    }

    /// <summary>
    /// Метод делает кнопки кликабельными, если есть объекты соответсвующие кнопкам
    /// </summary>
    private void MakeButtonsActiveIfCan()
    {
        // This is only called right after a device is added, so at least one device is selected.
        // DeviceWorkButtonsState is only switched on here, never off, and it needs a selected
        // device with a non-empty URL.
        _stateDeviceSelectService.DeleteButtonState = true;

        if (SelectedPortDevices.Any(device => !String.IsNullOrEmpty(device.PortDevice.Url)))
        {
            _stateDeviceSelectService.DeviceWorkButtonsState = true;
        }

        if (ChangedDevices.Any())
        {
            _stateDeviceSelectService.SaveReverseButtonsState = true;
        }
    }
}
