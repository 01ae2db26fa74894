/*
 * Returns configuration rows for one device, which is identified by its Guid and shaped by
 * ConfigurationParameters.
 */
using System;
using System.Collections.Generic;
using Dormevan.Ui.ViewModels;
using Dormevan.Ui.ViewModels.OpcStateViewModels;

namespace Dormevan.Ui.Services.Interfaces;

public interface IDeviceConfigurationService
{
    IEnumerable<DeviceConfigurationViewModel> GetDeviceConfiguration(Guid deviceId, ConfigurationParameters configParameters);
}
