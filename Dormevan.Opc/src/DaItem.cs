/*
 * Holds the per-client state of an OPC DA server: items, the server state object and a helper
 * thread. A DaItem keeps its last value. Incoming data either goes to a custom implementation or
 * is compared with the last value using quality and the group's percent deadband, and a change
 * flags both the item and its group. A DaServerState registers itself in a static list and starts
 * a background thread that ticks every active group once per MinimalUpdateRate. When the liveness
 * getter turns false, it disposes its groups and unregisters. Group add, remove and rename run
 * under one lock so the handle collection and the name index stay in step, and static events
 * report each change to listeners.
 */
using System;
using System.Collections.Generic;
using TorteBex.Library;
using System.Threading;

namespace Dormevan.Opc
{
	/// <summary>
	/// Fields are volatile so that values written by client calls can be read on other threads
	/// without taking a lock.
	/// </summary>
	public class DaItem:IOpcDaServerItem
	{
		private DaGroupState groupState;
		private IDaItemImpl impl;

		public object AdviseHandle;
		public readonly string ItemId;
		public readonly object ItemHandle;
		private volatile int _ServerHandle;
		private volatile int _ClientHandle;
		private volatile bool _IsActive;
		internal volatile short RequestedDatatype;

		/// <summary>
		/// The start value has a null value and OutOfService quality, so the first OnData with any
		/// other quality counts as a change.
		/// </summary>
		private volatile OpcValue _LastValue = new OpcValue(DateTime.UtcNow, null, OpcQuality.OutOfService);
		/// <summary>
		/// Holds 0 or 1 and is written with Interlocked.Exchange, which is why it is an int and not
		/// a bool.
		/// </summary>
		internal int IsChanged; // Изменилось ли значение с момента последней 

		public DaItem(DaGroupState groupState, int clientHandle, string itemId, object itemHandle, IDaItemImpl impl)
		{
			this.groupState = groupState;
			this.ClientHandle = clientHandle;
			this.ItemId = itemId;
			this.ItemHandle = itemHandle;
			this.impl = impl;
		}

		public DaGroupState Group
		{
			get
			{
				return groupState;
			}
		}

		public int ServerHandle
		{
			get
			{
				return _ServerHandle;
			}
			internal set
			{
				_ServerHandle = value;
			}
		}

		public int ClientHandle
		{
			get
			{
				return _ClientHandle;
			}
			set
			{
				_ClientHandle = value;
			}
		}

		public bool IsActive
		{
			get
			{
				return _IsActive;
			}
			set
			{
				_IsActive = value;
				// Raises ItemStateChanged on every assignment, even when the value does not
				// change.
				groupState.ServerState.FireItemStateChanged(this);
			}
		}

		public TimeSpan? UpdateRate
		{
			get
			{
				// Null means no updates are due: the item or its group is inactive, or the group
				// is disabled.
				if (!groupState.IsActive || !groupState.IsEnabled || !IsActive)
					return null;
				return groupState.UpdateRate;
			}
		}

		public void OnData(OpcValue value)
		{
			if (impl != null)
			{
				// A custom implementation bypasses the deadband check and the change flags; the
				// value is then stored without any comparison.
				impl.OnData(this, value);
				LastValue = value;
			}
			else
			{
				// With bounds 0 to 100, the percent deadband acts as an absolute threshold: a
				// deadband of 5 means changes larger than 5.
				if (IsOpcValueChanged(LastValue, value, groupState.PercentDeadband, 0, 100))
				{
					LastValue = value;
					Interlocked.Exchange(ref IsChanged, 1);
					Interlocked.Exchange(ref groupState.IsChangeInValues, 1);
				}
				else
					LastValue = new OpcValue(value.TimeStamp, LastValue.Value, LastValue.Quality);
			}
		}

		/// <summary>
		/// Последнее известное значение элемента, или начальное значение (новый элемент)
		/// </summary>
		public OpcValue LastValue
		{
			get
			{
				return _LastValue;
			}
			private set
			{
				_LastValue = value;
			}
		}

		/// <summary>
		/// Сравнивает значения с учетом Quality и Deadband
		/// </summary>
		private static bool IsOpcValueChanged(OpcValue oldValue, OpcValue newValue, float deadband, double minBound, double maxBound)
		{
			// A change in quality always counts, whatever the values are.
			if (oldValue.Quality != newValue.Quality)
				return true;
			return IsValueChanged(oldValue.Value, newValue.Value, deadband, minBound, maxBound);
		}
		/// <summary>
		/// Сравнивает значения с учетом Deadband
		/// </summary>
		private static bool IsValueChanged(object oldValue, object newValue, float deadband, double minBound, double maxBound)
		{
			try
			{
				if (oldValue == null && newValue == null)
					return false;
				if (oldValue == null || newValue == null)
					return true;
				// Values of different types always differ, e.g. an int 5 compared with a double
				// 5.0.
				if (oldValue.GetType() != newValue.GetType())
					return true;
				// Non-numeric values, and ranges marked unbounded by double.MinValue or
				// double.MaxValue, fall back to exact Equals.
				if (!IsNumberType(oldValue.GetType()) || minBound == double.MinValue || maxBound == double.MaxValue)
					return !oldValue.Equals(newValue);
				double oldD = Convert.ToDouble(oldValue);
				double newD = Convert.ToDouble(newValue);

				// Example: deadband 10 on a range of 0 to 100 gives 10; old 50 and new 59 differ
				// by 9, so no change; new 61 is a change. A deadband of 0 makes any difference
				// count.
				double absDeadband = deadband / 100 * (maxBound - minBound);
				return Math.Abs(oldD - newD) > absDeadband;
			}
			catch (Exception exc)
			{
				TraceHlp2.WriteException(exc);
				// If a comparison or conversion throws, the value is reported as changed so the
				// update is not dropped.
				return true;
			}
		}
		private static bool IsNumberType(Type type)
		{
			// Integer and floating-point primitives pass this check; decimal is not a primitive,
			// so it is compared with Equals.
			return type.IsPrimitive && type != typeof(bool) && type != typeof(string) && type != typeof(char);
		}
	}
	/// <summary>
	/// Starts the thread in the constructor as a background thread, so it does not keep the process
	/// alive, and only keeps a reference to it.
	/// </summary>
	class AutoThread
	{
		private Thread thread;

		public AutoThread(string name, ThreadStart start)
		{
			var t = new Thread(start);
			t.Name = name;
			t.IsBackground = true;
			t.Start();
			this.thread = t;
		}
	}
	public class DaServerState
	{
		private string sessionId;
		/// <summary>
		/// Incremented with Interlocked and never decremented, so server numbers stay unique for
		/// the life of the process.
		/// </summary>
		private static int cumulatedServerCount = 0;

		/// <summary>
		/// For this path the caller supplies the liveness check that ends the work thread.
		/// </summary>
		public static DaServerState CreateForUa(string uaSessionId, string uaClientName, Getter<bool> isAliveGetter)
		{
			var ss = new DaServerState() { ClientName = uaClientName, sessionId = uaSessionId };
			ss.Init(isAliveGetter);
			return ss;
		}

		private Getter<bool> isAliveGetter;

		private int serverNumber;

		private volatile string _ClientName;
		internal volatile bool IsLoggingEnabled;
		private DateTime createTime = DateTime.UtcNow;
		/// <summary>
		/// Must be kept in step with groupStatesByName; both are changed only under groupsLocker.
		/// </summary>
		internal TorteBex.Library.Collections.HandleCollection<DaGroupState> groupStates = new TorteBex.Library.Collections.HandleCollection<DaGroupState>();
		private Dictionary<string, DaGroupState> groupStatesByName = new Dictionary<string, DaGroupState>();
		private object groupsLocker = new object();

		private Thread workThread;

		/// <summary>
		/// Registry of running server states, guarded by staticLocker; entries are removed when the
		/// work thread ends.
		/// </summary>
		static List<DaServerState> allServerStates = new List<DaServerState>();
		private static object staticLocker = new object();

		private DaServerState()
		{
		}
		internal DaServerState(DaServer server)
		{
			// Holds the server only weakly so this state does not keep it alive; the work thread
			// ends once the server has been collected.
			var serverRef = new WeakReference(server);
			Init(new Getter<bool>(() => serverRef.IsAlive));
		}

		private void Init(Getter<bool> isAliveGetter)
		{
			this.isAliveGetter = isAliveGetter;
			this.serverNumber = Interlocked.Increment(ref cumulatedServerCount);
			int count;
			lock (staticLocker)
			{
				allServerStates.Add(this);
				count = allServerStates.Count;
			}
			// ServerStateAdded is raised before the work thread starts.
			OpcHlp._Safe(ServerStateAdded, h => h(this));

			workThread = new Thread(WorkThreadRun);
			workThread.Name = string.Format("Рабочий поток Da сервера {0}", ServerNumber);
			workThread.IsBackground = true;
			workThread.Start();

			TraceHlp2.Write("DaServer: Запущен сервер для клиента {0}. Итого клиентов: {1}", DisplayClientName, count);
		}

		public static DaServerState[] AllServerStates
		{
			get
			{
				lock (staticLocker)
				{
					return allServerStates.ToArray();
				}
			}
		}

		public int ServerNumber
		{
			get
			{
				return serverNumber;
			}
		}

		public string ClientName
		{
			get
			{
				return _ClientName;
			}
			internal set
			{
				_ClientName = value;
			}
		}

		internal string DisplayClientName
		{
			get
			{
				return string.Format("'{0}' ({1})", ClientName, ServerNumber);
			}
		}

		public DateTime CreateTime
		{
			get
			{
				return createTime;
			}
		}

		private void WorkThreadRun()
		{
			try
			{
				while (true)
				{
					// Checked once per cycle, so the thread stops about one MinimalUpdateRate
					// after the liveness check fails.
					if (!isAliveGetter())
						break;
					// Groups returns a copy taken under the lock, so groups can be added or
					// removed while this loop runs.
					foreach (DaGroupState groupState in Groups)
					{
						try
						{
							if (!groupState.IsActive)
								continue;
							var groupObj = groupState.daGroup;
							// A group with no group object is ticked without a data sink.
							if (groupObj == null)
								groupState.OnTick(null);
							else
							{
								var callback = groupObj.FindCallback<IOPCDataCallback>();
								// A group with no registered data callback is skipped for this
								// cycle and tried again on the next one.
								if (callback == null)
									continue;
								groupState.OnTick(values =>
								{
									groupObj.FireDataCallback(0, DaGroup.OpKind.OnData, callback, values);
								});
							}
						}
						catch (Exception exc)
						{
							// An exception in one group is logged and does not stop the other
							// groups or the loop.
							TraceHlp2.WriteException(exc);
						}
					}
					Thread.Sleep(DaGroup.MinimalUpdateRate);
				}
			}
			catch (Exception exc)
			{
				TraceHlp2.WriteException(exc);
			}
			finally
			{
				try
				{
					// Runs on normal exit and on failure: groups are disposed first, then the
					// state is unregistered, and then ServerStateRemoved is raised.
					Dispose();
				}
				catch (Exception exc)
				{
					TraceHlp2.WriteException(exc);
				}
				int count;
				lock (staticLocker)
				{
					allServerStates.Remove(this);
					count = allServerStates.Count;
				}
				OpcHlp._Safe(ServerStateRemoved, h => h(this));
				TraceHlp2.Write("DaServer: Остановлен сервер для клиента {0}. Осталось клиентов: {1}", DisplayClientName, count);
			}
		}

		public DaGroupState[] Groups
		{
			get
			{
				lock (groupsLocker)
				{
					return CollectionHlp.ToArray(groupStates.Items);
				}
			}
		}
		public void AddGroup(DaGroupState groupState)
		{
			int serverHandle;
			lock (groupsLocker)
			{
				// A duplicate name is rejected before any handle is allocated, so neither index is
				// changed.
				if (groupStatesByName.ContainsKey(groupState.Name))
					throw OpcExceptions.DuplicateGroupName(groupState.Name);
				serverHandle = groupStates.Add(groupState);
				groupStatesByName[groupState.Name] = groupState;
			}
			// The handle is assigned outside the lock, and GroupAdded is raised only after the
			// handle is set.
			groupState.ServerHandle = serverHandle;
			OpcHlp._Safe(GroupAdded, h => h(this, groupState));
		}
		public void RemoveGroup(int serverHandle)
		{
			DaGroupState groupState;
			lock (groupsLocker)
			{
				if (!groupStates.Contains(serverHandle))
					throw new System.Runtime.InteropServices.COMException("E_INVALIDARG (неизвестный хэндл группы): " + serverHandle, -2147024809);
				groupState = groupStates.GetAndRemove(serverHandle);
				groupStatesByName.Remove(groupState.Name);
			}
			OpcHlp._Safe(GroupRemoved, h => h(this, groupState));
			// The group is disposed after GroupRemoved is raised, so handlers still see it intact.
			if (groupState is IDisposable)
				((IDisposable)groupState).Dispose();
		}
		internal void ChangeGroupName(DaGroupState groupState, string newName)
		{
			lock (groupsLocker)
			{
				// Renaming a group to its current name also throws, because that name is already
				// in the index.
				if (groupStatesByName.ContainsKey(newName))
					throw OpcExceptions.DuplicateGroupName(newName);
				// The new key is added before the old one is removed and the group's Name is
				// updated.
				groupStatesByName[newName] = groupState;
				groupStatesByName.Remove(groupState.Name);
				groupState.Name = newName;
			}
		}
		internal DaGroupState GetGroupByName(string name)
		{
			lock (groupsLocker)
			{
				return DictionaryHlp.GetValueOrDefault(groupStatesByName, name);
			}
		}

		private void Dispose()
		{
			var removedGroupStates = new List<DaGroupState>();
			lock (groupsLocker)
			{
				// Copies the handles first because entries are removed while iterating.
				foreach (var hGroup in new List<int>(groupStates.Handles))
					removedGroupStates.Add(groupStates.GetAndRemove(hGroup));
				groupStatesByName.Clear();
			}
			foreach (DaGroupState groupState in removedGroupStates)
			{
				if (groupState is IDisposable)
					((IDisposable)groupState).Dispose();
				// Here the group is disposed before GroupRemoved is raised, which is the reverse
				// of the order in RemoveGroup.
				OpcHlp._Safe(GroupRemoved, h => h(this, groupState));
			}
		}

		/// <summary>
		/// These static events are shared by all server states; each handler receives the sending
		/// state as its first argument.
		/// </summary>
		public static event Action<DaServerState> ServerStateAdded;
		public static event Action<DaServerState> ServerStateRemoved;
		public static event Action<DaServerState, DaGroupState> GroupAdded;
		public static event Action<DaServerState, DaGroupState> GroupRemoved;
		public static event Action<DaServerState, DaGroupState> GroupStateChanged;
		public static event Action<DaServerState, DaItem> ItemAdded;
		public static event Action<DaServerState, DaItem> ItemRemoved;
		public static event Action<DaServerState, DaItem> ItemStateChanged;

		internal void FireGroupStateChanged(DaGroupState groupState)
		{
			OpcHlp._Safe(GroupStateChanged, h => h(this, groupState));
		}

		internal void FireItemAdded(DaItem item)
		{
			OpcHlp._Safe(ItemAdded, h => h(this, item));
		}
		internal void FireItemRemoved(DaItem item)
		{
			OpcHlp._Safe(ItemRemoved, h => h(this, item));
		}
		internal void FireItemStateChanged(DaItem item)
		{
			OpcHlp._Safe(ItemStateChanged, h => h(this, item));
		}
	}
}
