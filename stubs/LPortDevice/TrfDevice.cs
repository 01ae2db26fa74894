// Stand-in for a TRF field device (stubs/LPortDevice, not a real device): configuration, current values, statistics,
// journals, writes and clock computed from the model (DeviceModel.cs) and the time, in the wire layout of 007's
// LPortTrfParser (see its top comment); packets are framed and read with the project's codec.
using System.Globalization;
using System.Text;
using Dormevan.LPort.Trf;

namespace Dormevan.Stubs.LPortDevice
{
	public class TrfDevice
	{
		const int FlagSos = 2, FlagError = 4, MaxPacketData = 60000, MaxItemData = 60000;
		static readonly Encoding Cp866;

		static TrfDevice()
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			Cp866 = Encoding.GetEncoding(866);
		}

		public readonly DeviceModel Model;
		public int ConfigId { get; private set; }
		/// <summary>The device's own configuration as the codec reads it back.</summary>
		public DeviceConfiguration Config { get; private set; }
		readonly List<(ItemModel Item, int ParentId)> items = new();
		readonly Dictionary<(int Item, int Property), object> properties = new();
		readonly Dictionary<int, (uint Time, object Value)> written = new();
		readonly List<(uint Time, int Value, byte[] Data)> systemJournal = new();
		readonly uint origin;
		int clockOffset;
		byte[] templatesData, itemsData;
		int[] order;
		readonly object locker = new();

		public TrfDevice(DeviceModel model)
		{
			Model = model;
			ConfigId = model.ConfigId;
			clockOffset = model.ClockOffset;
			void Add(ItemModel[] list, int parentId)
			{
				foreach (var item in list ?? Array.Empty<ItemModel>())
				{
					items.Add((item, parentId == 0 ? item.Id : parentId));
					Add(item.Items, item.Id);
				}
			}
			Add(model.Items, 0);
			// элемент 1 - системный журнал прибора
			if (Item(1) == null)
				items.Insert(0, (new ItemModel { Id = 1, Name = "Системный журнал", Journal = true }, 1));
			foreach (var (item, _) in items)
				foreach (var p in item.Props)
					properties[(item.Id, p.Id)] = Parse(p.Value, VarTypeOf(p.Type));
			uint now = Now;
			origin = now - now % 86400 - (uint)model.HistoryDays * 86400;
			systemJournal.Add((now, (int)TrfSystemJournalEvent.PowerUp, Bytes(w => { w.Write(now); w.Write((ushort)0); w.Write((byte)3); })));
			BuildConfig();
		}

		/// <summary>Device clock, seconds from 1980 (UTC plus the model's and adjusted offset).</summary>
		public uint Now => LPortTrfParser.ToPraktikaTime(DateTime.UtcNow.AddSeconds(clockOffset));

		static DateTime Time(uint t) => LPortTrfParser.Praktika_MinTime.AddSeconds(t);

		ItemModel Item(int id) => items.FirstOrDefault(x => x.Item.Id == id).Item;

		static int VarTypeOf(string type) =>
			string.IsNullOrEmpty(type) ? 0 : type == "Time" ? 73 : type == "Bcd" ? 80 : (int)Enum.Parse<VarType>(type, true);

		static object Parse(string s, int vt) =>
			vt == (int)VarType.String ? s ?? ""
			: vt == 73 ? DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal)
			: double.Parse(s ?? "0", CultureInfo.InvariantCulture);

		static EuType Eu(ItemModel item, int vt) =>
			item.Eu != 0 ? item.Eu : item.StateNames == null && (vt == (int)VarType.Float || vt == (int)VarType.Double) ? EuType.Real : EuType.Num;

		static byte[] Bytes(Action<BinaryWriter> write)
		{
			using var stream = new MemoryStream();
			using (var writer = new BinaryWriter(stream))
				write(writer);
			return stream.ToArray();
		}

		static void Str(BinaryWriter w, string s)
		{
			w.Write(Cp866.GetBytes(s ?? ""));
			w.Write((byte)0);
		}

		static void WriteValue(BinaryWriter w, int vt, object v)
		{
			switch (vt)
			{
				case (int)VarType.Integer8: w.Write(Convert.ToSByte(v)); break;
				case (int)VarType.Integer16: w.Write(Convert.ToInt16(v)); break;
				case (int)VarType.Integer32: w.Write(Convert.ToInt32(v)); break;
				case (int)VarType.UnsignedInteger8: case 80: w.Write(Convert.ToByte(v)); break;
				case (int)VarType.UnsignedInteger16: w.Write(Convert.ToUInt16(v)); break;
				case (int)VarType.UnsignedInteger32: w.Write(Convert.ToUInt32(v)); break;
				case (int)VarType.Float: w.Write(Convert.ToSingle(v)); break;
				case (int)VarType.Double: w.Write(Convert.ToDouble(v)); break;
				case (int)VarType.String: Str(w, Convert.ToString(v, CultureInfo.InvariantCulture)); break;
				case 73: w.Write(LPortTrfParser.ToPraktikaTime(Convert.ToDateTime(v))); break;
				default: throw new Exception($"Тип значения {vt} не поддерживается");
			}
		}

		void BuildConfig()
		{
			string[] aggregateNames = { "Total", "Float", "Mean", "StdDev", "Max", "MaxTime", "Min", "MinTime" }, eventNames = { "TotalTime", "Counter", "LocalTime" };
			templatesData = Bytes(w =>
			{
				w.Write((ushort)items.Count);
				for (int i = 0; i < items.Count; i++)
				{
					var item = items[i].Item;
					var eu = Eu(item, VarTypeOf(item.Type));
					w.Write((ushort)(1000 + i));
					w.Write((byte)eu);
					Str(w, item.Template ?? item.Name);
					var names = eu == EuType.Real ? (item.Unit != null ? new[] { item.Unit } : Array.Empty<string>()) : item.StateNames ?? Array.Empty<string>();
					w.Write((byte)names.Length);
					foreach (var name in names)
						Str(w, name);
					w.Write((byte)item.Props.Length);
					foreach (var p in item.Props)
					{
						w.Write((ushort)p.Id);
						w.Write((ushort)VarTypeOf(p.Type));
					}
				}
			});
			itemsData = Bytes(w =>
			{
				w.Write((byte)1);
				w.Write((ushort)items.Count);
				for (int i = 0; i < items.Count; i++)
				{
					var (item, parentId) = items[i];
					int vt = VarTypeOf(item.Type);
					w.Write((ushort)item.Id);
					w.Write((ushort)parentId);
					w.Write((ushort)(1000 + i));
					w.Write((ushort)vt);
					w.Write((byte)((item.Writable ? 1 : 0) | (item.Journal ? 2 : 0)));
					Str(w, item.Name);
					w.Write((uint)item.Stat);
					bool isFloat = vt == (int)VarType.Float || vt == (int)VarType.Double;
					w.Write((byte)Enumerable.Range(0, 8).Sum(b => item.Stat > 0 && (item.Has(item.Aggregates, aggregateNames[b]) || b == 1 && isFloat) ? 1 << b : 0));
					var states = item.Stat > 0 && item.Events != null ? item.StateNames ?? Array.Empty<string>() : Array.Empty<string>();
					var levels = (item.Levels ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
					w.Write((byte)states.Length);
					for (int s = 0; s < states.Length; s++)
					{
						w.Write((byte)Enumerable.Range(0, 3).Sum(b => item.Has(item.Events, eventNames[b]) ? 1 << b : 0));
						w.Write(s < levels.Length ? byte.Parse(levels[s]) : (byte)0);
					}
					var values = Bytes(v => { foreach (var p in item.Props) WriteValue(v, VarTypeOf(p.Type), properties[(item.Id, p.Id)]); });
					w.Write((ushort)values.Length);
					w.Write(values);
				}
			});
			order = items.Where(x => VarTypeOf(x.Item.Type) != 0).Select(x => x.Item.Id).ToArray();
			Config = new DeviceConfiguration(templatesData, itemsData, order, Model.Id, ConfigId, Time(Now));
		}

		/// <summary>
		/// Answer to one request packet: the answer's packets back to back, or null when the request is for another device
		/// (a nonzero DeviceId or ConfigId that is not this device's own; the device then stays silent).
		/// </summary>
		public byte[] Answer(byte[] request)
		{
			var p = LPortTrfParser.ParseResponse(request)[0];
			lock (locker)
			{
				if (p.DeviceId != 0 && p.DeviceId != Model.Id || p.CommandId != CommandId.SET_DEVICEID && p.ConfigId != 0 && p.ConfigId != ConfigId)
					return null;
				var data = p.Data;
				switch (p.CommandId)
				{
					case CommandId.GETCFG_DEVICE:
					case CommandId.GETCFG_DEVICE_EX:
						return Packets(p.CommandId, templatesData);
					case CommandId.GETCFG_ITEMS:
					case CommandId.GETCFG_ITEMS_EX:
						return Packets(p.CommandId, itemsData);
					case CommandId.GETCFG_DATAORDER:
						return Packets(p.CommandId, LPortTrfParser.GetItemOrderBytes(order));
					case CommandId.SET_DEVICEID:
						ConfigId = p.ConfigId;
						BuildConfig();
						return Packets(p.CommandId, null);
					case CommandId.READ_DATA:
					case CommandId.READ_DATA_EX:
						return Packets(p.CommandId, CurrentValues());
					case CommandId.READ_STATISTIC:
					case CommandId.READ_JOURNAL:
						{
							uint start = BitConverter.ToUInt32(data, 0), end = Math.Min(BitConverter.ToUInt32(data, 4), Now);
							var ids = Enumerable.Range(0, (data.Length - 8) / 2).Select(i => (int)BitConverter.ToUInt16(data, 8 + 2 * i)).ToArray();
							return Packets(p.CommandId, p.CommandId == CommandId.READ_JOURNAL ? Journals(ids, start, end) : Statistics(ids, start, end));
						}
					case CommandId.WRITE_ITEMS:
					case CommandId.WRITE_PARAMS:
						return Packets(p.CommandId, Write(data, p.CommandId == CommandId.WRITE_PARAMS));
					default:
						return Packets(p.CommandId, Cp866.GetBytes($"Команда {(int)p.CommandId} не поддерживается"), FlagError);
				}
			}
		}

		byte[] Packets(CommandId command, byte[] data, int flags = 0)
		{
			data ??= Array.Empty<byte>();
			var result = new MemoryStream();
			int pos = 0;
			do
			{
				int n = Math.Min(MaxPacketData, data.Length - pos);
				var packet = LPortTrfParser.UnparsePacket(new Packet(Model.Id, ConfigId, Time(Now), command, data.AsSpan(pos, n).ToArray()) { IsLast = pos + n == data.Length });
				packet[11] |= (byte)flags;
				result.Write(packet);
				pos += n;
			} while (pos < data.Length);
			return result.ToArray();
		}

		object ValueAt(ItemModel item, uint t)
		{
			if (written.TryGetValue(item.Id, out var w) && t >= w.Time)
				return w.Value;
			int vt = VarTypeOf(item.Type);
			if (vt == (int)VarType.String)
				return item.Value ?? "";
			if (vt == 73)
				return Time(t);
			double value = double.Parse(item.Value ?? "0", CultureInfo.InvariantCulture);
			var states = item.StateNames;
			if (states != null)
				return (double)(((long)value + (item.Period > 0 ? (long)(t / item.Period) : 0)) % states.Length);
			return value + (item.Period > 0 ? item.Amplitude * Math.Sin(2 * Math.PI * t / item.Period) : 0) + item.Rate * ((double)t - origin);
		}

		byte[] CurrentValues()
		{
			uint now = Now;
			return Bytes(w => { foreach (var id in order) WriteValue(w, VarTypeOf(Item(id).Type), ValueAt(Item(id), now)); });
		}

		static byte[] ItemBlock(int id, IEnumerable<byte[]> records)
		{
			// не больше, чем вмещает u16 длины: самые старые записи отбрасываются
			int size = 0;
			var list = records.Reverse().TakeWhile(r => (size += r.Length) <= MaxItemData).Reverse().ToList();
			return Bytes(w => { w.Write((ushort)id); w.Write((ushort)list.Sum(x => x.Length)); foreach (var r in list) w.Write(r); });
		}

		byte[] Statistics(int[] ids, uint start, uint end) => ids.Select(id => (Item: Item(id), Info: Config.Items.Find(id)))
			.Where(x => x.Item != null && x.Item.Stat > 0 && x.Info != null && x.Info.IsAnyAggregate)
			.SelectMany(x => ItemBlock(x.Item.Id, StatRecords(x.Item, x.Info, start, end))).ToArray();

		/// <summary>Records of the statistics periods ending in [start, end]; event counters run from the archive start.</summary>
		List<byte[]> StatRecords(ItemModel item, TItemsExc.Item info, uint start, uint end)
		{
			uint period = (uint)item.Stat, step = Math.Max(1, period / 60);
			var f = info.AggregateFlags;
			int stateCount = info.EventInfos.Length, lastState = -1;
			uint[] totalTime = new uint[stateCount], counter = new uint[stateCount];
			var result = new List<byte[]>();
			for (uint b = (origin / period + 1) * period; b <= end; b += period)
			{
				var samples = new List<(uint T, double V)>();
				for (uint t = b - period; t < b; t += step)
					samples.Add((t, Convert.ToDouble(ValueAt(item, t))));
				var local = new uint[stateCount];
				foreach (var (_, v) in samples)
				{
					int s = (int)v;
					if (s >= 0 && s < stateCount)
					{
						local[s] += step;
						totalTime[s] += step;
						if (s != lastState)
							counter[s]++;
					}
					lastState = s;
				}
				if (b < start)
					continue;
				var max = samples.MaxBy(x => x.V);
				var min = samples.MinBy(x => x.V);
				double sum = samples.Sum(x => x.V), mean = sum / samples.Count, dev = Math.Sqrt(samples.Sum(x => (x.V - mean) * (x.V - mean)) / samples.Count);
				uint maxAgo = b - max.T, minAgo = b - min.T;
				result.Add(Bytes(r =>
				{
					r.Write(b);
					r.Write(samples.Count);
					if (period > 65535)
						r.Write((byte)((samples.Count >> 16 & 1) | (int)(maxAgo >> 16 & 1) << 1 | (int)(minAgo >> 16 & 1) << 2));
					double total = Convert.ToDouble(ValueAt(item, b));
					if (f.IsTotal)
						if (f.IsFloat) r.Write((float)total); else r.Write((ulong)Math.Max(0, total));
					if (f.IsMean)
					{
						if (f.IsFloat) r.Write((float)sum); else r.Write((uint)Math.Max(0, sum));
						if (f.IsStdDev)
							if (f.IsFloat) r.Write((float)dev); else r.Write((ulong)dev);
					}
					if (f.IsMax)
					{
						if (f.IsFloat) r.Write((float)max.V); else r.Write((ushort)max.V);
						if (f.IsMaxTime) r.Write((ushort)maxAgo);
					}
					if (f.IsMin)
					{
						if (f.IsFloat) r.Write((float)min.V); else r.Write((ushort)min.V);
						if (f.IsMinTime) r.Write((ushort)minAgo);
					}
					for (int i = 0; i < stateCount; i++)
					{
						var e = info.EventInfos[i];
						if (e.IsTotalTime) r.Write(totalTime[i]);
						if (e.IsCounter) r.Write(counter[i]);
						if (e.IsLocalTime) r.Write(local[i]);
					}
				}));
			}
			return result;
		}

		byte[] Journals(IEnumerable<int> ids, uint start, uint end) => ids.Select(id => (Item: Item(id), Info: Config.Items.Find(id)))
			.Where(x => x.Item != null && x.Info != null && x.Info.IsJournal)
			.SelectMany(x => ItemBlock(x.Item.Id, JournalRecords(x.Item.Id == 1
				? systemJournal.Where(r => r.Time >= start && r.Time <= end).OrderBy(r => r.Time).ToList() : StateChanges(x.Item, start, end)))).ToArray();

		/// <summary>State changes of a state item: every period, and the written value at its writing.</summary>
		List<(uint Time, int Value, byte[] Data)> StateChanges(ItemModel item, uint start, uint end)
		{
			var result = new List<(uint, int, byte[])>();
			bool isWritten = written.TryGetValue(item.Id, out var w);
			uint period = (uint)item.Period, stop = isWritten ? Math.Min(end, w.Time - 1) : end;
			if (item.StateNames != null && period > 0)
				for (uint t = (Math.Max(start, origin) + period - 1) / period * period; t <= stop; t += period)
					result.Add((t, Convert.ToInt32(ValueAt(item, t)), null));
			if (isWritten && w.Time >= start && w.Time <= end)
				result.Add((w.Time, Convert.ToInt32(w.Value), null));
			return result;
		}

		/// <summary>Journal records: flags (value, extra data, size of the time delta), the first time whole, then deltas.</summary>
		static IEnumerable<byte[]> JournalRecords(List<(uint Time, int Value, byte[] Data)> records) => records.Select((x, i) => Bytes(r =>
		{
			uint d = i == 0 ? 0 : x.Time - records[i - 1].Time;
			int code = i == 0 || d < 0x100 ? 0 : d < 0x10000 ? 1 : d < 0x1000000 ? 2 : 3;
			r.Write((byte)(x.Value & 0x0F | (x.Data != null ? 0x20 : 0) | code << 6));
			if (i == 0) r.Write(x.Time);
			else if (code == 0) r.Write((byte)d);
			else if (code == 1) r.Write((ushort)d);
			else if (code == 2) { r.Write((byte)d); r.Write((ushort)(d >> 8)); }
			else r.Write(d);
			if (x.Data != null)
			{
				r.Write((byte)x.Data.Length);
				r.Write(x.Data);
			}
		}));

		/// <summary>WRITE_ITEMS / WRITE_PARAMS: keeps what can be written (writable items, template properties) and echoes it.</summary>
		byte[] Write(byte[] data, bool isParams)
		{
			using var reader = new BinaryReader(new MemoryStream(data));
			int ok = 0, failed = 0;
			var echo = Bytes(w =>
			{
				while (reader.BaseStream.Position < reader.BaseStream.Length)
				{
					int id = reader.ReadUInt16(), propertyId = isParams ? reader.ReadUInt16() : 0;
					var bytes = reader.ReadBytes(reader.ReadUInt16());
					var info = Config.Items.Find(id);
					var property = isParams ? info?.Template.FindProperty(propertyId)
						: info != null && info.IsWriteable && info.VarType != 0 ? new TDeviceExc.Property { RawVarType = info.VarType } : null;
					object value = null;
					try
					{
						value = property == null ? null : TItemsExc.Item.ReadPropertyValue(new BinaryReader(new MemoryStream(bytes)), property);
					}
					catch (EndOfStreamException)
					{
					}
					if (value == null)
					{
						failed++;
						continue;
					}
					var stored = Bytes(v => WriteValue(v, property.RawVarType, value));
					if (isParams)
					{
						properties[(id, propertyId)] = value;
						systemJournal.Add((Now, (int)TrfSystemJournalEvent.PropertyChange, Bytes(j => { j.Write((ushort)id); j.Write((ushort)propertyId); j.Write(stored); })));
					}
					else
						written[id] = (Now, value);
					ok++;
					w.Write((ushort)id);
					if (isParams)
						w.Write((ushort)propertyId);
					w.Write((ushort)stored.Length);
					w.Write(stored);
				}
			});
			if (isParams && ok > 0)
				BuildConfig();
			return new[] { (byte)(failed == 0 ? 0 : ok > 0 ? 1 : 2) }.Concat(echo).ToArray();
		}

		/// <summary>Moves the device clock (http-trf scgi/adjtime, the console) and notes it in the system journal.</summary>
		public void AdjustClock(int seconds)
		{
			lock (locker)
			{
				clockOffset += seconds;
				systemJournal.Add((Now, (int)TrfSystemJournalEvent.SystemTimeChange, BitConverter.GetBytes(Now)));
			}
		}

		/// <summary>A packet the device sends on its own (SOS flag): current values, or the last hour of its state journals.</summary>
		public byte[] SosPacket(bool journal)
		{
			lock (locker)
			{
				uint now = Now;
				return journal
					? Packets(CommandId.READ_JOURNAL, Journals(items.Where(x => x.Item.Id != 1).Select(x => x.Item.Id), now - 3600, now), FlagSos)
					: Packets(CommandId.READ_DATA, CurrentValues(), FlagSos);
			}
		}

		public override string ToString() => $"прибор {Model.Id}:{ConfigId}, элементов {items.Count}, часы {Time(Now):s}";
	}
}
