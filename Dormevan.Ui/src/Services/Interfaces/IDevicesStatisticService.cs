/*
 * Supplies one aggregate statistics view model covering the devices.
 */
using Dormevan.Ui.ViewModels.OpcStateViewModels;

namespace Dormevan.Ui.Services.Interfaces;

public interface IDevicesStatisticService
{
    DevicesStatisticViewModel GetDevicesStatistic();
}
