namespace Dormevan.LPort.OpcServer.Interface
{
	/// <summary>
	/// Member names are display text and are saved by name in XML.
	/// </summary>
	public enum TimeSource
	{
		Отключен,
		Локальный,
		NTP_Сервер,
		// Написание сервера (004): время сервера, подстройка часов приборов отключена.
		ServerTime = Отключен
	}
}
