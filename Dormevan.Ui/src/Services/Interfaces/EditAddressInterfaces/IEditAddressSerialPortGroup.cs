/*
 * Reads serial port data and speed from a URI, and builds a serial link from speed parameters.
 */
using System;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Services.Interfaces.EditAddressInterfaces;

public interface IEditAddressSerialPortGroup
{
	SerialPortViewModel GetSerialPortDataByUrl(Uri url);

    int GetSerialPortSpeedByUrl(Uri url);
    string BuildSerialLink(SpeedAddressParams speedParams);
}
