using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using TorteBex.Library;

namespace Dormevan.LPort.Protocol
{
	public interface IItem
	{
		string Name { get; }
		string Id { get; }
		string MeasuringUnit { get; }
		string Description { get; }
		ItemKind Kind { get; }
		string ValueType { get; }
		bool IsWritable { get; }
		ItemOperation Operations { get; }
		int? OpcPropertyId { get; }
		ItemEnumState[] EnumStates { get; }
	}

	public interface IRuntimeConfig
	{
		bool IsItemValid(IItem item);
		IItem[] GetItemChildren(IItem item);
		IItem FindChildByName(IItem item, string childName);
		string FindPropertyValue(IItem property);
		bool TryUpdatePropertyValues(IRuntimeConfig newConfig);
	}

	public static class RuntimeConfigHlp
	{
		public static bool IsOperationSupported(this IItem item, ItemOperation op)
		{
			// Kind adds implied operations on top of the explicit Operations flags: da items
			// always allow da, hda and hda_raw allow hda, and writability grants write_da or
			// write_hda by kind. Example: a writable hda_raw item with Operations none supports
			// hda | write_hda.
			var advancedOps = item.Operations
				| (item.Kind == ItemKind.da ? ItemOperation.da : 0)
				| ((item.Kind == ItemKind.hda || item.Kind == ItemKind.hda_raw) ? ItemOperation.hda : 0)
				| ((item.IsWritable && (item.Kind == ItemKind.da || item.Kind == ItemKind.property)) ? ItemOperation.write_da : 0)
				| ((item.IsWritable && (item.Kind == ItemKind.hda || item.Kind == ItemKind.hda_raw)) ? ItemOperation.write_hda : 0);
			// Every requested flag must be present; passing a combined op such as da | write_da is
			// true only when both are supported, and none is always true.
			return (advancedOps & op) == op;
		}

		/// <summary>
		/// Selects by Kind alone, with no check of IsValid or operations.
		/// </summary>
		public static IEnumerable<IItem> Properties(this IEnumerable<IItem> items) { return items.Where(child => child.Kind == ItemKind.property); }
	}

	#region Запросы к прибору

	[Serializable]
	public class Request
	{
		/// <summary>
		/// Each part is optional; XmlSerializer leaves out null fields, so a request carries only
		/// the parts that are set.
		/// </summary>
		[XmlElement("Config")]
		public ConfigRequest ConfigRequest;

		[XmlElement("Da")]
		public DaRequest DaRequest;

		[XmlElement("Hda")]
		public HdaItemRequest[] HdaItemRequests;

		[XmlElement("Write")]
		public WriteRequest WriteRequest;

		[XmlElement("AdjustTime")]
		public AdjustTimeRequest AdjustTimeRequest;

		[XmlElement("GetTime")]
		public GetTimeRequest GetTimeRequest;
	}

	[Serializable]
	public class ConfigRequest
	{
	}

	[Serializable]
	public class DaRequest
	{
		[XmlElement("Item")]
		public Item[] Items;
	}

	[Serializable]
	public class HdaItemRequest
	{
		[XmlAttribute("rId")]
		public string RequestId;

		[XmlAttribute("itemId")]
		public string ItemId;

		[XmlAttribute("startTime")]
		public DateTime StartTime;

		[XmlAttribute("endTime")]
		public DateTime EndTime;

		public HdaItemRequest() { }

		public HdaItemRequest(string itemId, DateTime startTime, DateTime endTime)
		{
			this.ItemId = itemId;
			this.StartTime = startTime;
			this.EndTime = endTime;
		}

		/// <summary>
		/// Returns a copy rather than setting RequestId in place, so a template request can be
		/// stamped with different ids.
		/// </summary>
		public HdaItemRequest AddRequestId(string requestId) { return new HdaItemRequest { RequestId = requestId, ItemId = this.ItemId, StartTime = this.StartTime, EndTime = this.EndTime }; }
	}

	[Serializable]
	public class WriteRequest
	{
		[XmlElement("Item")]
		public Item[] Items;
	}

	[Serializable]
	public class AdjustTimeRequest
	{
		[XmlIgnore]
		public TimeSpan Delta;

		/// <summary>
		/// Serialized as a child element, not an attribute like delta.
		/// </summary>
		public DateTime TransmitTimestamp;

		[XmlAttribute("delta")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string Delta_ForXml
		{
			// TimeSpan.ToString gives the constant "c" format, for example "-00:05:00", which
			// TimeSpan.Parse reads back; a malformed attribute throws during deserialization.
			get { return this.Delta.ToString(); }
			set { this.Delta = TimeSpan.Parse(value); }
		}
	}

	[Serializable]
	public class GetTimeRequest
	{
	}

	#endregion

	#region Ответы от прибора

	[Serializable]
	public class Response
	{
		[XmlIgnore]
		public DateTime? TimeStamp;

		[XmlElement("Config")]
		public Config ConfigResponse;

		[XmlElement("Da")]
		public DaResponse DaResponse;

		[XmlElement("Hda")]
		public HdaResponse HdaResponse;

		[XmlElement("Write")]
		public WriteResponse WriteResponse;

		[XmlElement("AdjustTime")]
		public AdjustTimeResponse AdjustTimeResponse;

		[XmlAttribute("time")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string TimeStamp_ForXml
		{
			// Round-trip format "s" drops fractional seconds and any UTC or offset marker.
			get { return TimeStamp == null ? null : TimeStamp.Value.ToString("s"); }
			set
			{
				DateTime time;
				// An unparsable or missing time attribute becomes null instead of failing the
				// whole response.
				TimeStamp = DateTime.TryParse(value, out time) ? time : (DateTime?)null;
			}
		}
	}

	#endregion

	#region Детали

	[Serializable]
	public class Config
	{
		private Item[] _Children;

		/// <summary>
		/// The getter never returns null. Setting null makes the next read return a new empty
		/// array.
		/// </summary>
		[XmlElement("Item")]
		public virtual Item[] Items { get { return _Children ?? (_Children = Array<Item>.Empty); } set { _Children = value; } }
	}

	[Serializable]
	public class Item : IItem
	{
		private string _Name;

		[XmlAttribute("name")]
		public string Name { get { return _Name; } set { _Name = value.Intern(); } }

		private string _Id;

		[XmlAttribute("id")]
		public string Id { get { return _Id; } set { _Id = value.Intern(); } }

		private string _MeasuringUnit;

		[XmlAttribute("measuringUnit")]
		public string MeasuringUnit { get { return _MeasuringUnit; } set { _MeasuringUnit = value.Intern(); } }

		private string _Description;

		[XmlAttribute("description")]
		public string Description { get { return _Description; } set { _Description = value.Intern(); } }

		private ItemKind _Kind;

		[XmlIgnore]
		public ItemKind Kind { get { return _Kind; } set { _Kind = value; } }

		/// <summary>
		/// Writing looks the name up by the numeric value of Kind, so aliases such as Hda write
		/// "hda". Reading turns '-' into '_', so "hda-raw" parses to hda_raw, and any alias name
		/// such as "Da" also parses.
		/// </summary>
		[XmlAttribute("kind")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string Kind_ForXml { get { return KindXmlNames[(int)Kind]; } set { Kind = (ItemKind)Enum.Parse(typeof(ItemKind), value.Replace('-', '_')); } }

		// у значений перечислений несколько имен: в XML пишутся эти
		private static readonly string[] KindXmlNames = { "none", "da", "hda", "hda-raw", "property" };
		/// <summary>
		/// Index i names bit 1 &lt;&lt; i, so this order must match the ItemOperation bit values.
		/// </summary>
		private static readonly string[] OperationXmlNames = { "da", "hda", "write_da", "write_hda" };

		private bool _IsWritable;

		[XmlIgnore]
		public bool IsWritable { get { return _IsWritable; } set { _IsWritable = value; } }

		/// <summary>
		/// false is left out of the XML instead of being written. On read, any text other than
		/// "true", case ignored, or a missing attribute gives false.
		/// </summary>
		[XmlAttribute("writable")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string IsWritable_ForXml { get { return IsWritable ? "true" : null; } set { IsWritable = string.Compare(value, "true", ignoreCase: true) == 0; } }

		private ItemOperation _Operations;

		[XmlIgnore]
		public ItemOperation Operations { get { return _Operations; } set { _Operations = value; } }

		/// <summary>
		/// Example: da | write_da is written as "da, write_da", which Enum.Parse reads back as the
		/// same flags. none is left out and reads back from empty or missing.
		/// </summary>
		[XmlAttribute("ops")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string Operations_ForXml { get { return Operations != ItemOperation.none ? string.Join(", ", OperationXmlNames.Where((name, bit) => ((int)Operations & (1 << bit)) != 0)) : null; } set { Operations = string.IsNullOrEmpty(value) ? ItemOperation.none : (ItemOperation)Enum.Parse(typeof(ItemOperation), value); } }

		private int? _OpcPropertyId;

		[XmlIgnore]
		public int? OpcPropertyId { get { return _OpcPropertyId; } set { _OpcPropertyId = value; } }

		[XmlAttribute("opcId")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string OpcPropertyId_ForXml { get { return OpcPropertyId == null ? null : OpcPropertyId.ToString(); } set { OpcPropertyId = value.ToTypeOrDefault<int?>(); } }

		private string _ValueType;

		[XmlAttribute("valueType")]
		public string ValueType { get { return _ValueType; } set { _ValueType = value.Intern(); } }

		[XmlText]
		public string Value;

		[XmlIgnore]
		public int? ValueQuality;

		[XmlAttribute("quality")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string ValueQuality_ForXml { get { return ValueQuality == null ? null : ValueQuality.ToString(); } set { ValueQuality = value.ToTypeOrDefault<int?>(); } }

		private ItemEnumState[] _EnumStates;

		[XmlElement("Enum")]
		public ItemEnumState[] EnumStates { get { return _EnumStates ?? Array<ItemEnumState>.Empty; } set { _EnumStates = value; } }

		private Item[] _Children;
		private Item[] _SubItems;

		private Item[] _Properties;

		/// <summary>
		/// Only assigning a new array clears the cached SubItems and Properties. Changing elements
		/// of the current array leaves them out of date.
		/// </summary>
		[XmlElement("Item")]
		public virtual Item[] Children { get { return _Children ?? (_Children = Array<Item>.Empty); } set { _Children = value; _SubItems = null; _Properties = null; } }

		/// <summary>
		/// Both of these views split Children by Kind, so together they hold every child exactly
		/// once.
		/// </summary>
		public Item[] SubItems { get { return _SubItems ?? (_SubItems = Children.Where(child => child.Kind != ItemKind.property).ToArray()); } }

		public Item[] Properties { get { return _Properties ?? (_Properties = Children.Where(child => child.Kind == ItemKind.property).ToArray()); } }

		/// <summary>
		/// Runtime data only; never serialized.
		/// </summary>
		[XmlIgnore]
		public object ConfigHandle;

		public override string ToString() { return $"{Name} ({Id})"; }
	}

	[Serializable]
	public class ItemEnumState
	{
		[XmlAttribute("v")]
		public int Id;

		private string _Name;

		[XmlText]
		public string Name { get { return _Name; } set { _Name = value.Intern(); } }
	}

	[Serializable]
	[XmlRoot("Da")]
	public class DaResponse
	{
		[XmlAttribute("time")]
		public DateTime TimeStamp;

		private DaItemValue[] _ItemValues;

		[XmlElement("Item")]
		public DaItemValue[] ItemValues { get { return _ItemValues ?? (_ItemValues = Array<DaItemValue>.Empty); } set { _ItemValues = value; } }
	}

	[Serializable]
	public class DaItemValue
	{
		[XmlAttribute("id")]
		public string Id;

		[XmlText]
		public string Value;

		[XmlIgnore]
		public int? ValueQuality;

		[XmlAttribute("quality")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string ValueQuality_ForXml { get { return ValueQuality == null ? null : ValueQuality.ToString(); } set { ValueQuality = value.ToTypeOrDefault<int?>(); } }
	}

	[Serializable]
	[XmlRoot("Hda")]
	public class HdaResponse
	{
		private HdaRecord[] _Records;

		[XmlElement("Record")]
		public HdaRecord[] Records { get { return _Records ?? (_Records = Array<HdaRecord>.Empty); } set { _Records = value; } }

		private ErrorResult[] _Errors;

		[XmlElement("Error")]
		public ErrorResult[] Errors { get { return _Errors ?? (_Errors = Array<ErrorResult>.Empty); } set { _Errors = value; } }
	}

	[Serializable]
	public class HdaRecord
	{
		public HdaRecord() { }

		public HdaRecord(string itemId, DateTime timestamp, string value)
			: this(itemId, timestamp, value, null)
		{
		}

		public HdaRecord(string itemId, DateTime timestamp, string value, int? quality)
		{
			this.ItemId = itemId;
			this.TimeStamp = timestamp;
			this.Value = value;
			this.Quality = quality;
		}

		[XmlAttribute("rId")]
		public string RequestId;

		[XmlAttribute("itemId")]
		public string ItemId;

		[XmlIgnore]
		public DateTime? TimeStamp;

		[XmlAttribute("time")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string TimeStamp_ForXml
		{
			get { return TimeStamp == null ? null : TimeStamp.Value.ToString("s"); }
			set
			{
				// Unlike Response, a bad time is parsed with the invariant culture and logged, not
				// silently dropped.
				if(string.IsNullOrEmpty(value))
					TimeStamp = null;
				else
				{
					try
					{
						TimeStamp = DateTime.Parse(value, CultureInfo.InvariantCulture);
					}
					catch(Exception err)
					{
						TraceHlp2.WriteException(new Exception($"Не получилось распарсить время '{value}'", err));
						TimeStamp = null;
					}
				}
			}
		}

		[XmlIgnore]
		public int? Quality;

		/// <summary>
		/// A quality of 192 is written the same as no quality, so it reads back as null.
		/// </summary>
		[XmlAttribute("quality")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string Quality_ForXml { get { return Quality == null || Quality == 192 ? null : Quality.ToString(); } set { Quality = value.ToTypeOrDefault<int?>(); } }

		[XmlText]
		public string Value;

		/// <summary>
		/// Copies the record with a new RequestId and leaves the original unchanged.
		/// </summary>
		public HdaRecord AddRequestId(string requestId) { return new HdaRecord { RequestId = requestId, ItemId = this.ItemId, Value = this.Value, TimeStamp = this.TimeStamp, Quality = Quality }; }
	}

	[Serializable]
	public class WriteResponse
	{
		private Item[] _Items;

		[XmlElement("Item")]
		public Item[] Items { get { return _Items ?? Array<Item>.Empty; } set { _Items = value; } }

		private ErrorResult[] _Errors;

		[XmlElement("Error")]
		public ErrorResult[] Errors { get { return _Errors ?? Array<ErrorResult>.Empty; } set { _Errors = value; } }
	}

	[Serializable]
	public class AdjustTimeResponse
	{
	}

	[Serializable]
	public class ErrorResult
	{
		/// <summary>
		/// These are shared instances, so callers must not modify their fields.
		/// </summary>
		public static readonly ErrorResult ItemNotFound = new ErrorResult { Code = "ItemNotFound", Text = "Элемент не найден" };
		public static readonly ErrorResult PartialAnswer = new ErrorResult { Code = "PartialAnswer", Text = "Частичный ответ" };
		public static readonly ErrorResult WriteFailed = new ErrorResult { Code = "WriteFailed", Text = "Запись не выполнена" };

		[XmlAttribute("code")]
		public string Code;

		[XmlElement("Text")]
		public string Text;
	}

	#endregion

	#region Параметры

	/// <summary>
	/// Строчные имена пишутся в XML (Item.Kind_ForXml); прочие - те же значения под именами 004/007.
	/// </summary>
	public enum ItemKind
	{
		/// <summary>
		/// Several names share each value. The XML names come from tables instead of ToString,
		/// which may return any alias.
		/// </summary>
		none,
		da,
		hda,
		hda_raw,
		property,
		None = none,
		Da = da,
		VeryCur = da,
		Hda = hda,
		HdaSub = hda,
		CurHistory = hda,
		XYSeries = hda_raw,
		Property = property,
	}

	/// <summary>
	/// Names after none are aliases of the four bits, so only those four bits carry meaning.
	/// </summary>
	[Flags]
	public enum ItemOperation
	{
		none = 0,
		da = 1 << 0,
		hda = 1 << 1,
		write_da = 1 << 2,
		write_hda = 1 << 3,
		None = none,
		Da = da,
		Read = da,
		ReadItemValue = da,
		HistoryRead = hda,
		Write = write_da,
	}

	public static class ValueTypes
	{
		public const string Int = "int";
		public const string UInt = "uint";
		public const string Long = "long";
		public const string ULong = "ulong";
		public const string Float = "float";
		public const string Double = "double";
		public const string String = "string";
		public const string Bool = "bool";
		public const string DateTime = "dateTime";
		public const string TimeSpan = "timeSpan";
		public const string ByteArray = "byte[]";
		public const string FloatArray = "float[]";
		public const string DoubleArray = "double[]";
	}

	public static class LPortSpecialPropertyTemplates
	{
		/// <summary>
		/// These entries are property templates whose Kind stays none; callers match them by Name.
		/// </summary>
		public static readonly Item UpdateInterval = new Item { Name = "UpdateInterval", ValueType = ValueTypes.TimeSpan, Description = "Интервал обновления параметра в приборе" };
		public static readonly Item UpdateAnchorTime = new Item { Name = "UpdateAnchorTime", ValueType = ValueTypes.DateTime, Description = "Время отсчета обновления параметра в приборе" };
		public static readonly Item UpdateShift = new Item { Name = "UpdateShift", ValueType = ValueTypes.TimeSpan, Description = "Сдвиг появления параметра в приборе" };
		/// <summary>
		/// DEVID and CONFID carry fixed opcId values and no description.
		/// </summary>
		public static readonly Item DeviceId = new Item { Name = "DEVID", ValueType = ValueTypes.Int, OpcPropertyId = 25001 };
		public static readonly Item ConfigId = new Item { Name = "CONFID", ValueType = ValueTypes.Int, OpcPropertyId = 25002 };
	}

	#endregion
}
