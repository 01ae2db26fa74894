using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dormevan.LPort.Trf
{
	/// <summary>
	/// Элементы прибора (данные ответа GETCFG_ITEMS); раскладка байтов - в заголовке LPortTrfParser.
	/// </summary>
	public class TItemsExc
	{
		/// <summary>Какие поля есть в статистической записи элемента (порядок чтения - StatisticRecord.Read).</summary>
		public struct TAggregateFlags
		{
			/// <summary>
			/// Bit values come from the aggregate byte in Read, from 1 (IsTotal) up to 128
			/// (IsMinTime).
			/// </summary>
			public bool IsTotal, IsFloat, IsMean, IsStdDev, IsMax, IsMaxTime, IsMin, IsMinTime;
		}

		/// <summary>Событие (состояние) элемента: какие счетчики есть в статистике и уровень важности.</summary>
		public class EventInfo
		{
			public bool IsTotalTime, IsCounter, IsLocalTime;
			public EventLevel Level;
		}

		public class Item
		{
			public int Id;
			/// <summary>Равен Id у корневых элементов.</summary>
			public int ParentId;
			public int TemplateId;
			public string Name;
			public TDeviceExc.Template Template;
			/// <summary>Значения свойств в порядке Template.Properties.</summary>
			public object[] PropertyValues { get; set; } = Array.Empty<object>();
			public bool IsWriteable;
			/// <summary>Прибор ведет журнал элемента.</summary>
			public bool IsJournal;
			/// <summary>Тип текущего значения на линии (VARENUM); 0 - текущего значения нет.</summary>
			public int VarType;
			public TimeSpan SamplingPeriod;
			public TAggregateFlags AggregateFlags;
			public EventInfo[] EventInfos = Array.Empty<EventInfo>();

			public Dormevan.LPort.Trf.VarType DisplayVarType =>
				(Dormevan.LPort.Trf.VarType)TrfReader.ElementVarType(VarType) | (TrfReader.IsArray(VarType) ? Dormevan.LPort.Trf.VarType.Array : 0);

			/// <summary>
			/// An event list alone counts as an aggregate, so a point count is read for such items
			/// too.
			/// </summary>
			public bool IsAnyAggregate => AggregateFlags.IsTotal || AggregateFlags.IsMean || AggregateFlags.IsMax || AggregateFlags.IsMin || EventInfos.Length > 0;

			public bool IsDaValuePresent() => VarType != 0;

			/// <summary>
			/// Template must be set, and items from LightRead have none. Returns null when the
			/// property is missing; GetPropertyValueById throws instead.
			/// </summary>
			public object FindPropertyValue(int propertyId)
			{
				int index = Template.FindPropertyIndexById(propertyId);
				return index >= 0 && index < PropertyValues.Length ? PropertyValues[index] : null;
			}

			public object GetPropertyValueById(int propertyId)
			{
				int index = Template.FindPropertyIndexById(propertyId);
				if (index < 0 || index >= PropertyValues.Length)
					throw new Exception($"У элемента {Id} '{Name}' нет свойства {propertyId}");
				return PropertyValues[index];
			}

			/// <summary>
			/// Total and Average both depend only on IsMean. The time aggregates also need their
			/// base value flag.
			/// </summary>
			public bool IsStatAggregateCalculate(Aggregate aggregate)
			{
				var f = AggregateFlags;
				switch (aggregate)
				{
					case Aggregate.Total:
					case Aggregate.Average:
						return f.IsMean;
					case Aggregate.Stdev:
						return f.IsMean && f.IsStdDev;
					case Aggregate.Maximum:
						return f.IsMax;
					case Aggregate.MaximumActualTime:
						return f.IsMax && f.IsMaxTime;
					case Aggregate.Minimum:
						return f.IsMin;
					case Aggregate.MinimumActualTime:
						return f.IsMin && f.IsMinTime;
					case Aggregate.Count:
					case Aggregate.DurationGood:
						// Count and DurationGood come from the point count, which is present
						// whenever any aggregate is.
						return IsAnyAggregate;
					case Aggregate.Total_Hist:
						return f.IsTotal;
				}
				// события: 5300+i - время в состоянии i вещественного элемента, 5500/5520/5540+i - время, число входов и время за интервал для прочих
				int n = (int)aggregate;
				bool isReal = Template.EuType == EuType.Real;
				if (n >= (int)Aggregate.CustomFunctionForEuTypeReal_TimeInStateGood && n <= (int)Aggregate.CustomFunctionForEuTypeReal_TimeInStateGoodHigh)
					return isReal && HasEvent(n - (int)Aggregate.CustomFunctionForEuTypeReal_TimeInStateGood, e => e.IsTotalTime);
				if (n >= (int)Aggregate.CumulativeTimeInStateBase && n < 5560 && !isReal)
					return HasEvent((n - (int)Aggregate.CumulativeTimeInStateBase) % 20, n < (int)Aggregate.CumulativeCountInStateBase ? e => e.IsTotalTime : n < (int)Aggregate.TimeInStateBase ? e => e.IsCounter : e => e.IsLocalTime);
				return false;
			}

			/// <summary>
			/// An index past EventInfos gives false instead of throwing. For example, 5523 on a
			/// non-real item checks IsCounter of event 3.
			/// </summary>
			bool HasEvent(int index, Func<EventInfo, bool> part) => index < EventInfos.Length && part(EventInfos[index]);

			public bool IsJournalAggregateCalculate(Aggregate aggregate)
			{
				// Items without a journal report no journal aggregates.
				if (!IsJournal)
					return false;
				// элемент 1 - системный (фискальный) журнал
				if (Id == 1)
					return aggregate is Aggregate.JournalFiscal or Aggregate.JournalFiscalCode or Aggregate.JournalFiscalCodeValue;
				if (Template.EuType == EuType.Real)
					return aggregate is Aggregate.JournalTransitionStates or Aggregate.JournalTransitionStatesValue;
				// Other journal items support only NoAggregate.
				return aggregate == Aggregate.NoAggregate;
			}

			public static object ReadPropertyValue(BinaryReader reader, TDeviceExc.Property property) =>
				TrfReader.Read(reader, TrfReader.ElementVarType(property.RawVarType), TrfReader.IsArray(property.RawVarType));
		}

		public readonly Item[] Items;
		readonly Dictionary<int, Item> itemsById;

		public TItemsExc(Item[] items)
		{
			Items = items;
			// Duplicate ids keep the first item for Find, but Items still lists all of them.
			itemsById = items.GroupBy(item => item.Id).ToDictionary(g => g.Key, g => g.First());
		}

		/// <summary>
		/// Returns null for an unknown id. StatisticItem.Read turns that into an exception.
		/// </summary>
		public Item Find(int id) => itemsById.TryGetValue(id, out var item) ? item : null;

		/// <summary>
		/// Читает элементы без шаблонов и значений свойств; null, если данных для HDA в конфигурации нет.
		/// </summary>
		public static TItemsExc LightRead(BinaryReader reader) => Read(reader, (TDeviceExc)null);

		public static TItemsExc Read(BinaryReader reader, ReadItemState state) => Read(reader, state.Templates);

		static TItemsExc Read(BinaryReader reader, TDeviceExc templates)
		{
			// This byte is always consumed. With no templates and a zero flag, nothing further is
			// read and the result is null.
			bool isAdviseData = reader.ReadByte() != 0;
			if (templates == null && !isAdviseData)
				return null;
			var items = new Item[reader.ReadUInt16()];
			for (int i = 0; i < items.Length; i++)
			{
				// Fixed order: id, parent id, template id, value type, all UInt16, then the flags
				// byte and the name.
				var item = new Item { Id = reader.ReadUInt16(), ParentId = reader.ReadUInt16(), TemplateId = reader.ReadUInt16(), VarType = reader.ReadUInt16() };
				int flags = reader.ReadByte();
				item.IsWriteable = (flags & 1) != 0;
				item.IsJournal = (flags & 2) != 0;
				item.Name = TrfReader.ReadStringTrimmedAndInterned(reader);
				if (isAdviseData)
				{
					// A period over 65535 seconds makes StatisticRecord.Read expect the extra
					// flags byte.
					item.SamplingPeriod = TimeSpan.FromSeconds(reader.ReadUInt32());
					int a = reader.ReadByte();
					item.AggregateFlags = new TAggregateFlags
					{
						IsTotal = (a & 1) != 0, IsFloat = (a & 2) != 0, IsMean = (a & 4) != 0, IsStdDev = (a & 8) != 0,
						IsMax = (a & 16) != 0, IsMaxTime = (a & 32) != 0, IsMin = (a & 64) != 0, IsMinTime = (a & 128) != 0,
					};
					// The count is one byte, so an item has at most 255 events.
					item.EventInfos = new EventInfo[reader.ReadByte()];
					for (int j = 0; j < item.EventInfos.Length; j++)
					{
						int e = reader.ReadByte();
						item.EventInfos[j] = new EventInfo { IsTotalTime = (e & 1) != 0, IsCounter = (e & 2) != 0, IsLocalTime = (e & 4) != 0, Level = (EventLevel)reader.ReadByte() };
					}
				}
				// The property block is always consumed to keep the stream aligned, even when it
				// is discarded because there are no templates.
				var propertyBytes = reader.ReadBytes(reader.ReadUInt16());
				if (templates != null)
				{
					item.Template = templates.Find(item.TemplateId)
						?? throw new Exception($"Элемент {item.Id} '{item.Name}' ссылается на неизвестный шаблон {item.TemplateId}");
					// Properties are read from their own slice, so a mismatched block cannot shift
					// the item stream. Reading past the slice throws.
					using var propertyReader = new BinaryReader(new MemoryStream(propertyBytes));
					// ToArray runs the lazy Select before propertyReader is disposed at the end of
					// the scope.
					item.PropertyValues = item.Template.Properties.Select(p => Item.ReadPropertyValue(propertyReader, p)).ToArray();
				}
				items[i] = item;
			}
			return new TItemsExc(items);
		}
	}
}
