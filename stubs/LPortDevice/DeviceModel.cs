// Stand-in for TRF field devices (stubs/LPortDevice, not a real device): the model file devices.xml.
// <Devices><Device id configId clockOffset historyDays lapbAddress><Item .../></Device></Devices>; items nest (parent = enclosing item).
// Item: id, name, template (template name, default = name), eu (Real|Num|Counter|DateTime; default Num, Real for Float/Double without states),
//   type (current value type: VarType name - Float, Double, Integer8/16/32, UnsignedInteger8/16/32, String - or Time, Bcd; none = no value),
//   unit, states ("Выкл;Вкл"), levels (event level per state, "0 0 6"; 6 and up is SOS), writable, journal,
//   value + amplitude * sin(2 pi t / period) + rate * (t - archive start) (t = device seconds); with states the state index
//   is (value + t / period) mod count; a written value holds from the moment of writing.
//   stat (statistics period, s), aggregates ("Total Mean StdDev Max MaxTime Min MinTime"), events ("TotalTime Counter LocalTime", per state).
// Property: id, type, value (item parameters, in the template's order).
using System.Xml.Serialization;
using Dormevan.LPort.Trf;

namespace Dormevan.Stubs.LPortDevice
{
	[XmlRoot("Devices")]
	public class DeviceModelFile
	{
		[XmlElement("Device")] public DeviceModel[] Devices = Array.Empty<DeviceModel>();

		public static DeviceModelFile Load(string path)
		{
			using var stream = File.OpenRead(path);
			return (DeviceModelFile)new XmlSerializer(typeof(DeviceModelFile)).Deserialize(stream);
		}
	}

	public class DeviceModel
	{
		[XmlAttribute("id")] public int Id;
		[XmlAttribute("configId")] public int ConfigId;
		[XmlAttribute("clockOffset")] public int ClockOffset;
		[XmlAttribute("historyDays")] public int HistoryDays = 7;
		[XmlAttribute("lapbAddress")] public int LapbAddress;
		[XmlElement("Item")] public ItemModel[] Items = Array.Empty<ItemModel>();
	}

	public class ItemModel
	{
		[XmlAttribute("id")] public int Id;
		[XmlAttribute("name")] public string Name;
		[XmlAttribute("template")] public string Template;
		[XmlAttribute("eu")] public EuType Eu;
		[XmlAttribute("type")] public string Type;
		[XmlAttribute("unit")] public string Unit;
		[XmlAttribute("states")] public string States;
		[XmlAttribute("levels")] public string Levels;
		[XmlAttribute("value")] public string Value;
		[XmlAttribute("amplitude")] public double Amplitude;
		[XmlAttribute("period")] public double Period;
		[XmlAttribute("rate")] public double Rate;
		[XmlAttribute("writable")] public bool Writable;
		[XmlAttribute("journal")] public bool Journal;
		[XmlAttribute("stat")] public int Stat;
		[XmlAttribute("aggregates")] public string Aggregates;
		[XmlAttribute("events")] public string Events;
		[XmlElement("Property")] public PropertyModel[] Properties = Array.Empty<PropertyModel>();
		[XmlElement("Item")] public ItemModel[] Items = Array.Empty<ItemModel>();

		[XmlIgnore] public PropertyModel[] Props => Properties ?? Array.Empty<PropertyModel>();
		public string[] StateNames => string.IsNullOrEmpty(States) ? null : States.Split(';');
		public bool Has(string list, string word) => (list ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(word);
	}

	public class PropertyModel
	{
		[XmlAttribute("id")] public int Id;
		[XmlAttribute("type")] public string Type;
		[XmlAttribute("value")] public string Value;
	}
}
