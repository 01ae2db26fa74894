using Dormevan.Ui.ViewModels.OpcStateViewModels;

namespace Dormevan.Ui.ViewModels;

/// <summary>
/// Отложенные изменения устройств, передаваемые на сохранение.
/// </summary>
public class StateDevices
{
    public List<TableDeviceViewModel> AddedTablePortDevices { get; }
    public List<TableDeviceViewModel> DeletedTablePortDevices { get; }
    public List<TableDeviceViewModel> TableDevicesToEnabled { get; }
    public List<TableDeviceViewModel> TableReReadDevices { get; }
    public List<TableDeviceViewModel> TableStopDevices { get; }

    /// <summary>
    /// The lists are stored as passed, so changes the caller makes afterwards show through these
    /// properties. Rows in them compare by device Id.
    /// </summary>
    public StateDevices(List<TableDeviceViewModel> added, List<TableDeviceViewModel> deleted,
        List<TableDeviceViewModel> toEnabled, List<TableDeviceViewModel> reRead, List<TableDeviceViewModel> stop)
    {
        AddedTablePortDevices = added;
        DeletedTablePortDevices = deleted;
        TableDevicesToEnabled = toEnabled;
        TableReReadDevices = reRead;
        TableStopDevices = stop;
    }
}
