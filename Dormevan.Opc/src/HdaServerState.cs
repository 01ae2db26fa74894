/*
 * Holds one client's HDA session: its items, its advises and a background worker thread. The
 * worker runs queued operations and sends queued advise data; when the client is not advise-aware,
 * it also polls the data source for new history of every advise. All instances sit in a static
 * registry and are announced through static events when added and removed. The worker wakes every
 * 900 ms, or sooner when EnqueueSend or EnqueueOperation signals it. It stops and unregisters the
 * state once the liveness getter returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TorteBex.Library;
using TorteBex.Library.Collections;
using Dormevan.Opc.Web;

namespace Dormevan.Opc {
	public class HdaServerState {
		public static event Action<HdaServerState> ServerStateAdded;
		public static event Action<HdaServerState> ServerStateRemoved;
		/// <summary>
		/// Running total used only to number instances; never decremented, so numbers are not
		/// reused.
		/// </summary>
		static int cumulatedServerCount = 0;
		static List<HdaServerState> allServerStates = new List<HdaServerState>();
		static object staticLocker = new object();
		private IOpcDataSource2 dataSource;
		private string webSessionId;
		internal HandleCollection<HdaItem> ServerItems = new HandleCollection<HdaItem>();
		private Getter<bool> isAliveGetter;
		private int serverNumber;
		private DateTime createTime = DateTime.UtcNow;
		private volatile string _ClientName;
		/// <summary>
		/// Signalled by EnqueueSend and EnqueueOperation to cut short the worker's 900 ms wait.
		/// </summary>
		private AutoResetEvent wakeUpWorkEvent = new AutoResetEvent(false);
		/// <summary>
		/// When true, the worker also issues history reads for every advise; Init sets it to the
		/// opposite of isAdviseAware.
		/// </summary>
		private bool isActiveAdvisings;
		private Thread workThread;

		internal HdaServerState(IOpcDataSource2 dataSource, HdaServer server) {
			this.dataSource = dataSource;
			// Holds the server weakly, so the worker loop ends once the server object has been
			// collected instead of keeping it alive.
			var serverRef = new WeakReference(server);
			Init(() => serverRef.IsAlive, server.IsAdviseAware);
		}

		internal HdaServerState(IOpcDataSource2 dataSource, string webSessionId, ClientInfo clientInfo, Getter<bool> isAliveGetter, bool isAdviseAware) {
			this.dataSource = dataSource;
			this.ClientName = clientInfo.ClientName;
			this.webSessionId = webSessionId;
			Init(isAliveGetter, isAdviseAware);
		}

		HdaServerState() {
		}

		public static HdaServerState CreateForUa(IOpcDataSource2 dataSource, string uaSessionId, string uaClientName, Getter<bool> isAliveGetter, bool isAdviseAware) {
			var state = new HdaServerState {
				dataSource = dataSource,
				ClientName = uaClientName,
				webSessionId = uaSessionId
			};
			state.Init(isAliveGetter, isAdviseAware);
			return state;
		}

		/// <summary>
		/// Shared by the constructors and CreateForUa: numbers and registers the state, raises
		/// ServerStateAdded and starts the background worker, which runs until isAliveGetter
		/// returns false.
		/// </summary>
		private void Init(Getter<bool> isAliveGetter, bool isAdviseAware) {
			this.isAliveGetter = isAliveGetter;
			serverNumber = Interlocked.Increment(ref cumulatedServerCount);
			int aliveCount;
			lock (staticLocker) {
				allServerStates.Add(this);
				aliveCount = allServerStates.Count;
			}
			OpcHlp._Safe(ServerStateAdded, handler => handler(this));
			workThread = new Thread(WorkThreadRun);
			workThread.Name = string.Format("Рабочий поток Hda сервера {0}", ServerNumber);
			workThread.IsBackground = true;
			workThread.Start();
			isActiveAdvisings = !isAdviseAware;
			TraceHlp2.Write("HdaServer: Запущен сервер для клиента {0}. Итого клиентов: {1}", DisplayClientName, aliveCount);
		}

		internal bool IsWebSession {
			get { return webSessionId != null; }
		}

		internal string WebSessionId {
			get { return webSessionId; }
		}

		public static HdaServerState[] AllServerStates {
			get {
				lock (staticLocker)
					return allServerStates.ToArray();
			}
		}

		public int ServerNumber {
			get { return serverNumber; }
		}

		public string ClientName {
			get { return _ClientName; }
			internal set { _ClientName = value; }
		}

		internal string DisplayClientName {
			get { return string.Format("'{0}' ({1})", ClientName, ServerNumber); }
		}

		public DateTime CreateTime {
			get { return createTime; }
		}

		/// <summary>
		/// Web sessions derive their items from the current advises; other sessions read
		/// ServerItems under its own lock.
		/// </summary>
		public HdaItem[] Items {
			get {
				if (IsWebSession)
					return Advisings.Select(a => a.Item).ToArray();
				else
					lock (ServerItems)
						return ServerItems.Items.ToArray();
			}
		}

		/// <summary>
		/// Each pass runs pending operations before advise work. However the loop ends, by a normal
		/// stop or an exception, the finally block removes the state from the registry and raises
		/// ServerStateRemoved.
		/// </summary>
		void WorkThreadRun() {

			try
			{
				while (isAliveGetter())
				{
					wakeUpWorkEvent.WaitOne(TimeSpan.FromMilliseconds(900));
					DoOperations();
					DoAdvisings();
				}
			}
			catch (Exception x)
			{
				TraceHlp2.WriteException(x);
			}
			finally
			{
				try {
					Dispose();
				} catch(Exception x) {
					TraceHlp2.WriteException(x);
				}

				int aliveCount;
				lock (staticLocker) {
					allServerStates.Remove(this);
					aliveCount = allServerStates.Count;
				}
				OpcHlp._Safe(ServerStateRemoved, handler => handler(this));
				TraceHlp2.Write("HdaServer: Остановлен сервер для клиента {0}. Осталось клиентов: {1}", DisplayClientName, aliveCount);
			}
		}

		/// <summary>
		/// An advise whose send or read throws is logged and cancelled, which removes it from the
		/// advise list and the queues.
		/// </summary>
		void DoAdvisings() {
			foreach (var item in DequeueSend())
				try {
					item.ProcessSend();
				} catch (Exception x) {
					TraceHlp2.WriteException(x);
					CancelAdvise(item.CancelHandle);
				}
			if (isActiveAdvisings) {
				foreach (var item in Advisings)
					try {
						ProcessRead(item);
					} catch (Exception x) {
						TraceHlp2.WriteException(x);
						CancelAdvise(item.CancelHandle);
					}
			}
		}

		/// <summary>
		/// Used as a set: an advise queued several times before the worker runs gets one
		/// ProcessSend call.
		/// </summary>
		Dictionary<HdaItemAdvising, bool> sendQueue = new Dictionary<HdaItemAdvising, bool>();

		internal void EnqueueSend(HdaItemAdvising advising) {
			lock (sendQueue)
				sendQueue[advising] = true;
			wakeUpWorkEvent.Set();
		}

		HdaItemAdvising[] DequeueSend() {
			lock (sendQueue) {
				var result = sendQueue.Keys.ToArray();
				sendQueue.Clear();
				return result;
			}
		}

		/// <summary>
		/// Advises with a history read in flight, and the time each advise's read was last issued.
		/// </summary>
		Dictionary<HdaItemAdvising, DateTime> answerWaitingQueue = new Dictionary<HdaItemAdvising, DateTime>();
		Dictionary<HdaItemAdvising, DateTime> lastReadTimes = new Dictionary<HdaItemAdvising, DateTime>();
		static readonly TimeSpan AdviseReCheck = TimeSpan.FromSeconds(1);
		static readonly DateTime WorldEndTime = new DateTime(2100, 1, 1);

		/// <summary>
		/// Skips the advise while its read is outstanding and issues a new read only when more than
		/// one second has passed since the last. The read spans from the advise's LastStartTime to
		/// a fixed far-future end. Its callback hands the result to OnDataChange and then clears
		/// the in-flight mark, so a later pass may read again. If the request itself throws, the
		/// error is passed on with no values and the mark is cleared at once.
		/// </summary>
		void ProcessRead(HdaItemAdvising advising) {
			lock (answerWaitingQueue) {
				if (answerWaitingQueue.FindValue(advising) != null)
					return;
				var timeSinceLastCheck = DateTime.UtcNow - (lastReadTimes.FindValue(advising) ?? DateTime.MinValue);
				if (timeSinceLastCheck > AdviseReCheck) {
					lastReadTimes[advising] = answerWaitingQueue[advising] = DateTime.UtcNow;
					try {
						dataSource.AsyncReadHistory(
							advising.ItemHandle
							, advising.LastStartTime
							, WorldEndTime
							, delegate (OpcValue[] values, Exception error) {
								advising.OnDataChange(values, error);
								lock (answerWaitingQueue)
									answerWaitingQueue.Remove(advising);
							}
						);
					} catch (Exception x) {
						TraceHlp2.WriteException(x);
						advising.OnDataChange(null, x);
						answerWaitingQueue.Remove(advising);
					}
				}
			}
		}

		List<Executter> operations = new List<Executter>();

		/// <summary>
		/// Swaps the list out under its lock, so operations queued while these run wait for the
		/// next pass; a failing operation is logged and the rest still run.
		/// </summary>
		void DoOperations() {
			Executter[] pendingOperations;
			lock (operations) {
				pendingOperations = operations.ToArray();
				operations.Clear();
			}
			foreach (var op in pendingOperations)
				try {
					op.Invoke();
				} catch (Exception x) {
					TraceHlp2.WriteException(x);
				}
		}

		List<HdaItemAdvising> advisings = new List<HdaItemAdvising>();

		public HdaItemAdvising[] Advisings {
			get {
				lock (advisings)
					return advisings.ToArray();
			}
		}

		public static event Action<HdaServerState, HdaItemAdvising> ItemAdvisingAdded;

		public void Advise(HdaItemAdvising adviseRawAnswer) {
			lock (advisings) {
				advisings.Add(adviseRawAnswer);
			}
			OpcHlp._Safe(ItemAdvisingAdded, handler => handler(this, adviseRawAnswer));
		}

		public static event Action<HdaServerState, HdaItemAdvising> ItemAdvisingRemoved;

		/// <summary>
		/// Removes the first advise with the given cancel handle and drops it from the send and
		/// read-tracking queues; events and tracing run after the lock is released. Returns null
		/// when nothing matches.
		/// </summary>
		public HdaItemAdvising CancelAdvise(int dwCancelID) {
			HdaItemAdvising cancelledAdvising = null;
			lock (advisings) {
				var i = advisings.FindIndex(a => a.CancelHandle == dwCancelID);
				if (i >= 0) {
					cancelledAdvising = advisings[i];
					advisings.RemoveAt(i);
				}
				if (cancelledAdvising != null) {
					lock (sendQueue)
						sendQueue.Remove(cancelledAdvising);
					lock (answerWaitingQueue) {
						answerWaitingQueue.Remove(cancelledAdvising);
						lastReadTimes.Remove(cancelledAdvising);
					}
				}
			}

			if (cancelledAdvising != null) {
				OpcHlp._Safe(ItemAdvisingRemoved, handler => handler(this, cancelledAdvising));
				TraceHlp2.Write("Advise: Клиент {0}: Отменена подписка {1} на item '{2}'", DisplayClientName, cancelledAdvising.CancelHandle, cancelledAdvising.Item.ItemId);
			}

			return cancelledAdvising;
		}

		/// <summary>
		/// Matches by the item's client handle string instead of the cancel handle.
		/// </summary>
		internal HdaItemAdvising CancelWebAdvise(string itemClientHandle) {
			HdaItemAdvising cancelledAdvising = null;
			lock (advisings) {
				var i = advisings.FindIndex(a => a.Item.ClientHandleString == itemClientHandle);
				if (i >= 0) {
					cancelledAdvising = advisings[i];
					advisings.RemoveAt(i);
				}
			}

			if (cancelledAdvising != null) {
				OpcHlp._Safe(ItemAdvisingRemoved, handler => handler(this, cancelledAdvising));
				TraceHlp2.Write("Advise: Клиент {0}: Отменена подписка {1} на item '{2}'", DisplayClientName, cancelledAdvising.Item.ClientHandleString, cancelledAdvising.Item.ItemId);
			}

			return cancelledAdvising;
		}

		/// <summary>
		/// Raises ItemAdvisingRemoved once for each advise present at the time of the call.
		/// </summary>
		internal void CancelAdviseAll() {
			HdaItemAdvising[] cancelledAdvisings;
			lock (advisings) {
				cancelledAdvisings = advisings.ToArray();
				advisings.Clear();
			}
			foreach (var advising in cancelledAdvisings) {
				OpcHlp._Safe(ItemAdvisingRemoved, handler => handler(this, advising));
			}
			TraceHlp2.Write("Advise: Клиент {0}: Отменены все подписки", DisplayClientName);
		}

		/// <summary>
		/// Operations run later on the worker thread, in the order queued.
		/// </summary>
		internal void EnqueueOperation(Executter op) {
			lock (operations)
				operations.Add(op);
			wakeUpWorkEvent.Set();
		}

		void Dispose() {
		}
	}
}
