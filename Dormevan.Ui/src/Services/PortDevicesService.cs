/*
 * Serves the OPC server configurator's device list to the UI, either whole or as a filtered page
 * in Id order or in a given sort order, with each device wrapped in a DeviceWrapper. A paged read
 * filters the list and materialises it to get the total count. It then orders it, skips the
 * earlier pages and numbers rows from 1 across pages, so row numbers keep rising from page to
 * page. Writes read the full list, change it in memory and pass the whole list to
 * UpdateDeviceList. Read failures log and return an empty list or null, SaveDevice rethrows,
 * UpdateDevice only warns, and SaveDevices does not catch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.Services.Interfaces;
using Dormevan.Ui.Services.SortDevicesService;
using Dormevan.Ui.ViewModels;
using Dormevan.Ui.ViewModels.OpcStateViewModels;
using Dormevan.Ui.Extensions.ServicesExtensions;

namespace Dormevan.Ui.Services;

/// <summary>
/// Сервис работы с устройствами
/// </summary>
/// <remarks>
/// Конструктор класса <see cref="PortDevicesService"/>
/// </remarks>
/// <param name="opcServerConfigurator">конфигуратор сервера</param>
/// <param name="logger"> логгер </param>
public class PortDevicesService : IPortDevicesService
{
    private readonly ILPortOpcServerConfigurator _opcServerConfigurator;
    private readonly ILogger _logger;

    public PortDevicesService(ILPortOpcServerConfigurator opcServerConfigurator, ILogger logger)
    {
        _opcServerConfigurator = opcServerConfigurator;
        _logger = logger;
    }

    /// <inheritdoc />
    public IEnumerable<ILPortDevice> GetAllPortDevices()
    {
        // On failure an empty list is returned instead of null, so callers cannot tell an error
        // from a configuration with no devices.
        try
        {
            var deviceList = _opcServerConfigurator.GetDeviceList();
            return CopyDevices(deviceList);
        }
        catch (InvalidOperationException e)
        {
            _logger.Error("Ошибка при получении устройств {Ex}", e);
            return new List<ILPortDevice>();
        }
        catch (ArgumentNullException e)
        {
            _logger.Error("Ошибка при получении устройств {Ex}", e);
            return new List<ILPortDevice>();
        }
        catch (NotImplementedException e)
        {
            _logger.Error("Ошибка при получении устройств {Ex}", e);
            return new List<ILPortDevice>();
        }
    }

    /// <inheritdoc />
    public PageDevicesViewModel? GetPageDevices(DevicesParameters devicesParameters)
    {
        try
        {
            // The list is materialised once so that counting and paging do not query the
            // configurator again.
            var filteredPortDevicesDb = GetPortDevicesByFilter(devicesParameters.Filter).ToList();
            var filteredPortDevicesCount = filteredPortDevicesDb.Count;

            // Ordering by Id gives pages a stable order between requests. For example, with
            // PageNumber 3, PageSize 10 and 25 matches, it skips 20 devices and takes 5.
            var filteredPortDevices = filteredPortDevicesDb.OrderBy(device => device.Id)
                .Skip((devicesParameters.PageNumber - 1) * devicesParameters.PageSize)
                .Take(devicesParameters.PageSize).ToList();
            return new PageDevicesViewModel
            {
                MetaData = new DevicesMetaData
                {
                    CurrentPage = devicesParameters.PageNumber,
                    PageSize = devicesParameters.PageSize,
                    TotalCount = filteredPortDevicesCount,
                    TotalPages = (int)Math.Ceiling(filteredPortDevicesCount / (double)devicesParameters.PageSize)
                },
                TableDevicesViewModels = filteredPortDevices
                    .Select((device, index) => new TableDeviceViewModel(
                        CalcCorrectDeviceNumber(index, devicesParameters),
                        device,
                        CommunicationQuality.CalcCommunicationQuality(device)))
            };
        }
        catch (InvalidOperationException e)
        {
            _logger.Error("Ошибка при получении устройств {Ex}", e);
            return null;
        }
        catch (ArgumentNullException e)
        {
            _logger.Error("Ошибка при получении устройств {Ex}", e);
            return null;
        }
        catch (NotImplementedException e)
        {
            _logger.Error("Ошибка при получении устройств {Ex}", e);
            return null;
        }
    }

    /// <inheritdoc />
    public PageDevicesViewModel? GetSortedPageDevices(DevicesParameters devicesParameters,
        ISortDevicesServiceStrategy sortStrategy, SortOrder sortOrder)
    {
        try
        {
            var filteredPortDevicesDb = GetPortDevicesByFilter(devicesParameters.Filter).ToList();
            var filteredPortDevicesCount = filteredPortDevicesDb.Count;

            // Sorting is done on the whole filtered list before paging, so each page is a slice of
            // the global sort order.
            var filteredPortDevices = sortStrategy.SortPortDevices(filteredPortDevicesDb, sortOrder)
                .Skip((devicesParameters.PageNumber - 1) * devicesParameters.PageSize)
                .Take(devicesParameters.PageSize).ToList();
            return new PageDevicesViewModel
            {
                MetaData = new DevicesMetaData
                {
                    CurrentPage = devicesParameters.PageNumber,
                    PageSize = devicesParameters.PageSize,
                    TotalCount = filteredPortDevicesCount,
                    TotalPages = DevicesMetaData.CalcTotalPages(filteredPortDevicesCount, devicesParameters.PageSize)
                },
                TableDevicesViewModels = filteredPortDevices
                    .Select((device, index) => new TableDeviceViewModel(
                        CalcCorrectDeviceNumber(index, devicesParameters),
                        device,
                        CommunicationQuality.CalcCommunicationQuality(device)))
            };
        }
        catch (InvalidOperationException e)
        {
            _logger.Error("Ошибка при получении устройств {Ex}", e);
            return null;
        }
        catch (ArgumentNullException e)
        {
            _logger.Error("Ошибка при получении устройств {Ex}", e);
            return null;
        }
        catch (NotImplementedException e)
        {
            _logger.Error("Ошибка при получении устройств {Ex}", e);
            return null;
        }
    }

    /// <inheritdoc />
    public void SaveDevices(IEnumerable<ILPortDevice> devices)
    {
        // There is no try block here, so any configurator exception reaches the caller.
        _opcServerConfigurator.UpdateDeviceList(devices);
    }

    /// <inheritdoc />
    public void SaveDevice(ILPortDevice device)
    {
        try
        {
            // This appends without checking Id, so saving a device with an existing Id produces
            // two entries.
            var portDevices = _opcServerConfigurator.GetDeviceList().ToList();
            portDevices.Add(device);
            _opcServerConfigurator.UpdateDeviceList(portDevices);
        }
        catch (InvalidOperationException e)
        {
            _logger.Error("Ошибка при сохранении устройства {Ex}", e);
            throw;
        }
        catch (NotImplementedException e)
        {
            _logger.Error("Ошибка при сохранении устройства {Ex}", e);
            throw;
        }
    }

    /// <inheritdoc />
    public void UpdateDevice(ILPortDevice device)
    {
        try
        {
            var portDevices = _opcServerConfigurator.GetDeviceList().ToList();
            // First throws InvalidOperationException when no stored device has this Id. That is
            // caught below, and the list is then not written. The replacement is appended at the
            // end, so the device's position in the stored list changes.
            portDevices.Remove(portDevices.First(storedDevice => storedDevice.Id.Equals(device.Id)));
            portDevices.Add(device);
            _opcServerConfigurator.UpdateDeviceList(portDevices);
        }
        catch (InvalidOperationException e)
        {
            // Update failures are only warned about and not rethrown, so the caller gets no sign
            // that nothing was saved.
            _logger.Warning(e, "Произошла ошибка обновления устройства: ");
        }
        catch (NullReferenceException e)
        {
            _logger.Warning(e, "Произошла ошибка обновления устройства: ");
        }
    }

    /// <summary>
    /// Получает все устройства по переданному фильтру
    /// </summary>
    /// <param name="filter"> Строка фильтра </param>
    /// <returns> Коллекция устройств LPort </returns>
    private IEnumerable<ILPortDevice> GetPortDevicesByFilter(string filter)
    {
        // SearchPortDevicesByFilter is applied to the raw configurator devices before wrapping.
        var portDevices = _opcServerConfigurator.GetDeviceList()
            .SearchPortDevicesByFilter(filter);

        return CopyDevices(portDevices);
    }

    /// <summary>
    /// Вычисляет корректный порядковый номер устройства для постраничного вывода
    /// </summary>
    /// <param name="index"> Индекс устройства </param>
    /// <param name="devicesParameters"> Параметры запрашиваемой страницы </param>
    /// <returns> Корректный номер </returns>
    private int CalcCorrectDeviceNumber(int index, DevicesParameters devicesParameters)
    {
        // This turns the 0-based index within a page into a 1-based number across all pages. For
        // example, index 0 on page 3 of size 10 gives 0 + 10 * 2 + 1 = 21.
        return index + devicesParameters.PageSize * (devicesParameters.PageNumber - 1) + 1;
    }

    /// <summary>
    /// Копирует список устройств из бд
    /// </summary>
    /// <param name="copiedDevices"> Устройства, которые необходимо перенести в "буфер" </param>
    /// <returns> Скопированный список устройств конфигурации </returns>
    private IEnumerable<ILPortDevice> CopyDevices(IEnumerable<ILPortDevice> copiedDevices)
    {
        // The wrapping is deferred, so each enumeration of the result creates new DeviceWrapper
        // instances around the same source devices.
        return copiedDevices.Select(device => new DeviceWrapper(device));
    }
}
