/*
 * Builds ILPortDevice items for saving from a StateDevices value.
 */
using System.Collections.Generic;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Services.Interfaces;

public interface ISaveDevicesTransferService
{
    IEnumerable<ILPortDevice> GetSavedDevicesForm(StateDevices stateDevices);
}
