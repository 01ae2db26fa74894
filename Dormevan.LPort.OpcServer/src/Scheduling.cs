using TorteBex.Library;
using TorteBex.Library.Calculations;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.LPort.Protocol;
using Dormevan.Opc;
using System.Linq;
using System;

namespace Dormevan.LPort.OpcServer
{
	/// <summary>
	/// Структура для чтения ресурсов для запроса чтения данных DA
	/// </summary>
	class DaReadItemRequest
	{
		/// <summary>
		/// Элемент.
		/// </summary>
		public readonly IItem Item;
		/// <summary>
		/// Callback, который будет вызван при получении данных.
		/// </summary>
		public readonly AsyncReadCallback Callback;

		/// <summary>
		/// Конструктор.
		/// </summary>
		public DaReadItemRequest(IItem item, AsyncReadCallback callback)
		{
			this.Item = item;
			this.Callback = callback;
		}
	}

	/// <summary>
	/// Структура для запроса записи данных DA
	/// </summary>
	class DaWriteItemRequest
	{
		/// <summary>
		/// Элемент.
		/// </summary>
		public readonly IItem Item;
		/// <summary>
		/// Значение для записи.
		/// </summary>
		public readonly string Value;
		/// <summary>
		/// Callback, который будет вызван при записи данных.
		/// </summary>
		public readonly AsyncWriteCallback Callback;

		/// <summary>
		/// Конструктор.
		/// </summary>
		public DaWriteItemRequest(IItem item, string value, AsyncWriteCallback callback)
		{
			this.Item = item;
			this.Callback = callback;
			this.Value = value;
		}
	}

	/// <summary>
	/// Структура для чтения ресурсов для запроса чтения данных HDA
	/// </summary>
	class ServerHdaItemRequest
	{
		/// <summary>
		/// Элемент.
		/// </summary>
		public readonly IItem Item;
		/// <summary>
		/// Начальное время чтения.
		/// </summary>
		public readonly DateTime StartTime;
		/// <summary>
		/// Конечное время чтения.
		/// </summary>
		public readonly DateTime EndTime;
		/// <summary>
		/// Callback, который будет вызван при получении данных.
		/// </summary>
		public readonly AsyncReadHistoryCallback Callback;

		public ServerHdaItemRequest(IItem item, DateTime startTime, DateTime endTime, AsyncReadHistoryCallback callback)
		{
			this.Item = item;
			this.StartTime = startTime;
			this.EndTime = endTime;
			// A null callback is replaced by a no-op, so Callback can always be invoked without a
			// null check.
			this.Callback = callback == null ? NullCallback : callback;
		}

		/// <summary>
		/// One shared no-op instance serves every request created without a callback.
		/// </summary>
		static readonly AsyncReadHistoryCallback NullCallback = (a, d) => { };
	}

	/// <summary>
	/// ItemAdvising обертка для DaItem
	/// </summary>
	class DaItemAdvisingWrapper : IItemAdvising
	{
		Opc.DaItem daItem;
		DateTime startTime;

		public DaItemAdvisingWrapper(Opc.DaItem daItem, DateTime startTime)
		{
			this.daItem = daItem;
			this.startTime = startTime;
		}

		public DateTime StartTime { get { return startTime; } }
		/// <summary>
		/// The interval is read from the group on every access, so group rate changes apply
		/// immediately.
		/// </summary>
		public TimeSpan UpdateInterval { get { return daItem.Group.UpdateRate; } }

		public DateTime? LastReturnedValueTime
		{
			get
			{
				// Read once, so the null check, quality check and timestamp all use the same
				// value.
				var lastValue = daItem.LastValue;
				if (lastValue == null)
					return null;
				// A bad-quality value counts as no value, so LastStartTime falls back to the
				// subscription start.
				if (lastValue.Quality == OpcQuality.Bad)
					return null;
				return lastValue.TimeStamp;
			}
		}

		/// <summary>
		/// Without a good last value, polling resumes from the subscription start time.
		/// </summary>
		public DateTime LastStartTime { get { return LastReturnedValueTime ?? startTime; } }

		public void OnDataChange(OpcValue[] values, Exception error)
		{
			// Only the newest value of a batch reaches the DA item; an empty batch is ignored.
			if (values.Length != 0)
				daItem.OnData(values.Last());
		}

		public override bool Equals(object obj)
		{
			var other = obj as DaItemAdvisingWrapper;
			// Equality follows the wrapped item, so two wrappers of the same item count as one
			// subscription.
			return other != null && object.Equals(other.daItem, this.daItem);
		}
		public override int GetHashCode()
		{
			// A null item hashes to 0. Equals also treats two null-wrapping wrappers as equal.
			if (daItem == null)
				return 0;
			return daItem.GetHashCode();
		}
	}

	/// <summary>
	/// ItemAdvising обертка для HdaItem{T}
	/// </summary>
	class HdaItemAdvisingWrapper : IItemAdvising
	{
		HdaItemAdvising hdaAdvising;

		public HdaItemAdvisingWrapper(HdaItemAdvising hdaAdvising)
		{
			this.hdaAdvising = hdaAdvising;
		}

		public DateTime StartTime { get { return hdaAdvising.StartTime; } }
		public TimeSpan UpdateInterval { get { return hdaAdvising.UpdateInterval; } }
		public DateTime? LastReturnedValueTime { get { return hdaAdvising.LastReturnedValueTime; } }
		public DateTime LastStartTime { get { return hdaAdvising.LastStartTime; } }

		public void OnDataChange(OpcValue[] values, Exception error)
		{
			hdaAdvising.OnDataChange(values, error);
		}

		public override bool Equals(object obj)
		{
			var other = obj as HdaItemAdvisingWrapper;
			return other != null && object.Equals(other.hdaAdvising, this.hdaAdvising);
		}
		public override int GetHashCode()
		{
			if (this.hdaAdvising == null)
				return 0;
			return this.hdaAdvising.GetHashCode();
		}
	}

	/// <summary>
	/// Состояние DaItemAdvising загругленное на границу интервала.
	/// </summary>
	class DaItemAdvisingState
	{
		/// <summary>
		/// Устройство.
		/// </summary>
		public readonly LPortDeviceState Device;
		/// <summary>
		/// Элемент.
		/// </summary>
		public readonly IItem Item;
		/// <summary>
		/// Advising.
		/// </summary>
		public readonly Opc.DaItem Advising;

		/// <summary>
		/// Starts at construction time, so the first read waits for the first interval boundary
		/// after creation.
		/// </summary>
		private DateTime lastOnDataTime = DateTime.UtcNow;

		/// <summary>
		/// lastOnDataTime is set when the state is created, before the constructor body runs.
		/// </summary>
		public DaItemAdvisingState(LPortDeviceState device, IItem item, Opc.DaItem advising)
		{
			this.Device = device;
			this.Item = item;
			this.Advising = advising;
		}

		public bool IsReadyToRead(DateTime currentTime)
		{
			// A null update rate means no scheduled reads: IsReadyToRead is false and
			// GetNextReadTime is null.
			var updateRate = Advising.UpdateRate;
			if (updateRate == null)
				return false;
			// A zero rate has no boundary, as in GetNextReadTime.
			if (updateRate.Value == TimeSpan.Zero)
				return false;
			// The grid is anchored at the group creation time, not at midnight.
			var anchor = Advising.Group.CreateTime;
			var delta = currentTime - anchor;
			// Ready once the last data arrived before the most recent boundary of the group grid
			// anchored at the group creation time, e.g. rate 10s, created 12:00:00, now 12:00:25
			// gives boundary 12:00:20.
			return lastOnDataTime < anchor + delta.AlignLow(updateRate.Value);
		}

		public DateTime? GetNextReadTime()
		{
			var updateRate = Advising.UpdateRate;
			if (updateRate == null)
				return null;
			// A zero rate has no next boundary, and aligning to a zero span is avoided.
			if (updateRate.Value == TimeSpan.Zero)
				return null;
			var anchor = Advising.Group.CreateTime;
			var delta = lastOnDataTime - anchor;
			// Next boundary after the last data, on the same grid as IsReadyToRead.
			return anchor + delta.AlignUp(updateRate.Value);
		}

		public void OnData(OpcValue opcValue, Exception error)
		{
			if (opcValue != null)
			{
				Advising.OnData(opcValue);

				// Only non-null values move the read time, so a failed read is retried at the next
				// check.
				lastOnDataTime = DateTime.UtcNow;
			}

		}
	}

	/// <summary>
	/// Состояние IItemAdvising загругленное на границу интервала.
	/// </summary>
	class HdaAdvisingState
	{
		/// <summary>
		/// Устройство.
		/// </summary>
		public readonly LPortDeviceState Device;
		/// <summary>
		/// Элемент.
		/// </summary>
		public readonly IItem Item;
		/// <summary>
		/// Advising.
		/// </summary>
		public readonly IItemAdvising Advising;

		/// <summary>
		/// These counters and the partial flag are guarded by locker.
		/// </summary>
		int callsCount = 0;
		int failedCallsCount = 0;
		bool isPartialResponse = false;
		internal bool InstaSubscription = false;

		// https://dev.opcfoundation.org/wiki/HDA_Part_4_-_Basic_Historian_Configuration
		// We might take for example a deviceUpdateAmount of 1 and a deviceUpdateAmount of 0. In this case we would update data once per hour only exactly at the beginning of the hour. Using an update shift of 0 seconds, the full hour would be represented by the update. Using an update shift of 30 seconds, the second half hour of the previous hour would be represented by the corresponding update.

		static readonly TimeSpan deviceDataUpdateInterval = TimeSpan.FromHours(1); // 1h
		static readonly TimeSpan deviceDataUpdateShift = TimeSpan.FromMinutes(1); // 1m

		readonly object locker = new object();

		public HdaAdvisingState(LPortDeviceState device, IItem item, IItemAdvising advising)
		{
			this.Device = device;
			this.Item = item;
			this.Advising = advising;
		}

		/// <summary>
		/// Новый?
		/// </summary>
		public bool IsNew
		{
			get { lock (locker) return callsCount == 0; }
		}

		/// <summary>
		/// Был ли хоть раз частичный ответ?
		/// </summary>
		public bool IsPartialResponse
		{
			get { lock (locker) return isPartialResponse; }
		}

		/// <summary>
		/// Готов ли читаться?
		/// </summary>
		/// <returns></returns>
		public bool IsReadyToRead(DateTime currentTime)
		{
			// Device clock is used when known, so boundaries match what the device considers
			// elapsed.
			var deviceTime = Device.CurrentDeviceTime(currentTime).OrDefault(currentTime);

			// Update parameters are fetched on every call, so changed device settings take effect
			// at the next check.
			var updateParameters = Device.GetItemUpdateParameters(Item);

			// Last completed device interval, shifted by UpdateShift; e.g. anchor 00:00, interval
			// 1h, shift 1m, device time 10:30 gives 10:00.
			var time = updateParameters.UpdateAnchorTime + (deviceTime - updateParameters.UpdateShift - updateParameters.UpdateAnchorTime).AlignLow(updateParameters.UpdateInterval);

			// delta stays null when nothing has been returned yet. For example, boundary 10:00 and
			// last value 09:00 give delta 1h, which is ready when the subscription interval is 1h
			// or less.
			TimeSpan? delta = null;
			var lastReturnedValueTime = Advising.LastReturnedValueTime;
			if (lastReturnedValueTime != null) delta = time - lastReturnedValueTime.Value;

			// Read when that boundary is at least one subscription interval past the last returned
			// value.
			if ((delta ?? TimeSpan.Zero) > TimeSpan.Zero
				&& (delta ?? TimeSpan.MaxValue) >= Advising.UpdateInterval)
				return true;

			// With nothing returned yet, read once the boundary reaches the subscription start.
			if (delta == null) 
				return time >= Advising.StartTime;
			
			// The boundary has not moved at least one subscription interval past the last value.
			return false;
		}

		private static DateTime TAlignUp(DateTime dt, TimeSpan span)
		{
			// For example, in a UTC+3 zone, 22:00 UTC is 01:00 local, so the result is 21:00 UTC
			// of the next day. At exactly local midnight (21:00 UTC) dt is returned unchanged.
			if (span == TimeSpan.FromHours(24)) // день нам надо выравнивать по локальной полуночи, а не по UTC полуночи
			{
				var localTimeOfDay = dt.ToLocalTime().TimeOfDay;
				return dt - localTimeOfDay + TimeSpan.FromDays(localTimeOfDay.Ticks == 0 ? 0 : 1);
			}

			// A zero span leaves the time unchanged instead of aligning to zero.
			if (span.Ticks == 0)
				return dt;

			return dt.AlignUp(span);
		}
		private static DateTime TAlignLow(DateTime dt, TimeSpan span)
		{
			if (span == TimeSpan.FromHours(24)) // день нам надо выравнивать по локальной полуночи, а не по UTC полуночи
			{
				var localTimeOfDay = dt.ToLocalTime().TimeOfDay;
				// For example, in UTC+3, 22:00 UTC (01:00 local) aligns down to 21:00 UTC, the
				// local midnight.
				return dt - localTimeOfDay;
			}

			// A zero span leaves the time unchanged.
			if (span.Ticks == 0)
				return dt;

			return dt.AlignLow(span);
		}

		/// <summary>
		/// Возвращает время, когда должно читаться
		/// </summary>
		public DateTime? GetNextReadTime()
		{
			var updateParameters = Device.GetItemUpdateParameters(Item);

			// A zero interval is only logged. The calculation continues, and the alignment helpers
			// then leave times unchanged, so the first read falls at start time plus the shift.
			if (updateParameters.UpdateInterval.Ticks == 0)
				TraceHlp2.AddMessage("Zero UpdateInterval: {0} {1}", Item.Id, Item.Name);

			DateTime result;

			var lastReturnedValueTime = Advising.LastReturnedValueTime;

			// A null LastReturnedValueTime means no good value has been returned yet.
			if (lastReturnedValueTime == null)
			{
				// первый самый запрос
				var startTime = Advising.StartTime;

				// First request: next interval boundary at or after the subscription start, plus
				// the shift.
				result = TAlignUp(updateParameters.UpdateAnchorTime + (startTime - updateParameters.UpdateAnchorTime), updateParameters.UpdateInterval) + updateParameters.UpdateShift;
			}
			else
			{
				// как часто нам нужно данные
				if (Advising.UpdateInterval > TimeSpan.Zero)
				{
					// если нам нужные данные дискретно, то мы по факту должны читать интервалы, которые еще предстоит получить

					// для случая с опросами раз в час в 10:32-10:34 вернется то же+1час, т.к. мы читаем не данные, а интервалы для них
					result = TAlignUp(updateParameters.UpdateAnchorTime + (lastReturnedValueTime.Value + Advising.UpdateInterval - updateParameters.UpdateAnchorTime), updateParameters.UpdateInterval) + updateParameters.UpdateShift;
				}
				else
				{
					// для постоянного чтения наоборот, придется читать данные, которые уже пришли
					result = TAlignLow(updateParameters.UpdateAnchorTime + (lastReturnedValueTime.Value + updateParameters.UpdateInterval - updateParameters.UpdateAnchorTime), updateParameters.UpdateInterval) + updateParameters.UpdateShift;
				}
			}
							
			// мы общаемся с устройством в разовом режиме - на рабочей станции стоит 10.05, а на устройстве - 10.20, в этом случае мы НЕ можем
			// сказать устройству, чтобы оно отдало 10.30, потому что на устройстве 10.20. Поэтому, мы пересчитываем, насколько 10.30 отличается
			// от 10.20 с устройства в 0 на рабочей станции т.е. 10.30-10.20 = 10, а 10.05+10 и есть искомое 10.15, т.е. таким запросом устройство
			// нам вернет "я могу ответить, что 10.15, но не 10.30 к сожалению")
			// пример: 
			//          сейчас время 10.05, наше устройство А время 10.20. Если запросить 10.15 - устройство обидится, потому что 10.15 еще не наступило. Мы запросим 10.05+(10.15-10.20)=10   

			if (Device.DeviceTimeDelta != null && Device.DeviceTimeDelta.Value < TimeSpan.FromMinutes(1))
				return (result - Device.DeviceTimeDelta).OrDefault(result);
			// When DeviceTimeDelta is unknown or at least one minute, the result is returned
			// without device-time correction.
			return result;
		}

		/// <summary>
		/// Вызывается, когда получены данные.
		/// </summary>
		/// <param name="readEndTime"></param>
		/// <param name="values">Получившиеся данные</param>
		/// <param name="isPartialResponse">Был ли получен частичный ответ</param>
		/// <param name="error"></param>
		public void OnData(DateTime readEndTime, OpcValue[] values, bool isPartialResponse, Exception error)
		{
			// Exceptions from the subscriber are logged so counters below are still updated.
			try
			{
				Advising.OnDataChange(values, error);
			}
			catch (Exception ex)
			{
				TraceHlp2.WriteException(ex);
			}
			// Counters are updated after the subscriber has run, even when it threw.
			lock (locker)
			{
				// A partial flag with no values is not recorded as partial.
				this.isPartialResponse = isPartialResponse && values != null && values.Length != 0;
				// Failed responses also count, so IsNew turns false after the first response of
				// any outcome.
				callsCount++;
				if (error != null)
					failedCallsCount++;
			}
		}
	}
}
