/*
 * Event payload carrying an edited device table row plus a flag telling whether the edit targeted
 * an already existing device; the constructor sets both.
 */
using Dormevan.Ui.ViewModels.OpcStateViewModels;

namespace Dormevan.Ui.Data.EventsArgs;

public class EditDeviceEventCallbackArgs
{
    public bool IsEditedExistDevice { get; set; }

    public TableDeviceViewModel TableDeviceViewModel { get; set; }

    public EditDeviceEventCallbackArgs(bool isEditedExistDevice, TableDeviceViewModel tableDeviceViewModel)
    {
        IsEditedExistDevice = isEditedExistDevice;
        TableDeviceViewModel = tableDeviceViewModel;
    }
}
