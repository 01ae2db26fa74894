/*
 * Keeps the state of one history advise: a queue of values from history reads, the time the next
 * read should start from, and counters of what has been sent. OnDataChange filters incoming values
 * into the queue under locker and then calls the abstract OnDataQueued, where a subclass decides
 * how the queue is drained. UpdateDiagnosticsOnSend records each send. The server state reads
 * LastStartTime to choose where each new read begins, so the filtering here and that read window
 * together keep values already read from being queued again.
 */
using System;
using System.Collections.Generic;
using TorteBex.Library;
using Dormevan.Opc;

namespace Dormevan.Opc {
	public abstract class BaseHdaItemAdvising : HdaItemAdvising {
		/// <summary>
		/// Owning server state; used here for the client name in trace text, and by subclasses to
		/// queue sends.
		/// </summary>
		protected HdaServerState server;
		private HdaItem hdaItem;
		private DateTime startTime;
		private TimeSpan updateInterval;
		private int queueMaxSize;
		private bool discardOldest;
		/// <summary>
		/// Free-form value attached by callers; volatile so a write on one thread is visible to
		/// readers on another.
		/// </summary>
		private volatile object tag;

		public abstract void OnDataQueued();

		/// <summary>
		/// Values received but not yet sent; accessed under locker and drained by subclasses.
		/// </summary>
		protected List<OpcValue> values = new List<OpcValue>();
		protected object locker = new object();
		/// <summary>
		/// Start of the next history read; begins at startTime and moves one tick past the newest
		/// value of each batch that goes through the time filter.
		/// </summary>
		private DateTime lastStartTime;

		public BaseHdaItemAdvising(HdaServerState server, HdaItem hdaItem, DateTime startTime, TimeSpan updateInterval, int queueMaxSize, bool discardOldest) {
			this.server = server;
			this.hdaItem = hdaItem;
			this.startTime = startTime;
			this.updateInterval = updateInterval;
			this.queueMaxSize = queueMaxSize;
			this.discardOldest = discardOldest;
			this.lastStartTime = startTime;
			createTime = DateTime.UtcNow;
		}

		/// <summary>
		/// Replaces the queue settings under locker; the item and start time cannot change after
		/// construction.
		/// </summary>
		public void Modify(TimeSpan updateInterval, int queueMaxSize, bool discardOldest) {
			lock (locker) {
				this.updateInterval = updateInterval;
				this.queueMaxSize = queueMaxSize;
				this.discardOldest = discardOldest;
			}
		}

		public override HdaItem Item {
			get { return hdaItem; }
		}

		public override DateTime StartTime {
			get { return startTime; }
		}

		public override TimeSpan UpdateInterval {
			get { return updateInterval; }
		}

		public override object Tag {
			get { return tag; }
			set { tag = value; }
		}

		private DateTime createTime;

		public override DateTime CreateTime {
			get { return createTime; }
		}

		static readonly TimeSpan AdviseReCheck = TimeSpan.FromSeconds(1);
		static readonly DateTime WorldEndTime = new DateTime(2100, 1, 1);
		protected DateTime? lastCallbackTime = null;
		protected int numValuesReturned = 0;
		protected OpcValue lastReturnedValue = null;

		public override DateTime? LastCallbackTime {
			get { return lastCallbackTime; }
		}

		public override DateTime LastStartTime {
			get { return lastStartTime; }
		}

		public override int NumValuesReturned {
			get { return numValuesReturned; }
		}

		public override DateTime? LastReturnedValueTime {
			get { return lastReturnedValue?.TimeStamp; }
		}

		public override OpcValue LastReturnedValue {
			get { return lastReturnedValue; }
		}

		public override int QueueMaxSize {
			get { return queueMaxSize; }
		}

		public override int NumValuesInQueue {
			get {
				lock (locker)
					return values.Count;
			}
		}

		/// <summary>
		/// Values for an item that is no longer valid are traced and dropped. If the first value
		/// passes IsSosData, the whole batch is appended and lastStartTime stays put. Otherwise
		/// only values at or after lastStartTime are kept, and lastStartTime moves one tick past
		/// the last element: with lastStartTime 10:00:00 and a batch stamped 09:59:59, 10:00:00,
		/// 10:00:05, the last two are queued and the next read starts at 10:00:05 plus one tick.
		/// OnDataQueued runs in every case, also for empty or null batches.
		/// </summary>
		public override void OnDataChange(OpcValue[] values, Exception error) {
			if (values != null && values.Length > 0)
				if (!Item.IsValid)
					TraceHlp2.WriteException(new Exception(string.Format("Advise: Клиент {0}: Игнорируем данные во невалидному итему (подписка {1}, item '{2}', {3} данных вплоть до {4:dd-MM-yyyy HH:mm:ss})", server.DisplayClientName, CancelHandle, Item.ItemId, values.Length, values[values.Length - 1].TimeStamp)));
				else
					lock (locker) {
						if (IsSosData(values[0])) {
							this.values.AddRange(values);
						} else {
							this.values.AddRange(Array.FindAll(values, value => value.TimeStamp >= lastStartTime));
							lastStartTime = values[values.Length - 1].TimeStamp.AddTicks(1); //чтобы не было дублирующих, полученных в данном запросе, данных годящихся только для целей исключения данных в след. запросах
						}
					}
			OnDataQueued();
		}

		/// <summary>
		/// Matches quality GoodConstant, GoodHigh or GoodLow; batches starting with such a value
		/// skip the time filter, and such values are never kept as the last returned value.
		/// </summary>
		internal static bool IsSosData(OpcValue value) {
			return value.Quality == OpcQuality.GoodConstant || value.Quality == OpcQuality.GoodHigh || value.Quality == OpcQuality.GoodLow;
		}

		/// <summary>
		/// Called after a send: stamps the callback time even for an empty batch, adds the count,
		/// and keeps the last sent value unless IsSosData matches it.
		/// </summary>
		public void UpdateDiagnosticsOnSend(OpcValue[] valuesToSend, Exception error) {
			lock (locker) {
				this.lastCallbackTime = DateTime.UtcNow;
				if (valuesToSend.Length > 0) {
					this.numValuesReturned += valuesToSend.Length;
					var lastValue = valuesToSend[valuesToSend.Length - 1];
					if (!IsSosData(lastValue))
						this.lastReturnedValue = lastValue;
				}
			}
		}
	}
}
