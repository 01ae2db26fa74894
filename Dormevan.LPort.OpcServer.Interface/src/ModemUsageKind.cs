using System;

namespace Dormevan.LPort.OpcServer.Interface
{
	/// <summary>
	/// Value 3 is the combination of bits 1 and 2.
	/// </summary>
	[Flags]
	public enum ModemUsageKind
	{
		/// <summary>
		/// HasFlag(None) is always true, so test for None with equality.
		/// </summary>
		None = 0,
		Polling = 1,
		Listening = 2,
		/// <summary>
		/// HasFlag(Polling) and HasFlag(Listening) are both true for this value and its aliases.
		/// </summary>
		PollingOrListening = 3,
		// Names other parts and older Modems.config files use for the same values.
		Data = Polling,
		Regular = Polling,
		Poll = Polling,
		Инициатор = Polling,
		Sos = Listening,
		Call = Listening,
		Answer = Listening,
		Приёмник = Listening,
		Universal = PollingOrListening,
		Универсальный = PollingOrListening,
		НеОпределен = None,
		Masterless = None
	}
}
