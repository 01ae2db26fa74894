namespace Dormevan.LPort.OpcServer.Interface
{
	/// <summary>
	/// Member names are display text and are saved by name in XML.
	/// </summary>
	public enum TimeSource
	{
		/// <summary>
		/// Отключен is 0, so it and ServerTime are the default.
		/// </summary>
		Отключен,
		Локальный,
		NTP_Сервер,
		// The server's (004) spelling: server time, device clock adjustment off.
		ServerTime = Отключен
	}
}
