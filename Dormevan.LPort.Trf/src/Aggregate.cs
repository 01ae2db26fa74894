namespace Dormevan.LPort.Trf
{
	/// <summary>
	/// Агрегаты HDA. Числа входят в id HDA-элементов ("12.3"): не перенумеровывать.
	/// 0..19 - нумерация OPC HDA; 5300..5702 - агрегаты прибора (см. OemAggregate, StatisticRecord, JournalRecord).
	/// </summary>
	public enum Aggregate
	{
		NoAggregate = 0,
		/// <summary>
		/// None and Raw share the value 0 with NoAggregate, so a switch can hold only one case
		/// label for all three.
		/// </summary>
		None = NoAggregate,
		Raw = NoAggregate,
		Total = 2,
		Average = 3,
		TimeAverage = 4,
		Count = 5,
		Stdev = 6,
		MinimumActualTime = 7,
		Minimum = 8,
		MaximumActualTime = 9,
		Maximum = 10,
		Last = 12,
		DurationGood = 19,

		// время в состояниях вещественного параметра нарастающим итогом (EventData[0..6].TotalTime)
		CustomFunctionForEuTypeReal_TimeInStateGood = 5300,
		CustomFunctionForEuTypeReal_TimeInStateAlmBad = 5301,
		CustomFunctionForEuTypeReal_TimeInStateLimBadLow = 5302,
		CustomFunctionForEuTypeReal_TimeInStateNormal = 5303,
		CustomFunctionForEuTypeReal_TimeInStateLimBadHigh = 5304,
		CustomFunctionForEuTypeReal_TimeInStateAlmHigh = 5305,
		CustomFunctionForEuTypeReal_TimeInStateGoodHigh = 5306,

		// нарастающий итог (поле Total статистической записи)
		Total_Hist = 5400,
		CumulativeTotal = Total_Hist,
		/// <summary>
		/// Total_Hist, CumulativeTotal and CumulativeTotalHourly all have the value 5400.
		/// </summary>
		CumulativeTotalHourly = CumulativeTotal,

		// базы диапазонов по 20 состояний: +номер состояния
		CumulativeTimeInStateBase = 5500,
		/// <summary>
		/// Each base leaves room for states 0..19. For state 3 this gives 5503 for cumulative time,
		/// 5523 for cumulative count and 5543 for time in state.
		/// </summary>
		CumulativeCountInStateBase = 5520,
		TimeInStateBase = 5540,

		JournalTransitionStates = 5600,
		JournalTransitionStatesValue = 5601,
		Analog_Journal = JournalTransitionStatesValue,
		JournalFiscal = 5700,
		TrfSystemJournal = JournalFiscal,
		JournalFiscalCodeValue = 5701,
		JournalFiscalCode = 5702,

		// агрегаты других приборов: важен только порядок (проверки диапазонов в GetHdaItemValueType)
		ParamValue = 6000,
		/// <summary>
		/// Members from here on number themselves implicitly: ParamValueTime is 6001 and
		/// PulsarSystemJournal is 6012, so inserting a member shifts every value after it.
		/// </summary>
		ParamValueTime,
		ParamValueCounterTime,
		TickSnapshot2,
		TickArchive,
		StoredInterval,
		StoredIntervalTime,
		StoredIntervalVolumeTime,
		StoredIntervalVar,
		StoredIntervalVarTime,
		StoredIntervalVarStoredTime,
		StoredIntervalVarVolumeTime,
		PulsarSystemJournal,
	}
}

namespace Dormevan.LPort.Trf
{
	/// <summary>
	/// Агрегаты журналов событий в нумерации стандартных шлюзов: журнал переходов состояний (SOS-журнал).
	/// </summary>
	public enum StandardAggregate
	{
		Gw2Event = Aggregate.JournalTransitionStates,
	}
}
