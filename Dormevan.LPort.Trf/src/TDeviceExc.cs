using System;
using System.IO;
using System.Linq;

namespace Dormevan.LPort.Trf
{
	/// <summary>
	/// Шаблоны элементов прибора (данные ответа GETCFG_DEVICE); раскладка байтов - в заголовке LPortTrfParser.
	/// </summary>
	public class TDeviceExc
	{
		/// <summary>
		/// Свойство шаблона: идентификатор, тип значения на линии и тип .NET, который дает TrfReader.
		/// </summary>
		public class Property
		{
			public int Id;
			public int RawVarType;
			public Type ValueType;
		}

		public class Template
		{
			public int Id;
			public string Name;
			public EuType EuType;
			/// <summary>Имена состояний; у вещественного шаблона [0] - единица измерения.</summary>
			public string[] StateNames;
			public Property[] Properties;

			/// <summary>
			/// Returns null when no property has the id, and the first match when ids repeat.
			/// </summary>
			public Property FindProperty(int id) => Properties.FirstOrDefault(p => p.Id == id);

			/// <summary>
			/// Returns -1 when no property has the id. Callers compare against PropertyValues
			/// bounds.
			/// </summary>
			public int FindPropertyIndexById(int id) => Array.FindIndex(Properties, p => p.Id == id);
		}

		public readonly Template[] Templates;
		/// <summary>Есть ли в конфигурации элементов данные для HDA (агрегаты, события, период).</summary>
		public readonly bool IsAdviseData;

		public TDeviceExc(Template[] templates, bool isAdviseData)
		{
			Templates = templates;
			IsAdviseData = isAdviseData;
		}

		/// <summary>
		/// Linear search. Returns null for an unknown id, and the first match when ids repeat.
		/// </summary>
		public Template Find(int id) => Templates.FirstOrDefault(t => t.Id == id);

		/// <summary>
		/// Layout: a UInt16 template count. Each template has a UInt16 id, an EuType byte, a name,
		/// a byte count of state names followed by the names, and a byte count of properties. Each
		/// property is a UInt16 id and a UInt16 raw type.
		/// </summary>
		public static TDeviceExc Read(BinaryReader reader, bool isAdviseData)
		{
			var templates = new Template[reader.ReadUInt16()];
			for (int i = 0; i < templates.Length; i++)
			{
				var t = new Template { Id = reader.ReadUInt16(), EuType = (EuType)reader.ReadByte(), Name = TrfReader.ReadStringTrimmedAndInterned(reader) };
				t.StateNames = new string[reader.ReadByte()];
				for (int j = 0; j < t.StateNames.Length; j++)
					t.StateNames[j] = TrfReader.ReadStringTrimmedAndInterned(reader);
				t.Properties = new Property[reader.ReadByte()];
				for (int j = 0; j < t.Properties.Length; j++)
				{
					var p = new Property { Id = reader.ReadUInt16(), RawVarType = reader.ReadUInt16() };
					var elementType = TrfReader.VarType2Type(TrfReader.ElementVarType(p.RawVarType));
					// Array properties get the array type of the element type. A Float array
					// becomes double[] because VarType2Type widens Float.
					p.ValueType = TrfReader.IsArray(p.RawVarType) ? elementType.MakeArrayType() : elementType;
					t.Properties[j] = p;
				}
				templates[i] = t;
			}
			return new TDeviceExc(templates, isAdviseData);
		}
	}

	/// <summary>
	/// Состояние чтения конфигурации элементов: уже прочитанные шаблоны.
	/// </summary>
	public class ReadItemState
	{
		/// <summary>
		/// Holds the TDeviceExc read earlier. Items look up their templates in it.
		/// </summary>
		public readonly TDeviceExc Templates;

		public ReadItemState(TDeviceExc templates)
		{
			Templates = templates;
		}
	}
}
