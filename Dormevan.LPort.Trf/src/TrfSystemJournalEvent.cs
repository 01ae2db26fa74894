namespace Dormevan.LPort.Trf
{
	/// <summary>
	/// These codes are stored in the journal; don't renumber. 6..13 are unassigned and OemEvent
	/// sits at 14.
	/// </summary>
	public enum TrfSystemJournalEvent
	{
		PowerUp = 0, // первое включение после заливки СФП с прибора, или power-up после атачмента

		PropertyChange = 1, // смена свойство устройства, через Connection Point TpVentilationOutput (фильтрация по ID параметров). Ссылка на значение, или код события.
		ArchiveError = 2, // ошибки записи в файл (значение - код ошибки, в старой модели "да-нет")

		SystemTimeChange = 3, // сдвиг времени в приборе (CHANGE_TIME, включая TJ), из какого момента - в какой, дополнительные флаги: из GPS, из регуляторной задачи
		DeviceConfigChange = 4, 	// новая конфигурация прибора. идет впереди смены свойства! для упрощения - в Data блок с SHA-1 (от конфигурации конкретно)
		FileSystemError = 5,  // ошибки записи в файл (значение - код ошибки, в старой модели "да-нет")

		OemEvent = 14, // пользовательские события - передают уникальный код события из обасти OEM
				      // интересно, что стандарт IEC 60870-5-103 ограничивается 14-ю номерами событий, приводя указанное число в поле FUN

		EventOnOff = PowerUp,
		/// <summary>
		/// Event and EventOnOff are aliases with the same codes as OemEvent (14) and PowerUp (0).
		/// Once a code is in the journal, the alias and the named member cannot be told apart.
		/// </summary>
		Event = OemEvent,
	}
}
