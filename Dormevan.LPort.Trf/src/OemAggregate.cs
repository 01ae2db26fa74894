namespace Dormevan.LPort.Trf
{
	/// <summary>
	/// Агрегаты для TrfArchiveAggregation, определенные разработчиком
	/// </summary>
	public static class OemAggregate
	{
		// Итого времени в состояниях (в часах, реал)
		public const Aggregate Time_LoDost = (Aggregate)5300;
		public const Aggregate Time_LoAvar = (Aggregate)5301;
		public const Aggregate Time_LoTech = (Aggregate)5302;
		public const Aggregate Time_Norma = (Aggregate)5303;
		public const Aggregate Time_HiTech = (Aggregate)5304;
		public const Aggregate Time_HiAvar = (Aggregate)5305;
		public const Aggregate Time_HiDost = (Aggregate)5306;

		// Итого счетчиков переходов в состояниях (в штуках, нал)
		public const Aggregate EntryCounter_LoDost = (Aggregate)5320;
		/// <summary>
		/// Same state offsets as the Time block plus 20, e.g. EntryCounter_Norma 5323 = Time_Norma
		/// 5303 + 20.
		/// </summary>
		public const Aggregate EntryCounter_LoAvar = (Aggregate)5321;
		public const Aggregate EntryCounter_LoTech = (Aggregate)5322;
		public const Aggregate EntryCounter_Norma = (Aggregate)5323;
		public const Aggregate EntryCounter_HiTech = (Aggregate)5324;
		public const Aggregate EntryCounter_HiAvar = (Aggregate)5325;
		public const Aggregate EntryCounter_HiDost = (Aggregate)5326;

		// Дифференциал счетчика времени в состояниях (нал)
		public const Aggregate Differential_Time_LoDost = (Aggregate)5340;
		/// <summary>
		/// Time block plus 40, e.g. Norma 5343 = 5303 + 40. Keep the 20-code spacing when adding
		/// states.
		/// </summary>
		public const Aggregate Differential_Time_LoAvar = (Aggregate)5341;
		public const Aggregate Differential_Time_LoTech = (Aggregate)5342;
		public const Aggregate Differential_Time_Norma = (Aggregate)5343;
		public const Aggregate Differential_Time_HiTech = (Aggregate)5344;
		public const Aggregate Differential_Time_HiAvar = (Aggregate)5345;
		public const Aggregate Differential_Time_HiDost = (Aggregate)5346;

		// для расчета отношения время в Норма/(все прочие)
		public const Aggregate GlobalTotal = (Aggregate)5400;

		// в каком режиме работал последние 24 часа (реальное время), %
		public const Aggregate GlobalTime = (Aggregate)5401;

		// время в состоянии StateCode (часы, только реальное время, т.к. это относительно чистое состояние)
		public const Aggregate Time_InState_00 = (Aggregate)5500;
		/// <summary>
		/// Codes 5500..5519 form one block of 20. Only its ends are named; the values between have
		/// no names.
		/// </summary>
		public const Aggregate Time_InState_20 = (Aggregate)5519;

		// счетчик переходов в состоянии в состояние StateCode (штуки)
		public const Aggregate EntryCounter_InState_00 = (Aggregate)5520;
		/// <summary>
		/// Block 5520..5539, 20 above the time block.
		/// </summary>
		public const Aggregate EntryCounter_InState_20 = (Aggregate)5539;

		// Дифференциал счетчика времени в состоянии StateCode (часы)
		public const Aggregate Differential_Time_InState_00 = (Aggregate)5540;
		/// <summary>
		/// Block 5540..5559, 40 above the time block.
		/// </summary>
		public const Aggregate Differential_Time_InState_20 = (Aggregate)5559;


		// Журнал, формируемый из всех дискретных переключений
		public const Aggregate Journal_StateSwitches = (Aggregate)5600;

		// Журнал, формируемый из всех дискретных переключений (чтобы можно было выводить в графики и Trends)
		public const Aggregate Journal_StateSwitchesTransformedToAnalogLimits = (Aggregate)5601;


		// Журнал, формируемый из сист.событий
		public const Aggregate TrfSystemJournal = (Aggregate)5700;

		// Журнал, формируемый из сист.событий, и имеющий описания события в поле Quality
		public const Aggregate TrfSystemJournal_WithData = (Aggregate)5701;

		// Журнал, формируемый из сист.событий, и имеющий коды событий в поле Quality
		public const Aggregate TrfSystemJournal_WithCodes = (Aggregate)5702;

	}
}
