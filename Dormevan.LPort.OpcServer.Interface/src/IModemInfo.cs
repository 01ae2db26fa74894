/*
 * Contract for one modem: its owning server, port, init string, usage kind and phone number are
 * settable, while its Guid, SIM id and current state are read-only.
 */
using System;

namespace Dormevan.LPort.OpcServer.Interface
{
	public interface IModemInfo
	{
		Guid Id { get; }

		ServerInfo ServerInfo { get; set; }

		string PortName { get; set; }

		string SimId { get; }

		string InitString { get; set; }

		ModemUsageKind UsageKind { get; set; }

		string SelfPhoneNumber { get; set; }

		string CurrentState { get; }
	}
}
