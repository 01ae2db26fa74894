/*
 * Кодек TRF. Все числа little-endian, строки - CP866 с нулем в конце, время - uint секунд от 1980-01-01 UTC (часы прибора, UTC).
 *
 * Пакет: заголовок 14 байт + данные.
 *   0 u32 DeviceId | 4 u16 ConfigId | 6 u32 TimeStamp | 10 u8 CommandId | 11 u8 флаги | 12 u16 длина данных | 14 данные
 *   флаги: 1 - последний пакет ответа (IsLast), 2 - SOS (послан прибором сам), 4 - ошибка (данные - текст ошибки).
 *   Ответ - пакеты с той же командой до пакета с флагом 1; данные большого ответа делятся на пакеты где угодно и склеиваются.
 *   Прибор молча игнорирует запрос, ненулевой DeviceId или ConfigId которого не равен его собственному; ответ несет
 *   идентификаторы прибора (на SET_DEVICEID - уже новый ConfigId). GETCFG_* посылаются с нулевыми идентификаторами.
 *   SOS: данные как у READ_DATA (текущие значения) или READ_JOURNAL (журналы) с флагом 2.
 *
 * Данные запросов:
 *   GETCFG_DEVICE, GETCFG_ITEMS, GETCFG_DATAORDER, READ_DATA, SET_DEVICEID - нет (новый ConfigId - в заголовке SET_DEVICEID).
 *   READ_STATISTIC / READ_JOURNAL: u32 начало, u32 конец, затем u16 id элементов до конца данных.
 *   WRITE_ITEMS: повторяется [u16 itemId, u16 n, n байт значения]; WRITE_PARAMS: [u16 itemId, u16 propertyId, u16 n, n байт].
 *   Значение: скаляр по типу без заголовка (TrfValueParser.Unparse), массив - u16 число, u16 0, u16 размер элемента, элементы.
 *
 * Данные ответов:
 *   GETCFG_DEVICE (шаблоны): u16 число шаблонов; шаблон: u16 id, u8 EuType, имя, u8 n + n имен состояний,
 *     u8 m + m свойств [u16 id свойства, u16 тип значения VARENUM].
 *   GETCFG_ITEMS (элементы): u8 есть данные HDA (0/1), u16 число элементов; элемент: u16 id, u16 parentId (= id у корня),
 *     u16 templateId, u16 тип текущего значения (0 - нет значения), u8 флаги (1 - запись разрешена, 2 - ведется журнал), имя,
 *     если есть данные HDA: u32 период статистики в секундах, u8 агрегаты (1 Total, 2 Float, 4 Mean, 8 StdDev, 16 Max,
 *       32 MaxTime, 64 Min, 128 MinTime), u8 k + k событий [u8 флаги (1 TotalTime, 2 Counter, 4 LocalTime), u8 уровень],
 *     u16 n + n байт значений свойств в порядке свойств шаблона (по их типам, как TrfReader.Read).
 *     Какие HDA-агрегаты есть у элемента, следует из этих полей (TItemsExc.Item); журнал элемента 1 - системный.
 *   GETCFG_DATAORDER: u16 id элементов - порядок текущих значений в READ_DATA.
 *   READ_DATA: значения элементов с текущим значением в порядке GETCFG_DATAORDER, каждое по своему типу (TrfReader.Read).
 *   READ_STATISTIC: [u16 itemId, u16 n, n байт записей StatisticRecord]; READ_JOURNAL: [u16 itemId, u16 n, записи JournalRecord].
 *   WRITE_ITEMS / WRITE_PARAMS: u8 итог (0 - записано, 1 - записано частично, иначе код отказа), затем записанные
 *     элементы в раскладке запроса с их новыми значениями.
 *   Ответ с флагом ошибки: текст ошибки.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Dormevan.LPort.Protocol;
using TorteBex.Library;

namespace Dormevan.LPort.Trf
{
	/// <summary>
	/// Упаковка и разбор пакетов TRF; раскладка - в комментарии в начале файла.
	/// </summary>
	public static class LPortTrfParser
	{
		const int HeaderSize = 14;
		const int CommandOffset = 10;
		const int FlagLast = 1, FlagSos = 2, FlagError = 4;

		public static readonly DateTime Praktika_MinTime = TrfReader.ToDateTime(0);
		public static readonly DateTime Praktika_MaxTime = TrfReader.ToDateTime(uint.MaxValue);

		static LPortTrfParser()
		{
			// Without this provider Encoding.GetEncoding(866) throws on .NET Core and later, so
			// the device error text in CheckResponseValid could not be decoded.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		/// <summary>
		/// Clamped to the range the u32 device clock can hold, so times before 1980 go out as 0 and
		/// times past the end go out as uint.MaxValue.
		/// </summary>
		public static uint ToPraktikaTime(DateTime time) =>
			TrfReader.FromDateTime(time < Praktika_MinTime ? Praktika_MinTime : time > Praktika_MaxTime ? Praktika_MaxTime : time);

		#region Пакеты

		public static byte[] UnparsePacket(Packet packet)
		{
			var data = packet.Data ?? Array.Empty<byte>();
			// The data length field in the header is u16.
			if (data.Length > ushort.MaxValue)
				throw new Exception($"Слишком длинный пакет TRF ({data.Length} байт)");
			var result = new byte[HeaderSize + data.Length];
			BitConverter.GetBytes((uint)packet.DeviceId).CopyTo(result, 0);
			BitConverter.GetBytes((ushort)packet.ConfigId).CopyTo(result, 4);
			BitConverter.GetBytes(ToPraktikaTime(packet.TimeStamp)).CopyTo(result, 6);
			result[CommandOffset] = (byte)packet.CommandId;
			// Only the last-packet flag is ever sent; SOS and error are flags the device sets.
			result[11] = (byte)(packet.IsLast ? FlagLast : 0);
			BitConverter.GetBytes((ushort)data.Length).CopyTo(result, 12);
			data.CopyTo(result, HeaderSize);
			return result;
		}

		/// <summary>
		/// Lazy: an incomplete packet throws only when enumeration reaches it, so earlier packets
		/// have already been yielded. Null data yields nothing.
		/// </summary>
		static IEnumerable<(Packet Packet, int Flags)> Split(byte[] data)
		{
			int pos = 0;
			while (data != null && pos < data.Length)
			{
				// Because of the short-circuit, the length at pos + 12 is read only after a whole
				// header is known to be there.
				if (data.Length - pos < HeaderSize || data.Length - pos < HeaderSize + BitConverter.ToUInt16(data, pos + 12))
					throw new Exception($"Неполный пакет TRF в ответе (смещение {pos}, всего {data.Length} байт)");
				int length = BitConverter.ToUInt16(data, pos + 12), flags = data[pos + 11];
				var packet = new Packet((int)BitConverter.ToUInt32(data, pos), BitConverter.ToUInt16(data, pos + 4),
					TrfReader.ToDateTime(BitConverter.ToUInt32(data, pos + 6)), (CommandId)data[pos + CommandOffset], data.Skip(pos + HeaderSize).Take(length).ToArray())
					{ IsLast = (flags & FlagLast) != 0 };
				yield return (packet, flags);
				pos += HeaderSize + length;
			}
		}

		public static Packet[] ParseResponse(byte[] data) => Split(data).Select(x => x.Packet).ToArray();

		/// <summary>
		/// Данные всех пакетов с указанными командами подряд.
		/// </summary>
		static byte[] DataOf(byte[] response, params CommandId[] commands) =>
			ParseResponse(response).Where(p => commands.Contains(p.CommandId)).SelectMany(p => p.Data).ToArray();

		/// <summary>
		/// The time comes from the first packet header only.
		/// </summary>
		public static DateTime? ParseResponseTimeStamp(byte[] data) =>
			data == null || data.Length < HeaderSize ? null : TrfReader.ToDateTime(BitConverter.ToUInt32(data, 6));

		public static void CheckPacketCommandId(Packet packet, CommandId commandId)
		{
			if (packet.CommandId != commandId)
				throw new Exception($"Ожидался пакет {commandId}, а пришел {packet.CommandId}");
		}

		/// <summary>
		/// Читает пакеты одного ответа до последнего; при ошибке возвращает уже прочитанные целые пакеты (или null) и ошибку.
		/// </summary>
		public static byte[] ReadPacket(Stream stream, out Exception error, ref bool isSos)
		{
			error = null;
			var result = new MemoryStream();
			try
			{
				while (true)
				{
					var header = BinReader.ReadBytes(stream, HeaderSize);
					int length = BitConverter.ToUInt16(header, 12);
					// Zero-length data is not read from the stream.
					var data = length > 0 ? BinReader.ReadBytes(stream, length) : Array.Empty<byte>();
					result.Write(header, 0, header.Length);
					result.Write(data, 0, data.Length);
					// Overwritten by every packet, so after the loop it reflects the last packet
					// read.
					isSos = (header[11] & FlagSos) != 0;
					if ((header[11] & FlagLast) != 0)
						break;
				}
			}
			catch (Exception ex)
			{
				// таймаут сокета приходит как IOException: BinaryTrfProtocol ждет TimeoutException
				error = ex is IOException && ex.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut }
					? new TimeoutException(ex.Message, ex) : ex;
			}
			// Null when not even one whole packet was read.
			return result.Length > 0 ? result.ToArray() : null;
		}

		public static byte[] ReadPacket(Stream stream, out bool isSos)
		{
			isSos = false;
			var result = ReadPacket(stream, out Exception error, ref isSos);
			if (error != null)
				throw error;
			return result;
		}

		/// <summary>
		/// Пакет послан прибором сам (SOS) или отвечает не на этот запрос.
		/// </summary>
		public static bool IsSosData(byte[] response, byte[] request)
		{
			if (response == null || response.Length < HeaderSize)
				return false;
			// A response to a different command counts as unsolicited too, because the device may
			// push SOS data between a request and its answer.
			return (response[11] & FlagSos) != 0 || request != null && request.Length > CommandOffset && response[CommandOffset] != request[CommandOffset];
		}

		public static void CheckResponseValid(byte[] response, byte[] request)
		{
			if (response == null || response.Length == 0)
				throw new Exception("Нет ответа от прибора");
			var req = ParseResponse(request)[0];
			foreach (var (packet, flags) in Split(response))
			{
				// The command is checked before the error flag, so error text is decoded only from
				// a packet of the expected command.
				CheckPacketCommandId(packet, req.CommandId);
				if ((flags & FlagError) != 0)
					throw new Exception($"Прибор вернул ошибку на {req.CommandId}: {Encoding.GetEncoding(866).GetString(packet.Data).TrimEnd('\0')}");
				// A zero identifier in the request matches any device, as with the GETCFG
				// requests.
				if (req.DeviceId != 0 && packet.DeviceId != req.DeviceId || req.ConfigId != 0 && packet.ConfigId != req.ConfigId)
					throw new Exception($"Ответ от прибора {packet.DeviceId}:{packet.ConfigId}, а запрос к {req.DeviceId}:{req.ConfigId}");
			}
		}

		static byte[] Request(int deviceId, int configId, CommandId commandId, byte[] data = null) =>
			UnparsePacket(new Packet(deviceId, configId, DateTime.UtcNow, commandId, data) { IsLast = true });

		static byte[] Write(Action<BinaryWriter> write)
		{
			using var stream = new MemoryStream();
			// The writer is disposed here to flush it; MemoryStream.ToArray still works after the
			// stream is closed.
			using (var writer = new BinaryWriter(stream))
				write(writer);
			return stream.ToArray();
		}

		#endregion

		#region Конфигурация

		public static byte[][] UnparseConfigRequest() => new[]
		{
			Request(0, 0, CommandId.GETCFG_DEVICE),
			Request(0, 0, CommandId.GETCFG_ITEMS),
			Request(0, 0, CommandId.GETCFG_DATAORDER),
		};

		public static byte[] GetItemOrderBytes(int[] itemOrder) =>
			Write(w => { foreach (var id in itemOrder ?? Array.Empty<int>()) w.Write((ushort)id); });

		/// <summary>
		/// Идентификаторы и время берутся из первого пакета ответа.
		/// </summary>
		public static DeviceConfiguration ParseConfigResponse(byte[] data)
		{
			var packets = ParseResponse(data);
			if (packets.Length == 0)
				throw new Exception("Пустой ответ на запрос конфигурации");
			var order = DataOf(data, CommandId.GETCFG_DATAORDER);
			// An odd trailing byte is ignored; e.g. 7 bytes give 3 ids.
			var itemOrder = Enumerable.Range(0, order.Length / 2).Select(i => (int)BitConverter.ToUInt16(order, i * 2)).ToArray();
			// Data of the base and _EX commands is concatenated in packet order.
			return new DeviceConfiguration(DataOf(data, CommandId.GETCFG_DEVICE, CommandId.GETCFG_DEVICE_EX), DataOf(data, CommandId.GETCFG_ITEMS, CommandId.GETCFG_ITEMS_EX),
				itemOrder, packets[0].DeviceId, packets[0].ConfigId, packets[0].TimeStamp);
		}

		public static void CheckDeviceIds(DeviceConfiguration newConfig, DeviceConfiguration oldConfig)
		{
			if (newConfig.DeviceId != oldConfig.DeviceId || newConfig.ConfigId != oldConfig.ConfigId)
				throw new Exception($"Изменились идентификаторы прибора. Были {oldConfig.DeviceId}:{oldConfig.ConfigId}, стали {newConfig.DeviceId}:{newConfig.ConfigId}");
		}

		#endregion

		#region Текущие значения

		public static byte[][] UnparseDaRequest(int deviceId, int configId) => new[] { Request(deviceId, configId, CommandId.READ_DATA) };

		public static DaResponse ParseDaResponse(byte[] data, DeviceConfiguration deviceConfig, IDictionary<string, BlockTemplateStorage> blockTemplates)
		{
			var values = new List<DaItemValue>();
			using var reader = new BinaryReader(new MemoryStream(DataOf(data, CommandId.READ_DATA, CommandId.READ_DATA_EX)));
			foreach (var itemId in deviceConfig.ItemOrder ?? Array.Empty<int>())
			{
				var item = deviceConfig.Items.Find(itemId);
				// Items without a current value have no bytes in READ_DATA, so skipping them keeps
				// the reader aligned.
				if (item == null || !item.IsDaValuePresent())
					continue;
				// A shorter response gives fewer values rather than an error.
				if (reader.BaseStream.Position >= reader.BaseStream.Length)
					break;
				var value = TrfReader.Read(reader, TrfReader.ElementVarType(item.VarType), TrfReader.IsArray(item.VarType));
				values.Add(new DaItemValue { Id = LPortTrfConfigTreeGenerator.MakeDaItemId(item.Id), Value = LPortTrfValueConverter.ConvertItemValue(item, value) });
				// Children are read only for a block whose value came back as bytes and whose
				// template is found by its lower-cased name.
				var blockTemplate = item.Template.EuType == EuType.Block && value is byte[] && blockTemplates != null
					? blockTemplates.FindObject(item.Template.Name.ToLowerInvariant()) : null;
				foreach (var child in blockTemplate?.Items ?? Array.Empty<BlockTemplateItemStorage>())
				{
					// A child that fails to read is traced, and the other children and items still
					// get their values.
					try
					{
						values.Add(new DaItemValue { Id = LPortTrfConfigTreeGenerator.MakeDaBlockChildItemId(item.Id, child.Name), Value = LPortTrfValueConverter.ConvertToString(GetBlockChildItemValue((byte[])value, child)) });
					}
					catch (Exception ex)
					{
						TraceHlp2.WriteException(new Exception($"Не удалось получить '{child.Name}' из блока элемента {item.Id}", ex));
					}
				}
			}
			// DateTime.MinValue when the response is too short to hold a header.
			return new DaResponse { TimeStamp = ParseResponseTimeStamp(data) ?? DateTime.MinValue, ItemValues = values.ToArray() };
		}

		/// <summary>
		/// Поле блока: адрес и размер в битах от начала блока, младший бит первым.
		/// </summary>
		public static object GetBlockChildItemValue(byte[] data, BlockTemplateItemStorage item)
		{
			// Float, TDateTime and ByteArray use only the byte part of the address; Bool, Int and
			// UInt use the full bit address.
			int at = item.Address.Byte, bits = item.Size.TotalBits;
			switch (item.ValueType)
			{
				case BlockTemplateValueType.Float:
					// A 64-bit field is a double; any other size is read as a 4-byte float.
					return bits == 64 ? BitConverter.ToDouble(data, at) : (double)BitConverter.ToSingle(data, at);
				case BlockTemplateValueType.TDateTime:
					return bits == 64 ? DateTime.FromOADate(BitConverter.ToDouble(data, at)) : TrfReader.ToDateTime(BitConverter.ToUInt32(data, at));
				case BlockTemplateValueType.ByteArray:
					// размер 0 - до конца данных, иначе u16 длина и байты
					return bits == 0 ? data.Skip(at).ToArray() : new ArraySegment<byte>(data, at + 2, BitConverter.ToUInt16(data, at)).ToArray();
				case BlockTemplateValueType.Bool:
					return GetBits(data, item.Address.TotalBits, bits) != 0;
				case BlockTemplateValueType.Int:
					{
						var v = GetBits(data, item.Address.TotalBits, bits);
						// Sign extension of a field narrower than 64 bits, e.g. bits = 4 and raw
						// 0b1100 (12): the top bit is set, the upper 60 bits are filled with ones,
						// and the result is -4.
						if (bits < 64 && ((v >> (bits - 1)) & 1) != 0)
							v |= ulong.MaxValue << bits;
						// Fields up to 32 bits come back as int and wider ones as long, so callers
						// get different boxed types by field size.
						return bits <= 32 ? (object)(int)(long)v : (long)v;
					}
				case BlockTemplateValueType.UInt:
					{
						var v = GetBits(data, item.Address.TotalBits, bits);
						// Each width gets the narrowest signed type that holds it; only a 32-bit
						// field gives uint and only a 64-bit one gives ulong.
						return bits <= 31 ? (int)v : bits == 32 ? (uint)v : bits <= 63 ? (long)v : (object)v;
					}
				default:
					throw new Exception($"Неизвестный тип поля блока {item.ValueType}");
			}
		}

		/// <summary>
		/// Bit i of the result is bit (start + i) of the data, counted from the low bit of each
		/// byte. For example, start = 10 and count = 3 read bits 2..4 of data[1]; count must not
		/// exceed 64.
		/// </summary>
		static ulong GetBits(byte[] data, int start, int count)
		{
			ulong result = 0;
			for (int i = 0; i < count; i++)
				if (((data[(start + i) >> 3] >> ((start + i) & 7)) & 1) != 0)
					result |= 1UL << i;
			return result;
		}

		#endregion

		#region Архивы

		public static byte[][] UnparseHdaRequest(int deviceId, int configId, HdaDataKind kind, DateTime startTime, DateTime endTime, int[] itemIds) =>
			new[]
			{
				Request(deviceId, configId, kind == HdaDataKind.Journal ? CommandId.READ_JOURNAL : CommandId.READ_STATISTIC, Write(w =>
				{
					w.Write(ToPraktikaTime(startTime));
					w.Write(ToPraktikaTime(endTime));
					// itemIds must not be null; each id is written as u16.
					foreach (var id in itemIds)
						w.Write((ushort)id);
				}))
			};

		public static HdaRecord[] ParseHdaStatResponse(byte[] data, DeviceConfiguration deviceConfig)
		{
			var errors = new ArrayList();
			var records = new List<HdaRecord>();
			using var reader = new BinaryReader(new MemoryStream(DataOf(data, CommandId.READ_STATISTIC)));
			// Reading stops at the first error, and that error is then thrown, so no partial
			// result comes back.
			while (reader.BaseStream.Position < reader.BaseStream.Length && errors.Count == 0)
			{
				var statItem = StatisticItem.Read(reader, deviceConfig.Items, TimeSpan.Zero, errors);
				var item = statItem.DeviceItem;
				// Only non-journal aggregates that the item computes produce records.
				var aggregates = AggregateSupport.OldAggregateDescriptions.Select(d => d.Id)
					.Where(a => !AggregateSupport.IsJournalAggregate(a) && item.IsStatAggregateCalculate(a)).ToArray();
				foreach (var record in statItem.Records)
					foreach (var aggregate in aggregates)
						records.Add(new HdaRecord(LPortTrfConfigTreeGenerator.MakeHdaItemId(item.Id, aggregate), record.Time,
							LPortTrfValueConverter.ConvertHdaItemValue(item, aggregate, record.GetAggregateValue(aggregate, ((int)aggregate - 5300) % 20)),
							record.IsAggregateValueGood(aggregate) ? 192 : 0));
			}
			if (errors.Count > 0)
				throw (Exception)errors[0];
			return records.ToArray();
		}

		internal static JournalItem[] PreParseHdaJournalResponse(byte[] data, DeviceConfiguration deviceConfig)
		{
			var errors = new ArrayList();
			var items = JournalItem.ReadAll(DataOf(data, CommandId.READ_JOURNAL), TimeSpan.Zero, errors);
			if (errors.Count > 0)
				throw (Exception)errors[0];
			return items;
		}

		public static HdaRecord[] ParseHdaJournalResponse(byte[] data, DeviceConfiguration deviceConfig)
		{
			var records = new List<HdaRecord>();
			foreach (var journal in PreParseHdaJournalResponse(data, deviceConfig))
			{
				var item = deviceConfig.Items.Find(journal.ItemId);
				// A journal for an item missing from the configuration is skipped, not treated as
				// fatal.
				if (item == null)
				{
					TraceHlp2.Write("Журнал для неизвестного элемента {0} пропущен", journal.ItemId);
					continue;
				}
				foreach (var aggregate in AggregateSupport.AggregateDescriptions.Select(d => d.Id).Where(a => AggregateSupport.IsJournalAggregate(a) && item.IsJournalAggregateCalculate(a)))
				{
					// агрегат, который не вычислить (например, нет свойств-пределов), не мешает остальным
					try
					{
						records.AddRange(journal.Records.Select(record => new HdaRecord(LPortTrfConfigTreeGenerator.MakeHdaItemId(item.Id, aggregate), record.Time,
							LPortTrfValueConverter.ConvertHdaItemValue(item, aggregate, record.GetAggregateValue(aggregate, item, deviceConfig)))).ToList());
					}
					catch (Exception ex)
					{
						TraceHlp2.WriteException(new Exception($"Не удалось разобрать журнал {LPortTrfConfigTreeGenerator.MakeHdaItemId(item.Id, aggregate)}", ex));
					}
				}
			}
			return records.ToArray();
		}

		#endregion

		#region Запись

		public static byte[][] UnparseWriteItemsRequest(int deviceId, int configId, TrfItemValue[] itemValues, DeviceConfiguration deviceConfig) =>
			new[]
			{
				Request(deviceId, configId, CommandId.WRITE_ITEMS, Write(w =>
				{
					foreach (var itemValue in itemValues)
					{
						// An unknown item throws before any bytes are returned, so a request is
						// never built from part of the values.
						var item = deviceConfig.Items.Find(itemValue.ItemId) ?? throw new Exception("В конфигурации не найден итем с id = " + itemValue.ItemId);
						var bytes = TrfValueParser.Unparse(itemValue.Value, item.VarType);
						w.Write((ushort)itemValue.ItemId);
						// The u16 length prefix lets the device skip a value whose type it reads
						// differently.
						w.Write((ushort)bytes.Length);
						w.Write(bytes);
					}
				}))
			};

		public static byte[][] UnparseWriteItemParamsRequest(int deviceId, int configId, TrfItemParamValue[] itemParamValues, DeviceConfiguration deviceConfig) =>
			new[]
			{
				Request(deviceId, configId, CommandId.WRITE_PARAMS, Write(w =>
				{
					foreach (var paramValue in itemParamValues)
					{
						var item = deviceConfig.Items.Find(paramValue.ItemId) ?? throw new Exception("В конфигурации не найден итем с id = " + paramValue.ItemId);
						var property = item.Template.FindProperty(paramValue.ParamId)
							?? throw new Exception(string.Format("В конфигурации для итема {0} не найдено свойство с id = {1}", paramValue.ItemId, paramValue.ParamId));
						var bytes = TrfValueParser.Unparse(paramValue.Value, property.RawVarType);
						w.Write((ushort)paramValue.ItemId);
						w.Write((ushort)paramValue.ParamId);
						w.Write((ushort)bytes.Length);
						w.Write(bytes);
					}
				}))
			};

		/// <summary>
		/// Записанные элементы (свойства) с новыми значениями; error - итог записи, null если записано все.
		/// </summary>
		public static Item[] ParseWriteItemsOrParamsResponse(byte[] data, bool isProperty, DeviceConfiguration deviceConfig, out ErrorResult error)
		{
			using var reader = new BinaryReader(new MemoryStream(DataOf(data, isProperty ? CommandId.WRITE_PARAMS : CommandId.WRITE_ITEMS)));
			// The status byte always comes first; empty data throws EndOfStreamException here.
			int status = reader.ReadByte();
			error = status == 0 ? null
				: status == 1 ? new ErrorResult { Code = "PartialWrite", Text = "Записаны не все значения" }
				: new ErrorResult { Code = ErrorResult.WriteFailed.Code, Text = $"{ErrorResult.WriteFailed.Text} (код прибора {status})" };
			var items = new List<Item>();
			while (reader.BaseStream.Position < reader.BaseStream.Length)
			{
				int itemId = reader.ReadUInt16();
				int? propertyId = isProperty ? reader.ReadUInt16() : null;
				// Each value is read from its own stream limited to its n bytes, so a misread
				// value cannot shift the entries after it.
				using var valueReader = new BinaryReader(new MemoryStream(reader.ReadBytes(reader.ReadUInt16())));
				// An unknown item in the response throws and drops all entries after it.
				var item = deviceConfig.Items.Find(itemId) ?? throw new Exception("В ответе на запись неизвестный итем с id = " + itemId);
				if (propertyId != null)
				{
					var property = item.Template.FindProperty(propertyId.Value) ?? throw new Exception($"В ответе на запись неизвестное свойство {propertyId} итема {itemId}");
					items.Add(new Item { Id = LPortTrfConfigTreeGenerator.MakePropertyId(itemId, propertyId.Value), Kind = ItemKind.Property,
						Value = LPortTrfValueConverter.ConvertPropertyValue(item, property, TItemsExc.Item.ReadPropertyValue(valueReader, property)) });
				}
				else
					items.Add(new Item { Id = LPortTrfConfigTreeGenerator.MakeDaItemId(itemId), Kind = ItemKind.Da,
						Value = LPortTrfValueConverter.ConvertItemValue(item, TrfReader.Read(valueReader, TrfReader.ElementVarType(item.VarType), TrfReader.IsArray(item.VarType))) });
			}
			return items.ToArray();
		}

		#endregion
	}
}
