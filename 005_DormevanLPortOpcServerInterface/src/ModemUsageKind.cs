using System;

namespace Dormevan.LPort.OpcServer.Interface
{
	/// <summary>
	/// Value 3 is the combination of bits 1 and 2.
	/// </summary>
	[Flags]
	public enum ModemUsageKind
	{
		None = 0,
		Polling = 1,
		Listening = 2,
		PollingOrListening = 3
	}
}
