using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Services.Interfaces;
using Dormevan.Ui.ViewModels.OpcStateViewModels;

namespace Dormevan.Ui.Services;

/// <summary>
/// Статистика по всем устройствам сервера для подвала страницы устройств.
/// </summary>
public class DevicesStatisticService : IDevicesStatisticService
{
    private readonly ILPortOpcServerConfigurator _opcServerConfigurator;

    public DevicesStatisticService(ILPortOpcServerConfigurator opcServerConfigurator)
    {
        _opcServerConfigurator = opcServerConfigurator;
    }

    public DevicesStatisticViewModel GetDevicesStatistic()
    {
        // ToList enumerates the device list once for all the counts below.
        var devices = _opcServerConfigurator.GetDeviceList().ToList();
        var now = DateTime.Now;
        // At 14:37, currentHour is 14:00 and previousHour is 13:00. At 00:20, previousHour is
        // 23:00 of the day before, so that count can include calls outside today's total.
        var currentHour = now.Date.AddHours(now.Hour);
        var previousHour = currentHour.AddHours(-1);
        // Times are converted to local time so they compare with the DateTime.Now bounds.
        var successCalls = devices.Where(d => d.LastSuccessCall.HasValue).Select(d => d.LastSuccessCall.Value.ToLocalTime()).ToList();
        return new DevicesStatisticViewModel(
            devices.Count,
            devices.Count(d => d.IsEnabled),
            devices.Count(d => d.IsConfigRead),
            devices.Count(d => d.AdviseDepth.HasValue),
            successCalls.Count(t => t >= now.Date),
            successCalls.Count(t => t >= previousHour && t < currentHour),
            successCalls.Count(t => t >= currentHour),
            devices.Count(d => d.QueuePosition.HasValue));
    }
}
