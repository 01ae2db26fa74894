/*
 * Moves item and property values between three forms: the strings handed to callers, .NET objects,
 * and a byte layout chosen by a VARENUM type code. Parse turns a string into an object,
 * TrfValueParser.Unparse turns an object into bytes, and ConvertToString turns an object back into
 * a string that Parse can read again. Before any work, each path splits the type code into an
 * array flag and an element type through IsArray and ElementVarType. The converter also names the
 * value type of items, aggregates and properties, and a fixed table describes the device
 * properties, looked up by numeric id.
 */
using TorteBex.Library;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Text;
using static Dormevan.LPort.Trf.LPortTrfParser;
using System.IO;

namespace Dormevan.LPort.Trf
{
/// <summary>
/// Pairs an item id with a value of any type.
/// </summary>
public class TrfItemValue
{
	public int ItemId;
	public object Value;

	public TrfItemValue() { }
}

/// <summary>
/// Like TrfItemValue, but the value also belongs to a parameter of the item.
/// </summary>
public class TrfItemParamValue
{
	public int ItemId;
	public int ParamId;
	public object Value;

	public TrfItemParamValue() { }
}

static class BinReader
{
	/// <summary>
	/// Reads exactly two bytes and converts them in the machine's byte order.
	/// </summary>
	public static short ReadInt16(Stream stream)
	{
		return BitConverter.ToInt16(ReadBytes(stream, 2), 0);
	}

	/// <summary>
	/// Stream.Read may return fewer bytes than asked for, so this loops until count bytes have
	/// arrived. A return of zero means the stream has ended, and that throws rather than handing
	/// back a partly filled buffer. Each read is traced. With a count of zero, no read happens and
	/// an empty array comes back.
	/// </summary>
	public static byte[] ReadBytes(Stream stream, int count)
	{
		var result = new byte[count];
		int dStart = 0;
		while (dStart < count)
		{
			int k = stream.Read(result, dStart, count - dStart);
			dStart += k;
			TraceHlp2.Write("Прочитано {0} байт, всего {1} из {2}", k, dStart, count);
			if (k == 0)
				throw new Exception("Неожиданный конец потока");
		}
		return result;
	}
}

static class TrfValueParser
{
	/// <summary>
	/// Array types produce a 6-byte header of three UInt16 values (element count, zero, element
	/// size) followed by the packed elements. Non-array types produce only the packed element.
	/// Example: a VT_I2 array {1, 2} gives header 02 00 00 00 02 00 and then 01 00 02 00, 10 bytes
	/// in all.
	/// </summary>
	public static byte[] Unparse(object value, int varTypeInt)
	{
		var varType = (VARENUM) varTypeInt;
		if (IsArray(varType))
		{
			var array = value as Array;
			if (array == null)
				throw new Exception(string.Format("Значение '{0}' должно быть массивом", value));
			var elementType = ElementVarType(varType);
			using (var stream = new MemoryStream())
			using (var writer = new BinaryWriter(stream))
			{
				int elementSize = GetElementSize(elementType);
				writer.Write((UInt16) array.Length);
				writer.Write((UInt16) 0);
				writer.Write((UInt16) elementSize);
				for (int i = 0; i < array.Length; i++)
				{
					var bytes = UnparseElement(array.GetValue(i), elementType);
					// The size that GetElementSize declares must match the bytes that
					// UnparseElement actually writes. A new type therefore has to be added to both
					// switches with the same width, or every array of it throws here.
					if (bytes.Length != elementSize)
						throw new Exception("Внутренняя ошибка: несоответствие размеров для " + elementType.ToString());
					writer.Write(bytes);
				}
				writer.Flush();
				return stream.ToArray();
			}
		}
		else
		{
			// The flag bits are stripped even here, so the switch in UnparseElement only ever sees
			// bare element types.
			return UnparseElement(value, ElementVarType(varType));
		}
	}
	private static byte[] UnparseElement(object value, VARENUM varType)
	{
		switch (varType)
		{
		case VARENUM.VT_I2:
			return BitConverter.GetBytes(Convert.ToInt16(value));
		case VARENUM.VT_I4:
			return BitConverter.GetBytes(Convert.ToInt32(value));
		case VARENUM.VT_R4:
			return BitConverter.GetBytes(Convert.ToSingle(value));
		case VARENUM.VT_R8:
			return BitConverter.GetBytes(Convert.ToDouble(value));
		// Array packing of these types succeeds only if ToPraktikaTime's result converts to 4
		// bytes, because GetElementSize declares 4.
		case VARENUM.VT_DATE:
		case VARENUM.VT_VERSIONED_STREAM:
			return BitConverter.GetBytes(LPortTrfParser.ToPraktikaTime(Convert.ToDateTime(value)));
		case VARENUM.VT_I1:
			// Convert.ToSByte rejects values outside -128..127, and the cast to byte keeps the
			// two's-complement bits, so -1 is written as 0xFF.
			return new byte[] { (byte) Convert.ToSByte(value) };
		case VARENUM.VT_UI1:
		case VARENUM.VT_BITFIELD:
			return new byte[] { Convert.ToByte(value) };
		case VARENUM.VT_UI2:
			return BitConverter.GetBytes(Convert.ToUInt16(value));
		case VARENUM.VT_UI4:
			return BitConverter.GetBytes(Convert.ToUInt32(value));
		default:
			throw new Exception("Не поддерживается упаковка элемента для типа " + varType.ToString());
		}
	}

	private static int GetElementSize(VARENUM varType)
	{
		switch (varType)
		{
		case VARENUM.VT_I2:
			return 2;
		case VARENUM.VT_I4:
			return 4;
		case VARENUM.VT_R4:
			return 4;
		case VARENUM.VT_R8:
			return 8;
		case VARENUM.VT_DATE:
		case VARENUM.VT_VERSIONED_STREAM:
			return 4;
		case VARENUM.VT_I1:
			return 1;
		case VARENUM.VT_UI1:
		case VARENUM.VT_BITFIELD:
			return 1;
		case VARENUM.VT_UI2:
			return 2;
		case VARENUM.VT_UI4:
			return 4;
		default:
			throw new Exception("Не поддерживается упаковка элемента для типа " + varType.ToString());
		}
	}

	public static bool IsArray(VARENUM varType)
	{
		// Either flag bit marks the value as an array here.
		return (varType & (VARENUM.VT_BYREF | VARENUM.VT_BYINDEX)) != 0;
	}

	public static VARENUM ElementVarType(VARENUM varType)
	{
		return varType & VARENUM.VT_TYPEMASK_TRF;
	}
}

public static class LPortTrfValueConverter
{
	static readonly System.Globalization.CultureInfo InvariantCulture = System.Globalization.CultureInfo.InvariantCulture;

	/// <summary>
	/// Num and Counter items take their type name from DisplayVarType. Integer widths up to 16
	/// bits, and signed 32 bits, all report "int". Any unlisted EuType or VarType falls back to
	/// "string".
	/// </summary>
	public static string GetItemValueType(TItemsExc.Item item)
	{
		switch (item.Template.EuType)
		{
		case EuType.DateTime:
			return "dateTime";
		case EuType.Num:
		case EuType.Counter:
			switch (item.DisplayVarType)
			{
			case VarType.Integer16:
			case VarType.Integer32:
			case VarType.Integer8:
			case VarType.UnsignedInteger8:
			case VarType.UnsignedInteger16:
				return "int";
			case VarType.UnsignedInteger32:
				return "uint";
			case VarType.Integer64:
				return "long";
			case VarType.UnsignedInteger64:
				return "ulong";
			default:
				return "string";
			}
		case EuType.Block:
			return "byte[]";
		case EuType.Real:
			return "double";
		default:
			return "string";
		}
	}

	/// <summary>
	/// Only Num items expose state names; every other EuType gets null.
	/// </summary>
	public static string[] GetDaItemEnumStateNames(TItemsExc.Item item)
	{
		return (item.Template.EuType == EuType.Num
			? item.Template.StateNames
			: null);
	}

	public static string ConvertItemValue(TItemsExc.Item item, object value)
	{
		return ConvertToString(value);
	}

	/// <summary>
	/// Ranges in the default branch rely on the numeric order of the Aggregate members, so
	/// reordering that enum changes which aggregates report "uint". Total, Minimum, Maximum and
	/// ParamValue keep the item's own type.
	/// </summary>
	public static string GetHdaItemValueType(TItemsExc.Item item, Aggregate aggregateId)
	{
		switch (aggregateId)
		{
		case Aggregate.MinimumActualTime:
		case Aggregate.MaximumActualTime:
			return "dateTime";
		case Aggregate.Count:
			return "int";
		case Aggregate.Average:
		case Aggregate.Stdev:
			return "double";
		case Aggregate.Total:
		case Aggregate.Minimum:
		case Aggregate.Maximum:
		case Aggregate.ParamValue:
			return GetItemValueType(item);
		case Aggregate.DurationGood:
			return "int";
		case Aggregate.NoAggregate:
		case Aggregate.TickSnapshot2:
		case Aggregate.TrfSystemJournal:
			return "int";
		case Aggregate.TickArchive:
			return "double";
		case Aggregate.StoredInterval:
		case Aggregate.PulsarSystemJournal:
			return "string";
		default:
			if (Aggregate.ParamValueTime <= aggregateId && aggregateId <= Aggregate.ParamValueCounterTime)
				return "uint";
			if (Aggregate.StoredIntervalTime <= aggregateId && aggregateId <= Aggregate.StoredIntervalVolumeTime)
				return "uint";
			if (Aggregate.StoredIntervalVar <= aggregateId && aggregateId <= Aggregate.StoredIntervalVarTime)
				return "uint";
			if (Aggregate.StoredIntervalVarStoredTime <= aggregateId && aggregateId <= Aggregate.StoredIntervalVarVolumeTime)
				return "uint";
			return "string";
		}
	}

	/// <summary>
	/// Only the three listed aggregates can yield names, and the first two only for a matching
	/// EuType. Everything else returns null.
	/// </summary>
	public static string[] GetHdaItemEnumStateNames(TItemsExc.Item item, Aggregate aggregateId)
	{
		switch (aggregateId)
		{
		case Aggregate.NoAggregate:
			if (item.Template.EuType == EuType.Num)
				return item.Template.StateNames;
			break;
		case Aggregate.TickSnapshot2:
			if (item.Template.EuType == EuType.Real)
				return AggregateSupport.StatesForEuTypeReal;
			break;
		case Aggregate.TrfSystemJournal:
			return AggregateSupport.TrfSystemJournal_StateNames;
		}
		return null;
	}

	public static string ConvertHdaItemValue(TItemsExc.Item item, Aggregate aggregateId, object value)
	{
		return ConvertToString(value);
	}

	public static string GetPropertyValueType(TItemsExc.Item item, TDeviceExc.Property property)
	{
		return GetValueType(property.ValueType);
	}

	public static string ConvertPropertyValue(TItemsExc.Item item, TDeviceExc.Property property, object value)
	{
		return ConvertToString(value);
	}

	static string GetValueType(Type type)
	{
		// These two array checks come first because Type.GetTypeCode gives TypeCode.Object for any
		// array, which would fall through to "string". Arrays of other element types, float[]
		// included, still end up as "string".
		if (type == typeof(byte[]))
			return "byte[]";
		if (type == typeof(double[]))
			return "double[]";
		switch (Type.GetTypeCode(type))
		{
		case TypeCode.SByte:
		case TypeCode.Byte:
		case TypeCode.Int16:
		case TypeCode.UInt16:
		case TypeCode.Int32:
			return "int";
		case TypeCode.UInt32:
			return "uint";
		case TypeCode.Int64:
			return "long";
		case TypeCode.UInt64:
			return "ulong";
		case TypeCode.Single:
		case TypeCode.Double:
			return "double";
		case TypeCode.Boolean:
			return "bool";
		case TypeCode.DateTime:
			return "dateTime";
		default:
			return "string";
		}
	}

	/// <summary>
	/// Produces the text that Parse accepts. Floating values use the round-trip "r" format with the
	/// invariant culture, and array elements are handed to JoinToString with ';', the separator
	/// Parse splits on. Example: new double[] { 1.5, 2 } becomes "1.5;2". DateTime uses the "s"
	/// pattern, which drops fractional seconds. Null becomes an empty string, which Parse turns
	/// back into null.
	/// </summary>
	public static string ConvertToString(object value)
	{
		if (value == null)
			return "";
		if (value is byte[])
			return Convert.ToBase64String((byte[])value);
		if (value is float)
			return ((float)value).ToString("r", InvariantCulture);
		if (value is Double)
			return ((double)value).ToString("r", InvariantCulture);
		if (value is float[])
			return ((float[])value).Select(x => x.ToString("r", InvariantCulture)).JoinToString(";");
		if (value is double[])
			return ((double[])value).Select(x => x.ToString("r", InvariantCulture)).JoinToString(";");
		if (value is DateTime)
			return ((DateTime)value).ToString("s");
		return Convert.ToString(value, InvariantCulture);
	}

	public static object ParseItemValue(TItemsExc.Item item, string valueString)
	{
		return Parse(valueString, item.VarType);
	}

	public static object ParsePropertyValue(TItemsExc.Item item, TDeviceExc.Property property, string valueString)
	{
		return Parse(valueString, property.RawVarType);
	}

	/// <summary>
	/// Null or empty input yields null before the type code is even inspected. For arrays, only
	/// byte-sized elements (as Base64) and the two floating types are accepted; any other element
	/// type throws. VT_R4 parts are parsed as double and then narrowed to float.
	/// </summary>
	static object Parse(string valueString, int varTypeInt)
	{
		if (string.IsNullOrEmpty(valueString))
			return null;
		var varType = (VARENUM) varTypeInt;
		var elementVarType = TrfValueParser.ElementVarType(varType);
		if (TrfValueParser.IsArray(varType))
		{
			switch (elementVarType)
			{
			case VARENUM.VT_UI1:
			case VARENUM.VT_BITFIELD:
				return Convert.FromBase64String(valueString);
			case VARENUM.VT_R4:
				return valueString.Split(';').Select(part => (float)Double.Parse(part, InvariantCulture)).ToArray();
			case VARENUM.VT_R8:
				return valueString.Split(';').Select(part => Double.Parse(part, InvariantCulture)).ToArray();
			default:
				throw new Exception("Не поддерживается конвертация массивов типа " + elementVarType.ToString());
			}
		}
		else
		{
			return ParseElement(valueString, elementVarType);
		}
	}

	/// <summary>
	/// The Convert calls throw a FormatException for text they cannot read and an OverflowException
	/// for numbers that do not fit the target type. Dates are read with the invariant culture, so
	/// text written by ConvertToString's "s" pattern parses back.
	/// </summary>
	private static object ParseElement(string valueString, VARENUM varType)
	{
		switch (varType)
		{
		case VARENUM.VT_I2:
			return Convert.ToInt16(valueString, InvariantCulture);
		case VARENUM.VT_I4:
			return Convert.ToInt32(valueString, InvariantCulture);
		case VARENUM.VT_R4:
			return Convert.ToSingle(valueString, InvariantCulture);
		case VARENUM.VT_R8:
			return Convert.ToDouble(valueString, InvariantCulture);
		case VARENUM.VT_DATE:
		case VARENUM.VT_VERSIONED_STREAM:
			return Convert.ToDateTime(valueString, InvariantCulture);
		case VARENUM.VT_I1:
			return Convert.ToSByte(valueString, InvariantCulture);
		case VARENUM.VT_UI1:
		case VARENUM.VT_BITFIELD:
			return Convert.ToByte(valueString, InvariantCulture);
		case VARENUM.VT_UI2:
			return Convert.ToUInt16(valueString, InvariantCulture);
		case VARENUM.VT_UI4:
			return Convert.ToUInt32(valueString, InvariantCulture);
		default:
			throw new Exception("Не поддерживается конвертация для типа " + varType.ToString());
		}
	}

}

public static class PropertySupport
{
	/// <summary>
	/// Looks up the dictionary built from PropertyDescriptions.
	/// </summary>
	public static PropertyDescription FindProperty(int id)
	{
		return propertyDescriptionsCache.FindObject(id);
	}

	public const string ItemMeasuringUnit = "{0}"; // Единица измерения параметра устройства равна единице измерения параметра

	/// <summary>
	/// Many units are the "{0}" placeholder described by ItemMeasuringUnit. Ids must stay unique,
	/// because ToDictionary throws on a duplicate when the class is first initialised.
	/// </summary>
	public static PropertyDescription[] PropertyDescriptions = {
		new PropertyDescription(102, "Верхний достоверный предел", "{0}", null),
		new PropertyDescription(103, "Нижний достоверный предел", "{0}", null),
		new PropertyDescription(104, "Верхний физический предел", "{0}", null),
		new PropertyDescription(105, "Нижний физический предел", "{0}", null),
		new PropertyDescription(108, "Разница во времени с UTC", "мин", null),
		new PropertyDescription(306, "Гистерезис", null, null),
		new PropertyDescription(307, "Верхний аварийный предел", "{0}", null),
		new PropertyDescription(308, "Верхний технологический предел", "{0}", null),
		new PropertyDescription(309, "Нижний технологический предел", "{0}", null),
		new PropertyDescription(310, "Нижний аварийный предел", "{0}", null),
		new PropertyDescription(5301, "Флаги OPC A&E", null, null),
		new PropertyDescription(5401, "Флаги OPC HDA", null, null),
		new PropertyDescription(5402, "Интервал накопления статистики", "сек", null),
		new PropertyDescription(5403, "Условный диаметр", "мм", null),
		new PropertyDescription(5404, "Вес импульса", "м^3/импульс", null),
		new PropertyDescription(5501, "Режим суточного снижения", null, null),
		new PropertyDescription(5502, "Начало суточного снижения 1", null, null),
		new PropertyDescription(5503, "Конец суточного снижения 1", null, null),
		new PropertyDescription(5504, "Величина суточного снижения 1", null, null),
		new PropertyDescription(5505, "Начало суточного снижения 2", null, null),
		new PropertyDescription(5506, "Конец суточного снижения 2", null, null),
		new PropertyDescription(5507, "Величина суточного снижения 2", null, null),
		new PropertyDescription(5508, "Температурный график", null, null),
		new PropertyDescription(6001, "Серийный номер", null, null),
		new PropertyDescription(6002, "Версия", null, null),
		new PropertyDescription(6101, "Лимит SOS-сигналов в день", "шт", null),
		new PropertyDescription(6102, "Лимит SOS-сигналов в месяц", "шт", null),
	};

	/// <summary>
	/// Static initialisers run in textual order, so this line must stay below PropertyDescriptions,
	/// or the array would still be null here. The dictionary is built once, so later changes to the
	/// public array are not seen by FindProperty.
	/// </summary>
	static readonly Dictionary<int, PropertyDescription> propertyDescriptionsCache = PropertyDescriptions.ToDictionary(desc => desc.Id);
}

/// <summary>
/// An immutable description of one property: its id, display name, unit and optional description.
/// </summary>
public class PropertyDescription
{
	public readonly int Id;
	public readonly string Name;
	public readonly string MeasuringUnit;
	public readonly string Description;

	public PropertyDescription(int id, string name, string measuringUnit, string description)
	{
		Id = id;
		Name = name;
		MeasuringUnit = measuringUnit;
		Description = description;
	}
}
}
