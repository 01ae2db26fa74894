namespace Dormevan.LPort.Trf
{
	/// <summary>
	/// These are wire codes. Each _EX variant is its base plus 32: 1→33, 2→34, 8→40.
	/// </summary>
	public enum CommandId
	{
		GETCFG_DEVICE = 1,
        GETCFG_DEVICE_EX = 33,   // возможен только при 3-м уровне доступа
        GETCFG_ITEMS = 2,
        GETCFG_ITEMS_EX = 34,    // возможен только при 3-м уровне доступа
        GETCFG_DATAORDER = 3,
        
        READ_DATA = 8,	// параметры всех каналов контроллера (ТП. PPOINT)
        READ_DATA_EX = 40,	// параметры одного канала контроллера (ТП. PPOINT)
        READ_STATISTIC = 42,	// параметры в формате АРХИВА
        /// <summary>
        /// READ_JOURNAL is 41 and READ_STATISTIC is 42, whatever the declaration order; only the
        /// numbers are sent.
        /// </summary>
        READ_JOURNAL = 41,	// параметры в формате НСИ-ЖУРНАЛА
        
        SET_DEVICEID = 9,
        
        /// <summary>
        /// Writes to items affect RAM only, while WRITE_PARAMS changes stored parameters.
        /// </summary>
        WRITE_ITEMS = 12,	// запись значений в элементы данных, значение элемента редактируется в оперативной памяти 
							// (!! не в базе где-то там, не в конфигурационных фалах - при перезапуске устройства эти изменения сбрасываются !!) 
							// запись возможна только при соответствующем LevelPass в заголовке пакета.
        
		WRITE_PARAMS = 7,	// запись значений параметров элементов данных
							// запись ПАРАМЕТРОВ элементов данных. изменяется в базе данных (?), для долговременного хранения. ПАРАМЕТРЫ - не все, только некоторые-самые важные, которые можно менять во время работы прибора.
							// запись возможна только при соответствующем LevelPass в заголовке пакета.

		// SOS-пакеты прибора (с флагом SOS в заголовке) несут данные тех же команд
		DaSosResponseV1 = READ_DATA,
		/// <summary>
		/// DaSosResponseV1, DaSosResponseV2 and HdaAdvJournalV2 share their values with the read
		/// commands, so Enum.ToString may print either name for 8, 40 or 41.
		/// </summary>
		DaSosResponseV2 = READ_DATA_EX,
		HdaAdvJournalV2 = READ_JOURNAL,
	}
}
