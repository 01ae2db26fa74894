/*
 * Configuration contract for the server: it reads and replaces the device and modem lists, fetches
 * one device's XML configuration by Guid, and reports license state. It also exchanges settings,
 * and SetSettings receives both the previous and the new settings.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Dormevan.LPort.OpcServer.Interface
{
	public interface ILPortOpcServerConfigurator
	{
		IEnumerable<ILPortDevice> GetDeviceList();

		void UpdateDeviceList(IEnumerable<ILPortDevice> deviceListTable);

		string OpcName();

		LPortServerSettings GetSettings();

		void SetSettings(LPortServerSettings oldSettings, LPortServerSettings newSettings);

		XElement GetDeviceConfig(Guid deviceId);

		IEnumerable<IModemInfo> GetModemInfos();

		void UpdateModemInfos(IEnumerable<IModemInfo> modems);

		LPortLicenseInfo[] GetLicenseInfos();

		bool IsLicenseValid { get; }
	}
}
