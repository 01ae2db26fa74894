/*
 * Serves a tree of metering devices as an OPC data source and turns client reads, writes and
 * subscriptions into requests placed on per-transport queues. A timer copies the configurator's
 * device list into LPortDeviceState objects and fires add, remove and change handlers. These
 * handlers, like the DA and HDA subscription callbacks, only set flags, mark devices in a pending
 * set and signal a wake event. A synchronization thread drains that set, rebuilds subscription
 * state, and recalculates each marked device into ready requests plus a next-recalc time kept in a
 * time heap. A worker thread answers locally servable subscriptions every second, and a director
 * thread refreshes queue threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using TorteBex.Library;
using Dormevan.AtModem;
using Dormevan.LPort.Channels;
using Dormevan.LPort.OpcServer.Diagnostics;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.LPort.OpcServer.Util;
using Dormevan.LPort.Protocol;
using Dormevan.LPort.Remote;
using Dormevan.LPort.Trf;
using Dormevan.ModemManagement;
using Dormevan.ModemManagement.Interface;
using Dormevan.Opc;

namespace Dormevan.LPort.OpcServer
{
	/// <summary>
	/// Device folders are supplied by an inner SimpleDataSource; the base CombiningDataSource
	/// starts with no sources, and the constructor installs them through DataSourcesGetter.
	/// </summary>
	class LPortDataSource: CombiningDataSource
	{
		public readonly DeviceConnectionRequester DeviceConnectionRequester;
		internal LPortServerConfigurator configurator;
		/// <summary>
		/// Called on each sync; the constructor binds it to configurator.DeviceInfoList, so every
		/// call sees the current configuration.
		/// </summary>
		Getter<DeviceInfo[]> deviceListGetter;
		/// <summary>
		/// Replaced as a whole under deviceListLocker and never modified in place here, so a reader
		/// holding the returned array can iterate it without the lock.
		/// </summary>
		private LPortDeviceState[] deviceStateList = Array<LPortDeviceState>.Empty;
		/// <summary>
		/// Rebuilt together with the Id index only when the list's visible shape changes; see
		/// SynchronizeDeviceList.
		/// </summary>
		private Dictionary<string, LPortDeviceState> deviceStateIndex = new Dictionary<string, LPortDeviceState>();
		private Dictionary<Guid, LPortDeviceState> deviceStateIndex_ById = new Dictionary<Guid, LPortDeviceState>();
		private object deviceListLocker = new object();
		Timer configuratorSyncTimer;
		private object configuratorSyncLocker = new object();
		public readonly LPortDriverProvider DriverProvider;
		readonly Interface.ConnectionSettings connectionSettings;
		readonly ModemManagerConnectionSettings modemManagerSettings;
		internal UdpChannelManagerProvider sosUdpChannelManagerProvider;
		internal UdpChannelManagerProvider udpChannelManagerProvider;
		/// <summary>
		/// Shared by all instances and created when the class is first used, from Modems.config
		/// resolved against the application path.
		/// </summary>
		static IModemManager LocalModemManager = new ModemManager(TorteBex.Library.ApplicationHlp.MapPath("Modems.config"));
		public readonly LPortDiagnosticsCollector DiagnosticsCollector = new LPortDiagnosticsCollector();
		/// <summary>
		/// Every queue that InitializeQueues managed to build; the director and worker threads
		/// iterate it.
		/// </summary>
		private Queue[] queues;
		/// <summary>
		/// Fallback for devices whose URL maps to no built queue.
		/// </summary>
		private Queue nullQueue;
		/// <summary>
		/// volatile so threads other than the constructor's see the manager written by
		/// InitializeQueues; null when no modem manager could be obtained.
		/// </summary>
		private volatile IModemManager ModemManager;
		public readonly CaptureManager DeviceCaptureManager = new CaptureManager();
		/// <summary>
		/// Replaced once by InitializeQueues and keyed by QueueName.
		/// </summary>
		private Dictionary<string, Queue> queuesByNames = new Dictionary<string, Queue>();
		internal HistoryItem deviceListChangedHistory = new HistoryItem("$ConfigChangeJournal", 10);
		/// <summary>
		/// Pending work flags, OR-ed by producers and taken and cleared in one step by
		/// DequeueOperations, both under operationsQueue_Locker.
		/// </summary>
		private Operations pendingOperations;
		object operationsQueue_Locker = new object();
		/// <summary>
		/// Devices waiting for recalculation, keyed by Id, so a device marked many times before the
		/// thread wakes is recalculated once.
		/// </summary>
		Dictionary<Guid, LPortDeviceState> deviceRecalcQueue_Dict = new Dictionary<Guid, LPortDeviceState>();
		/// <summary>
		/// Signalled by each EnqueueOperations so the synchronization thread stops waiting early;
		/// as an AutoResetEvent it releases one wait and resets, and several Set calls before a
		/// wait count as one.
		/// </summary>
		private readonly AutoResetEvent wakeUpQueueSynchronization = new AutoResetEvent(false);
		/// <summary>
		/// Min-heap of the next recalc time per device; in this class it is touched only from
		/// QueueSynchronizationThread and is used without a lock.
		/// </summary>
		private C5.IntervalHeap<TimeQueueEntry<LPortDeviceState>> deviceTimeQueue =
			new C5.IntervalHeap<TimeQueueEntry<LPortDeviceState>>(TimeQueueEntry<LPortDeviceState>.Comparer);
		/// <summary>
		/// Heap handle per device Id, so a device holds at most one entry and a new time replaces
		/// the old entry instead of adding a second one.
		/// </summary>
		private Dictionary<Guid, C5.IPriorityQueueHandle<TimeQueueEntry<LPortDeviceState>>> deviceTimeQueue_Handles =
			new Dictionary<Guid, C5.IPriorityQueueHandle<TimeQueueEntry<LPortDeviceState>>>();
		/// <summary>
		/// Starts at SourceLevels.Off, so its many Write calls produce nothing unless the level is
		/// raised, for example through the application's diagnostics configuration.
		/// </summary>
		internal static readonly TraceSource RequestQueueingTraceSource = new TraceSource("LPort.RequestQueueing", SourceLevels.Off);
		/// <summary>
		/// State per DA subscription on a native device item, kept in step with client
		/// subscriptions by ProcessDeviceDaAdvisings.
		/// </summary>
		Dictionary<DaItem, DaItemAdvisingState> nativeDaAdvisingStates = new Dictionary<DaItem, DaItemAdvisingState>();
		/// <summary>
		/// The same states grouped by device; replaced whole under
		/// nativeDaAdvisingStatesByDevice_locker, so FindAllDaAdvisings sees either the old or the
		/// new grouping.
		/// </summary>
		Dictionary<LPortDeviceState, List<DaItemAdvisingState>> nativeDaAdvisingStatesByDevice = new Dictionary<LPortDeviceState, List<DaItemAdvisingState>>();
		object nativeDaAdvisingStatesByDevice_locker = new object();
		/// <summary>
		/// HDA state per subscription wrapper, covering both HDA advisings and history-only DA
		/// subscriptions.
		/// </summary>
		Dictionary<IItemAdvising, HdaAdvisingState> nativeHdaAdvisingStates = new Dictionary<IItemAdvising, HdaAdvisingState>();
		/// <summary>
		/// HDA subscriptions on server-side HistoryItem nodes, pushed every second by
		/// ProcessImmediateHdaAdvisings.
		/// </summary>
		Dictionary<HdaItemAdvising, HistoryItem> serverHdaAdvisings = new Dictionary<HdaItemAdvising, HistoryItem>();
		Dictionary<LPortDeviceState, List<HdaAdvisingState>> nativeHdaAdvisingStatesByDevice = new Dictionary<LPortDeviceState, List<HdaAdvisingState>>();
		/// <summary>
		/// Latest LastStartTime among each device's HDA advising states, as computed by
		/// CalcDeviceAdviseDeep.
		/// </summary>
		Dictionary<LPortDeviceState, DateTime> nativeHdaAdviseDeepsByDevice = new Dictionary<LPortDeviceState, DateTime>();
		/// <summary>
		/// Guards the three HDA maps above and serverHdaAdvisings.
		/// </summary>
		object nativeHdaAdvisingStatesByDevice_locker = new object();

		/// <summary>
		/// Used when a DA subscription has no last value: its DateTime.MinValue timestamp makes the
		/// update-rate check in LPortWorkerThread treat the subscription as due at once.
		/// </summary>
		private static readonly OpcValue DefaultDaOpcValue = new OpcValue(DateTime.MinValue, null, OpcQuality.BadOutOfService);

		/// <summary>
		/// Prefix of OPC names for property items, giving for example Property.5 for an item whose
		/// OpcPropertyId is 5.
		/// </summary>
		internal static readonly string PropertyNamePrefix = "Property.";

		/// <summary>
		/// Keyed by lower-cased template name; stays null if loading in InitializeDriver throws.
		/// </summary>
		internal Dictionary<string, BlockTemplateStorage> TrfBlockTemplates;

		/// <summary>
		/// Created only when EnableUdpSosListener is set; null otherwise.
		/// </summary>
		UdpSosListener[] udpSosListeners;

		/// <summary>
		/// Order matters: the first SynchronizeWithConfigurator call fills the device list before
		/// the data sources, queues and threads start reading it.
		/// </summary>
		public LPortDataSource(LPortServerConfigurator configurator, LPortDriverProvider driverProvider)
			: base(Array.Empty<IOpcDataSource>())
		{
			this.configurator = configurator;
			deviceListGetter = () => configurator.DeviceInfoList;
			SynchronizeWithConfigurator();
			connectionSettings = configurator.ServerSettings.ConnectionSettings;
			modemManagerSettings = connectionSettings.ModemManager;
			SimpleDataSource<LPortDeviceState> devicesDataSource = new SimpleDataSource<LPortDeviceState>();
			// Browsing lists only enabled devices, while ElementFinder goes through the full name
			// index, so a disabled device is still found when addressed by name.
			devicesDataSource.ElementsGetter = () => ActiveDeviceList;
			devicesDataSource.NameGetter = device => device.Name;
			devicesDataSource.ElementFinder = deviceName =>
			{
				LPortDeviceState device = FindDeviceByName(deviceName);
				return device != null ? new FindResult<LPortDeviceState>(true, device) : new FindResult<LPortDeviceState>(false, null);
			};
			devicesDataSource.SubSourceGetter = device =>
			{
				SimpleTreeDataSource<IItem> nativeDataSource = GetNativeItemsSource(device);
				// подпапка "Связь"
				GroupDataSource linkGroupDataSource = new GroupDataSource("$Связь",
					new CombiningDataSource(
						GetServerDeviceItemsSource(device, LPortDeviceState.TotalCallsCountItem, LPortDeviceState.GoodCallsCountItem, LPortDeviceState.SentBytesItem, LPortDeviceState.ReceivedBytesItem, LPortDeviceState.UrlItem),
						GetServerHistoryItemsSource(device.RequestResults)));
				// в самом корне папки устройства
				return new CombiningDataSource(nativeDataSource, linkGroupDataSource, GetServerHistoryItemsSource(device.ConfigChangeJournal, device.CallResults));
			};
			// With a null item, GetItemProperties skips the standard properties and lists only the
			// root's property children, which become the device folder's properties.
			devicesDataSource.PropertyGetter = device => GetItemProperties(device, null);
			// Server-level items hold only the config change journal, which gains a value whenever
			// the visible device list changes.
			SimpleDataSource<HistoryItem> serverItemsSource = GetServerHistoryItemsSource(deviceListChangedHistory);
			DataSourcesGetter = () => new IOpcDataSource[] { devicesDataSource, serverItemsSource };
			// Templates and queues must exist before the threads below start, since the
			// synchronization thread routes requests into queues.
			InitializeDriver();
			InitializeQueues();
			// Three background threads handle request scheduling, local subscription answers and
			// queue thread management; being background threads, they do not keep the process
			// alive.
			new Thread(QueueSynchronizationThread) { Name = "Очередизация запросов", IsBackground = true }.Start();
			new Thread(LPortWorkerThread) { Name = "Рабочий поток LPort-сервера", IsBackground = true }.Start();
			new Thread(QueueProcessingDirectorThread) { Name = "Директор потоков разбора запросов", IsBackground = true }.Start();
			// A due time of zero runs a second sync at once on a thread-pool thread; the TryEnter
			// in SynchronizeWithConfigurator makes any tick that overlaps a running sync return at
			// once.
			Timer configuratorSyncTimer = new Timer(a => SynchronizeWithConfigurator());
			configuratorSyncTimer.Change(TimeSpan.Zero, TimeSpan.FromMilliseconds(510));//не знаю зачем задаём такой странный период 510 миллисекунд
			this.configuratorSyncTimer = configuratorSyncTimer;
			sosUdpChannelManagerProvider = new UdpChannelManagerProvider(connectionSettings.UdpSosListenerPort);
			// When the local port equals the SOS listener port, the same provider instance is
			// reused for both kinds of traffic.
			udpChannelManagerProvider = connectionSettings.UdpLocalPort == connectionSettings.UdpSosListenerPort ? sosUdpChannelManagerProvider : new UdpChannelManagerProvider(connectionSettings.UdpLocalPort);
			if (connectionSettings.EnableUdpSosListener)
				udpSosListeners = Enumerable.Range(0, 0x3).Select(i => new UdpSosListener(this, sosUdpChannelManagerProvider)).ToArray();
			DeviceConnectionRequester = new DeviceConnectionRequester(this);
			DriverProvider = driverProvider;
		}

		/// <summary>
		/// Returns the live dictionary itself, not a copy.
		/// </summary>
		internal Dictionary<string, Queue> GetQueuesByName()
		{
			return queuesByNames;
		}

		/// <summary>
		/// Each queue is built in its own try block, so one that fails is logged and left out while
		/// the others are still created; the order is Null, Direct, AT, AT.SOS.
		/// </summary>
		void InitializeQueues()
		{
			List<Queue> queues = new List<Queue>();
			try
			{
				// Also kept in nullQueue as the fallback of GetQueueForDevice.
				Queue queue = nullQueue = new Queue(this, "Null", new NullChannelsPool()); //очередь для приборов, для которых не получилось получить коннектор
				queues.Add(queue);
			}
			catch (Exception ex)
			{
				ex.WriteException();
			}
			try
			{
				Queue queue = new Queue(this, "Direct", new DirectChannelsPool()); //прямое соединение по сети. tcp, udp
				queues.Add(queue);
			}
			catch (Exception ex)
			{
				ex.WriteException();
			}
			try
			{
				// GetModemManager returns null for a non-local host, and then neither AT queue is
				// built.
				IModemManager modemManager = ModemManager = GetModemManager(modemManagerSettings); //Менеджер модемов(удалённый - в новой версии не поддерживается)
				if (modemManager != null)
				{
					string consumerName = modemManagerSettings?.ConsumerName;
					try
					{
						Queue queue = new Queue(this, "AT", new AtChannelPool(modemManager, consumerName, ModemUsageKind.Regular));
						queues.Add(queue);
					}
					catch (Exception ex)
					{
						ex.WriteException();
					}
					try
					{
						// Same manager and consumer as the AT queue, but for SOS modem usage.
						Queue queue = new Queue(this, "AT.SOS", new AtChannelPool(modemManager, consumerName, ModemUsageKind.Sos));
						queues.Add(queue);
					}
					catch (Exception ex)
					{
						ex.WriteException();
					}
				}
			}
			catch (Exception ex)
			{
				ex.WriteException();
			}
			this.queues = queues.ToArray();
			// Names are distinct within this method, so ToDictionary cannot meet a duplicate key.
			queuesByNames = queues.ToDictionary(q => q.QueueName);
		}

		/// <summary>
		/// Falls back to the Null queue when the URL cannot be parsed or names a queue that was not
		/// built; InitializeQueues creates no queue named Old, so gsm devices land there too.
		/// </summary>
		Queue GetQueueForDevice(LPortDeviceState device)
		{
			string queueName = GetQueueNameForDevice(device);
			if (queueName != null)
			{
				Queue queue = queuesByNames.FindObject(queueName);
				if (queue != null)
					return queue;
			}
			return nullQueue;
		}

		/// <summary>
		/// Maps the scheme of RealUrl to a queue name: at-lapb-trf gives AT, gsm gives Old, and any
		/// other scheme, such as http, gives Direct; a URL that is not absolute gives null.
		/// </summary>
		internal string GetQueueNameForDevice(LPortDeviceState device)
		{
			Uri uri;
			if (!Uri.TryCreate(device.RealUrl, UriKind.Absolute, out uri))
				return null;
			switch (uri.Scheme)
			{
				case "at-lapb-trf":
				case "at-lapb-http-trf":
				case "at-lapb-https-trf":
					return "AT";
				case "gsm":
				case "gsm-http-trf":
				case "gsm-lapb-http-trf":
				case "gsm-lapb-trf":
				case "gsm-lapb-lapb-trf":
					return "Old";
				default:
					return "Direct";
			}
		}

		/// <summary>
		/// Returns an empty array when there is no modem manager or the call throws; the exception
		/// is logged.
		/// </summary>
		internal ModemInfo[] GetModemInfos()
		{
			try
			{
				if (ModemManager != null)
				{
					string consumerName = modemManagerSettings?.ConsumerName;
					return ModemManager.GetConsumerFixedModemInfos(consumerName);
				}
			}
			catch (Exception ex)
			{
				ex.WriteException();
			}
			return Array<ModemInfo>.Empty;
		}

		internal void SetModems(IEnumerable<IModemInfo> modems)
		{
			if (ModemManager != null)
				ModemManager.SetModems(modems);
		}

		/// <summary>
		/// Null settings or a local host give the shared LocalModemManager; any other host throws
		/// inside the try, is logged and yields null.
		/// </summary>
		static IModemManager GetModemManager(ModemManagerConnectionSettings modemManagerSettings)
		{
			try
			{
				if (modemManagerSettings != null && !ServerInfo.IsLocalHost(modemManagerSettings.Host))
					throw new NotImplementedException("Non-local modem managers disabled");
				return LocalModemManager;
			}
			catch (Exception ex)
			{
				ex.WriteException();
			}
			return null;
		}

		/// <summary>
		/// Loops once a second for the life of the process: it reports license loss, lets each
		/// queue adjust its processing threads and tells the diagnostics whether any queue is
		/// loaded. A failure in one queue is logged and does not skip the others.
		/// </summary>
		void QueueProcessingDirectorThread()
		{
			try
			{
				// Holds whether the previous check succeeded and starts true, so the message is
				// written on the first failed check and again only after validity was regained and
				// lost; the checks fail, fail, ok, fail write at the first and the fourth.
				bool checkLicenseValid_fail = true;
				while (true)
				{
					bool checkLicenseValid_success = IsLicenseValid;
					if (!checkLicenseValid_success && checkLicenseValid_fail)
						TraceHlp2.Write("Не найдена действующая лицензия");
					checkLicenseValid_fail = checkLicenseValid_success;

					bool queueIsLoaded = false;
					foreach (Queue queue in queues)
					{
						try
						{
							queue.RefreshProcessingThreads();
							if (queue.IsLoaded)
								queueIsLoaded = true;
						}
						catch (Exception ex)
						{
							TraceHlp2.WriteException(ex);
						}
					}
					DiagnosticsCollector.SetQueueIsLoaded(queueIsLoaded);
					Thread.Sleep(TimeSpan.FromSeconds(1));
				}
			}
			catch (Exception ex)
			{
				ex.WriteException();
			}
		}

		/// <summary>
		/// The lock only orders this read with the writer in SynchronizeDeviceList; the returned
		/// array is shared and must not be changed by callers.
		/// </summary>
		public LPortDeviceState[] DeviceStates
		{
			get
			{
				lock (deviceListLocker)
					return deviceStateList;
			}
		}

		/// <summary>
		/// TryEnter drops a call while another sync runs, so the constructor call and timer ticks
		/// never run SynchronizeDeviceList at the same time; exceptions are logged and the next
		/// tick tries again.
		/// </summary>
		void SynchronizeWithConfigurator()
		{
			if (!Monitor.TryEnter(configuratorSyncLocker))
				return;
			try
			{
				SynchronizeDeviceList();
			}
			catch (Exception ex)
			{
				ex.WriteException();
			}
			finally
			{
				Monitor.Exit(configuratorSyncLocker);
			}
		}

		/// <summary>
		/// Reuses the existing state object for each configured Id, creates one for a new Id and
		/// treats Ids left in the index as removed. Handler calls are collected first and run only
		/// after the new list and indexes are published, so handlers that look devices up find the
		/// new entries.
		/// </summary>
		void SynchronizeDeviceList()
		{
			Dictionary<Guid, LPortDeviceState> index = DeviceStates.ToDictionary(deviceState => deviceState.Id);
			bool outputDeviceListChanged = false;
			List<Action> pendingEvents = new List<Action>();
			// Change checks compare the old fields before they are overwritten below, which is why
			// the event decisions come first in the lambda.
			LPortDeviceState[] deviceStateList = deviceListGetter().Select(deviceInfo =>
			{
				LPortDeviceState deviceState = index.GetValueOrDefault(deviceInfo.Id);
				index.Remove(deviceInfo.Id);
				// Only a name change, an enablement change, an addition or a removal counts as a
				// visible change; URL or ChangeTick changes fire handlers but leave the journal
				// and indexes untouched.
				if (deviceState == null || deviceState.Name != deviceInfo.Name || deviceState.IsEnabled != deviceInfo.IsEnabled)
					outputDeviceListChanged = true;
				if (deviceState == null)
				{
					// The node wraps the new state, and FindDevice gets the device back from such
					// a node when it is a subscription handle.
					deviceState = new LPortDeviceState(deviceInfo.Id, this);
					deviceState.Node = new LPortDeviceNode(deviceState);
					pendingEvents.Add(() => OnDeviceAdded(deviceState));
				}
				else
				{
					if (deviceState.IsEnabled != deviceInfo.IsEnabled)
						pendingEvents.Add(() => OnDeviceIsEnabledChanged(deviceState));
					// DeviceRecalc compares configChangeTick with ChangeTick to decide whether a
					// config read is needed.
					if (deviceState.ChangeTick != deviceInfo.ChangeTick)
						pendingEvents.Add(() => OnDeviceConfigReadRequested(deviceState));
					if (deviceState.Url != deviceInfo.Url)
						pendingEvents.Add(() => OnDeviceUrlChanged(deviceState));
				}
				deviceState.Name = deviceInfo.Name;
				deviceState.IsEnabled = deviceInfo.IsEnabled;
				deviceState.Url = deviceInfo.Url;
				deviceState.ChangeTick = deviceInfo.ChangeTick;
				deviceState.IsLogEnabled = deviceInfo.IsLogEnabled;
				return deviceState;
			}).ToArray();
			// Ids still in the index had no configured entry, so those devices are reported as
			// removed.
			if (index.Count > 0)
			{
				outputDeviceListChanged = true;
				pendingEvents.AddRange(index.Values.Select(device => new Action(() => OnDeviceRemoved(device))));
			}
			if (outputDeviceListChanged)
				deviceListChangedHistory.AddValue(new OpcValue(DateTime.UtcNow, 0, OpcQuality.Good));
			lock (deviceListLocker)
			{
				this.deviceStateList = deviceStateList;
				if (outputDeviceListChanged)
				{
					// On duplicate names the first device with that name is the one found by name.
					deviceStateIndex = deviceStateList.GroupBy(deviceState => deviceState.Name).ToDictionary(group => group.Key, group => group.First());
					deviceStateIndex_ById = deviceStateList.ToDictionary(deviceState => deviceState.Id);
				}
			}
			// Runs outside deviceListLocker; each handler only marks the device in the recalc set
			// and signals the synchronization thread.
			foreach (Action action in pendingEvents)
				action();
		}

		internal LPortDeviceState FindDeviceByName(string name)
		{
			lock (deviceListLocker)
				return deviceStateIndex.FindObject(name);
		}

		internal LPortDeviceState FindDeviceById(Guid deviceId)
		{
			lock (deviceListLocker)
				return deviceStateIndex_ById.FindObject(deviceId);
		}

		/// <summary>
		/// The root is null and children come from device.GetItemChildren with property children
		/// hidden; reads go through AsyncRead and AsyncReadHistory, which route them to the
		/// device's queue.
		/// </summary>
		SimpleTreeDataSource<IItem> GetNativeItemsSource(LPortDeviceState device)
		{
			return new SimpleTreeDataSource<IItem>() //Этот источник выделен отдельно только для того, чтобы в отдельной папке у прибора располагались объекты, которые определяются его ini-файлом.
			{
				RootGetter = () => null,
				ChildrenGetter = item => FilterItems(device.GetItemChildren(item)),
				NameGetter = item => GetOpcItemName(item),
				ChildFinder = (item, childName) =>
				{
					IItem child = device.FindItemByName(item, childName);
					return child != null ? new FindResult<IItem>(true, child) : new FindResult<IItem>(false, null);
				},
				PropertyGetter = item => GetItemProperties(device, item),
				IsItem_Getter = IsItem,
				DaReader = (item, callback) => AsyncRead(device, item, callback),
				HdaReader = (item, startTime, endTime, callback) => AsyncReadHistory(device, item, startTime, endTime, callback),
			};
		}

		internal static string GetOpcItemName(IItem item)
		{
			return item.Kind == ItemKind.Property ? PropertyNamePrefix + item.OpcPropertyId : item.Name;
		}

		/// <summary>
		/// Every history item is a leaf; a DA read returns its last value, or a BadOutOfService
		/// value stamped now when it has none, and an HDA read returns all stored values whatever
		/// start and end were asked for.
		/// </summary>
		static SimpleDataSource<HistoryItem> GetServerHistoryItemsSource(params HistoryItem[] items)
		{
			return new SimpleDataSource<HistoryItem>(items)
			{
				NameGetter = item => item.Name,
				IsItem_Getter = a => true,
				DaReader = (item, callback) => callback(item.LastValue ?? new OpcValue(DateTime.UtcNow, null, OpcQuality.BadOutOfService), null),
				HdaReader = (item, startTime, endTime, callback) => callback(item.Values, null),
			};
		}
		/// <summary>
		/// Each counter item also gets a subfolder holding a current-value item named Текущие
		/// данные and the counter's history items.
		/// </summary>
		static SimpleDataSource<IDataItem> GetServerDeviceItemsSource(LPortDeviceState device, params IDataItem[] items)
		{
			var simpleDataSource = GetServerDeviceItemsSource_Plain(device, null, items);
			simpleDataSource.SubSourceGetter = (IDataItem item) =>
				new CombiningDataSource(
					GetServerDeviceItemsSource_Plain(device, "Текущие данные", item),
					GetServerHistoryItemsSource(device.GetHistoryItems(item)));
			return simpleDataSource;
		}

		/// <summary>
		/// When name is given, every item in this source is shown under that name, which is how the
		/// single item in the subfolder gets its fixed label; DA reads compute the value at the
		/// current UTC time.
		/// </summary>
		static SimpleDataSource<IDataItem> GetServerDeviceItemsSource_Plain(LPortDeviceState device, string name, params IDataItem[] items)
		{
			return new SimpleDataSource<IDataItem>(items)
			{
				NameGetter = item => name ?? item.Name,
				PropertyGetter = item => item.GetProperties(device),
				IsItem_Getter = item => true,
				DaReader = (item, callback) =>
				{
					DateTime currentTime = DateTime.UtcNow;
					var value = item.GetCurrentValue(device, currentTime);
					callback(value, null);
				},
			};
		}

		/// <summary>
		/// Builds a fresh filtered array on every call.
		/// </summary>
		LPortDeviceState[] ActiveDeviceList
		{
			get { return DeviceStates.Where(device => device.IsEnabled).ToArray(); }
		}

		/// <summary>
		/// The device handlers below do no work themselves: each traces and marks the device for
		/// recalculation on the synchronization thread.
		/// </summary>
		internal void OnDeviceAdded(LPortDeviceState device)
		{
			RequestQueueingTraceSource.Write("OnDeviceAdded: {0}", device);
			EnqueueOperations(Operations.DeviceRecalc, device);
		}

		internal void OnDeviceRemoved(LPortDeviceState device)
		{
			RequestQueueingTraceSource.Write("OnDeviceRemoved: {0}", device);
			// IsDeleted is set before queuing, so the next recalc produces no requests and a null
			// next time, which hands an empty request list to the device's queue and removes its
			// time-queue entry.
			device.IsDeleted = true;
			EnqueueOperations(Operations.DeviceRecalc, device);
		}

		internal void OnDeviceIsEnabledChanged(LPortDeviceState device)
		{
			RequestQueueingTraceSource.Write("OnDeviceIsEnabledChanged: {0}", device);
			EnqueueOperations(Operations.DeviceRecalc, device);
		}

		internal void OnDeviceUrlChanged(LPortDeviceState device)
		{
			RequestQueueingTraceSource.Write("OnDeviceUrlChanged: {0}", device);
			EnqueueOperations(Operations.DeviceRecalc, device);
		}

		internal void OnDeviceConfigReadRequested(LPortDeviceState device)
		{
			RequestQueueingTraceSource.Write("OnDeviceConfigReadRequested: {0}", device);
			EnqueueOperations(Operations.DeviceRecalc, device);
		}

		/// <summary>
		/// The device may be null for an unknown Id; the flags are still set, so every DA and HDA
		/// subscription is resynchronized and HDA items are checked for validity again.
		/// </summary>
		internal void OnDeviceConfigChanged(Guid deviceId)
		{
			LPortDeviceState device = FindDeviceById(deviceId);
			RequestQueueingTraceSource.Write("OnDeviceConfigChanged: {0}", device);
			EnqueueOperations(Operations.InvalidateItems | Operations.ProcessDa | Operations.ProcessHda | Operations.DeviceRecalc, device);
		}

		internal void EnqueueDeviceRecalc(LPortDeviceState device)
		{
			RequestQueueingTraceSource.Write("EnqueueDeviceRecalc: {0}", device);
			EnqueueOperations(Operations.DeviceRecalc, device);
		}

		internal void OnDeviceCallFinished(LPortDeviceState device)
		{
			RequestQueueingTraceSource.Write("OnDeviceCallFinished: {0}", device);
			EnqueueOperations(Operations.DeviceRecalc, device);
		}

		internal void OnDaServerStateAdded(DaServerState state)
		{
		}

		internal void OnDaServerStateRemoved(DaServerState state)
		{
			RequestQueueingTraceSource.Write("OnDaServerStateRemoved");
			// Devices are found through the item handles of all the removed server's groups;
			// handles that resolve to no device are dropped, and repeats collapse in the Id-keyed
			// set.
			var devices = state.Groups.SelectMany(group => group.Items)
				.Select(item => FindDevice(item.ItemHandle))
				.Where(device => device != null);
			EnqueueOperations(Operations.ProcessDa | Operations.ProcessHda | Operations.DeviceRecalc, devices);
		}

		internal void OnDaGroupAdded(DaServerState state, DaGroupState group)
		{
		}

		internal void OnDaGroupRemoved(DaServerState state, DaGroupState group)
		{
			RequestQueueingTraceSource.Write("OnDaGroupRemoved: {0}", group.Name);
			OnDaGroupRemovedOrChanged(state, group);
		}

		internal void OnDaGroupStateChanged(DaServerState state, DaGroupState group)
		{
			RequestQueueingTraceSource.Write("OnDaGroupStateChanged: {0}", group.Name);
			OnDaGroupRemovedOrChanged(state, group);
		}

		void OnDaGroupRemovedOrChanged(DaServerState state, DaGroupState group)
		{
			var devices = group.Items.Select(item => FindDevice(item.ItemHandle))
				.Where(device => device != null);
			EnqueueOperations(Operations.ProcessDa | Operations.ProcessHda | Operations.DeviceRecalc, devices);
		}

		internal void OnDaItemAdded(DaServerState state, DaItem daItem)
		{
			RequestQueueingTraceSource.Write("OnDaItemAdded: {0}", daItem.ItemId);
			OnDaItemAddedOrRemovedOrChanged(state, daItem);
		}

		internal void OnDaItemRemoved(DaServerState state, DaItem item)
		{
			RequestQueueingTraceSource.Write("OnDaItemRemoved: {0}", item.ItemId);
			OnDaItemAddedOrRemovedOrChanged(state, item);
		}

		internal void OnDaItemStateChanged(DaServerState state, DaItem item)
		{
			RequestQueueingTraceSource.Write("OnDaItemStateChanged: {0}", item.ItemId);
			OnDaItemAddedOrRemovedOrChanged(state, item);
		}

		void OnDaItemAddedOrRemovedOrChanged(DaServerState state, DaItem item)
		{
			// FindDevice may return null here; EnqueueOperationsInternal then skips the device,
			// but the DA and HDA resync flags still take effect.
			var device = FindDevice(item.ItemHandle);
			EnqueueOperations(Operations.ProcessDa | Operations.ProcessHda | Operations.DeviceRecalc, device);
		}

		internal void OnHdaServerStateAdded(HdaServerState state)
		{
		}

		internal void OnHdaServerStateRemoved(HdaServerState state)
		{
			RequestQueueingTraceSource.Write("OnHdaServerStateRemoved");
			var devices = state.Advisings.Select(item => FindDevice(item.ItemHandle))
				.Where(device => device != null);
			EnqueueOperations(Operations.ProcessHda | Operations.DeviceRecalc, devices);
		}

		internal void OnHdaAdvisingAdded(HdaServerState state, HdaItemAdvising adv)
		{
			RequestQueueingTraceSource.Write("OnHdaAdvisingAdded: {0}", adv.Item.ItemId);
			// The new advising is added at once through the onlyAdd path, without a full HDA
			// resync, so the DeviceRecalc queued next already sees it; the DA list is empty
			// because only this advising is added.
			ProcessDeviceHdaAdvisings(new[] { adv }, Array<DaItem>.Empty, a => a.Item.IsValid, (LPortDeviceState _device, IItem item) => _device.IsItemValid(item), DateTime.UtcNow, true);
			var device = FindDevice(adv.ItemHandle);
			EnqueueOperations(Operations.DeviceRecalc, device);
		}

		internal void OnHdaAdvisingRemoved(HdaServerState state, HdaItemAdvising adv)
		{
			RequestQueueingTraceSource.Write("OnHdaAdvisingRemoved: {0}", adv.Item.ItemId);
			// Removal needs the full HDA resync, because the onlyAdd path never removes states.
			OnHdaAdvisingAddedOrRemoved(state, adv);
		}

		void OnHdaAdvisingAddedOrRemoved(HdaServerState state, HdaItemAdvising adv)
		{
			var device = FindDevice(adv.ItemHandle);
			EnqueueOperations(Operations.ProcessHda | Operations.DeviceRecalc, device);
		}

		internal void OnServerSettingsChanged()
		{
			RequestQueueingTraceSource.Write("OnServerSettingsChanged");
			// Settings supply the read intervals used during recalculation, so every enabled
			// device is recalculated.
			EnqueueOperations(Operations.DeviceRecalc, ActiveDeviceList);
		}

		internal void OnServerTimeSyncSettingsChanged()
		{
			RequestQueueingTraceSource.Write("OnServerTimeSyncSettingsChanged");
			EnqueueOperations(Operations.DeviceRecalc, ActiveDeviceList);
		}

		void EnqueueOperations(Operations operations, params LPortDeviceState[] devices)
		{
			EnqueueOperations(operations, devices.AsEnumerable());
		}

		/// <summary>
		/// Producers call this variant, which also signals the wake event; the synchronization
		/// thread calls EnqueueOperationsInternal directly, since it dequeues right after.
		/// </summary>
		void EnqueueOperations(Operations operations, IEnumerable<LPortDeviceState> devices)
		{
			EnqueueOperationsInternal(operations, devices);
			wakeUpQueueSynchronization.Set();
		}

		/// <summary>
		/// The flags are merged even when no device is given, and null devices are skipped. The
		/// trace omits a bare DeviceRecalc with no devices, which the synchronization thread
		/// produces on every pass.
		/// </summary>
		void EnqueueOperationsInternal(Operations operations, IEnumerable<LPortDeviceState> devices)
		{
			int count = 0;
			lock (operationsQueue_Locker)
			{
				pendingOperations |= operations;
				foreach (LPortDeviceState device in devices)
				{
					if (device != null)
					{
						deviceRecalcQueue_Dict[device.Id] = device;
						count++;
					}
				}
			}
			if (operations != Operations.DeviceRecalc || count > 0)
				RequestQueueingTraceSource.Write("ENQUEUED {0}, devices.Count = {1}", operations, count);
		}

		/// <summary>
		/// Bit flags, so pending work from many events merges into one value; for example ProcessDa
		/// | DeviceRecalc is 0x2 | 0x8 = 0xA.
		/// </summary>
		[Flags]
		private enum Operations
		{
			None = 0x0,
			InvalidateItems = 0x1,
			ProcessDa = 0x2,
			ProcessHda = 0x4,
			DeviceRecalc = 0x8,
		}

		/// <summary>
		/// Takes and resets both the flags and the device set under one lock, so work enqueued
		/// afterwards waits for the next pass rather than being lost.
		/// </summary>
		LPortDeviceState[] DequeueOperations(out Operations operations)
		{
			lock (operationsQueue_Locker)
			{
				operations = pendingOperations;
				pendingOperations = Operations.None;
				LPortDeviceState[] deviceList = deviceRecalcQueue_Dict.Values.ToArray();
				deviceRecalcQueue_Dict.Clear();
				return deviceList;
			}
		}

		/// <summary>
		/// On each pass this moves due time-queue devices into the recalc set and takes all pending
		/// work. It runs invalidation, the DA resync and the HDA resync in that order, then
		/// recalculates each taken device and stores its next time. It then waits until the
		/// earliest time-queue entry, at most 10 seconds, or until signalled.
		/// </summary>
		void QueueSynchronizationThread()
		{
			try
			{
				var defaultWakeInterval = TimeSpan.FromSeconds(10);
				while (true)
				{
					LPortDeviceState[] deviceListFromTimeQueue = DequeueDevicesFromTimeQueue(DateTime.UtcNow);
					EnqueueOperationsInternal(Operations.DeviceRecalc, deviceListFromTimeQueue);

					Operations operations;
					LPortDeviceState[] devices = DequeueOperations(out operations);
					// && binds tighter than ||, so the trace is written for any flag other than
					// None or a bare DeviceRecalc, or whenever devices were taken.
					if (operations != Operations.None && operations != Operations.DeviceRecalc || devices.Length != 0)
						RequestQueueingTraceSource.Write("DEQUEUED {0}, devices.Count = {1}", operations, devices.Length);

					try
					{
						// Invalidation runs before the resyncs in the same pass, and the HDA
						// resync's filter checks a.Item.IsValid.
						if ((operations & Operations.InvalidateItems) != 0)
						{
							RequestQueueingTraceSource.Write("InvalidateItems");
							//А проверять всё-таки нужно не для одного прибора, а для любого!
							ProcessItems(HdaServerState.AllServerStates.SelectMany(hdaServer => hdaServer.Items),
								(device, item) => device.IsItemValid(item),
								item => item.IsValid = false);
							RequestQueueingTraceSource.Write("InvalidateItems FINISHED");
						}
						if ((operations & Operations.ProcessDa) != 0)
						{
							RequestQueueingTraceSource.Write("ProcessDa");
							// Only DA items with an UpdateRate are treated as subscriptions.
							ProcessDeviceDaAdvisings(DaServerState.AllServerStates.SelectMany(server => server.Groups)
								.SelectMany(group => group.Items)
								.Where(item => item.UpdateRate != null), (device, item) => device.IsItemValid(item));
							RequestQueueingTraceSource.Write("ProcessDa FINISHED");
						}
						if ((operations & Operations.ProcessHda) != 0)
						{
							RequestQueueingTraceSource.Write("ProcessHda");
							ProcessDeviceHdaAdvisings(HdaServerState.AllServerStates.SelectMany(hdaServer => hdaServer.Advisings),
								DaServerState.AllServerStates.SelectMany(server => server.Groups)
									.SelectMany(group => group.Items)
									.Where(item => item.UpdateRate != null), a => a.Item.IsValid, (device, item) => device.IsItemValid(item), DateTime.UtcNow, false);
							RequestQueueingTraceSource.Write("ProcessHda FINISHED");
						}

						if (devices.Length > 0)
						{
							LPortCommonServerSettings settings = configurator.ServerSettings.CommonServerSettings;
							DateTime currentTime = DateTime.UtcNow;
							foreach (LPortDeviceState device in devices)
							{
								RequestQueueingTraceSource.Write("DeviceRecalc: {0}", device);
								// Deleted or disabled devices get no requests and a null next
								// time, which removes them from the time queue.
								DeviceRecalcResult deviceResult = device.IsDeleted || !device.IsEnabled ?
									new DeviceRecalcResult { ReadyRequests = Array<Request>.Empty, NextRecalcTime = null } :
									DeviceRecalc
									(	device,
										currentTime,
										settings,
										_device => _device.Config == null,
										_device => _device.configChangeTick != _device.ChangeTick,
										_device => LPortDeviceChannelBuilder.IsBinaryConfigNeeded(_device.RealUrl) && _device.ConfigManager.GetRuntimeConfig() == null,
										(_device, userConfigReadRequest) => userConfigReadRequest == null || userConfigReadRequest.CallsCount < 3 || userConfigReadRequest.ConfigChangeTick != _device.ChangeTick, //Попыток - 3!
										(_device, userConfigReadRequest) => userConfigReadRequest.CallsCount == 0 || !_device.LastCallFinishTime.HasValue ? currentTime :
											_device.LastCallFinishTime.Value + TimeSpan.FromSeconds(5),
										_device => !_device.LastCallFinishTime.HasValue ? currentTime :
											_device.LastCallFinishTime.Value + TimeSpan.FromMinutes(5),
										daState => daState.GetNextReadTime(),
										(_device, readyAdvisings, _settings) => GetNextDaAdviseReadTime(_device, readyAdvisings, currentTime, _settings),
										hdaState => hdaState.GetNextReadTime(),
										(_device, readyAdvisings, _settings) => GetNextHdaAdviseReadTime(_device, readyAdvisings, currentTime, _settings),
										_device => _device.IsAdjustTimeEnabled && _device.IsAdjustTimeNeeded() ? _device.LastTimeSyncTime + TimeSpan.FromDays(1) ?? currentTime : (DateTime?) null
									);
								Request[] requests = deviceResult.ReadyRequests;
								DateTime? nextTime = deviceResult.NextRecalcTime;
								RequestQueueingTraceSource.Write("DeviceRecalcResult: requests = {0}, nextTime = {1} (in {2})", requests.Length, nextTime, nextTime - currentTime);
								// The queue is looked up from the device's current RealUrl on each
								// recalc.
								Queue queue = GetQueueForDevice(device);
								Log(device, $"enqueue {JoinToString(requests)}");
								// Hands the full list of ready requests to the queue, which
								// matches it against what it already holds for the device; an
								// empty list is passed too.
								queue.SynchronizeRequestsWithQueue(device, requests);
								// A null nextTime removes the device's timed entry; the device is
								// then recalculated only when an event marks it.
								EnqueueDeviceToTimeQueue(device, nextTime);
							}
						}
					}
					catch (Exception ex)
					{
						ex.WriteException();
					}

					// An earliest entry 3 seconds ahead gives a 3-second wait; an empty heap, or
					// an entry 30 seconds ahead, gives the 10-second cap; an overdue entry gives a
					// non-positive span, so the loop runs again at once.
					DateTime? timeQueueNextTime = GetTimeQueueNextTime();
					TimeSpan? timeQueueWaitTime = timeQueueNextTime - DateTime.UtcNow;
					RequestQueueingTraceSource.Write("TimeQueueNextTime = {0} (in {1})", timeQueueNextTime, timeQueueWaitTime);
					TimeSpan waitTime = timeQueueWaitTime ?? defaultWakeInterval;
					waitTime = TorteBex.Library.Calculations.TimeSpanHlp.Min(waitTime, defaultWakeInterval); //в любом случае проснёмся каждые 10с, даже если очередь пустая
					if (waitTime > TimeSpan.Zero)
					{
						RequestQueueingTraceSource.Write("WaitOperations for up to {0}", waitTime);
						wakeUpQueueSynchronization.WaitOne(waitTime);
					}
				}
			}
			catch (Exception ex)
			{
				ex.WriteException();
			}
		}

		/// <summary>
		/// Joins display names with commas and appends item name, start and end in brackets for HDA
		/// reads, as in A, B(item, start, end).
		/// </summary>
		static string JoinToString(Request[] requests)
		{
			StringBuilder s = new StringBuilder();
			foreach (Request request in requests)
			{
				if (s.Length > 0)
					s.Append(", ");
				s.Append(request.DisplayName);
				HdaReadRequest hdaReadRequest = request as HdaReadRequest;
				if (hdaReadRequest != null)
					s.AppendFormat("({0}, {1}, {2})", hdaReadRequest.ItemRequest.Item.Name, hdaReadRequest.ItemRequest.StartTime, hdaReadRequest.ItemRequest.EndTime);
			}
			return s.ToString();
		}

		/// <summary>
		/// Adds, moves or removes the device's single heap entry: a time with no handle adds an
		/// entry and records its handle, a time with a handle replaces the entry, and null deletes
		/// it.
		/// </summary>
		private void EnqueueDeviceToTimeQueue(LPortDeviceState device, DateTime? time)
		{
			var handle = deviceTimeQueue_Handles.FindObject(device.Id);
			if (time != null)
			{
				if (handle == null)
				{
					deviceTimeQueue.Add(ref handle, new TimeQueueEntry<LPortDeviceState> { Time = time.Value, Item = device });
					deviceTimeQueue_Handles[device.Id] = handle;
				}
				else
				{
					deviceTimeQueue.Replace(handle, new TimeQueueEntry<LPortDeviceState> { Time = time.Value, Item = device });
				}
			}
			else
			{
				if (handle != null)
				{
					deviceTimeQueue.Delete(handle);
					deviceTimeQueue_Handles.Remove(device.Id);
				}
			}
		}

		/// <summary>
		/// Pops every entry whose time is at or before currentTime, earliest first, and forgets its
		/// handle so that a later EnqueueDeviceToTimeQueue adds a fresh entry.
		/// </summary>
		private LPortDeviceState[] DequeueDevicesFromTimeQueue(DateTime currentTime)
		{
			List<LPortDeviceState> devices = new List<LPortDeviceState>();
			while (deviceTimeQueue.Count > 0)
			{
				TimeQueueEntry<LPortDeviceState> entry = deviceTimeQueue.FindMin();
				if (entry.Time > currentTime)
					break;
				LPortDeviceState device = entry.Item;
				devices.Add(device);
				deviceTimeQueue.DeleteMin();
				deviceTimeQueue_Handles.Remove(device.Id);
			}
			return devices.ToArray();
		}

		private DateTime? GetTimeQueueNextTime()
		{
			if (deviceTimeQueue.Count > 0)
				return deviceTimeQueue.FindMin().Time;
			else
				return null;
		}

		/// <summary>
		/// Heap element; the comparer orders by Time alone, so entries with equal times come out in
		/// no defined order.
		/// </summary>
		private struct TimeQueueEntry<T>
		{
			public DateTime Time;
			public T Item;
			public static readonly IComparer<TimeQueueEntry<T>> Comparer = new TimeComparer();

			private class TimeComparer : IComparer<TimeQueueEntry<T>>
			{
				public int Compare(TimeQueueEntry<T> x, TimeQueueEntry<T> y)
				{
					return x.Time.CompareTo(y.Time);
				}
			}
		}


		/// <summary>
		/// Runs once a second: it answers DA subscriptions that need no device call, pushes server
		/// history to HDA subscribers, logs queues when enabled and lets each enabled device record
		/// history. An exception is logged and the loop continues.
		/// </summary>
		void LPortWorkerThread()
		{
			try
			{
				while (true)
				{
					try
					{
						ProcessImmediateDaAdvisings(DaServerState.AllServerStates.SelectMany(server => server.Groups)
							.SelectMany(group => group.Items)
							.Where(item => item.UpdateRate != null), (device, item) => device.IsItemValid(item), (advising, _currentTime) =>
							{
                                // With no value yet, the MinValue timestamp makes the subscription
                                // due at once; otherwise it is due once UpdateRate has passed, so
                                // a 5-second rate and a value stamped 10:00:00 are due from
                                // 10:00:05.
                                DateTime lastValueTime = advising.LastValue.OrDefault(DefaultDaOpcValue).TimeStamp;

                                DateTime? time = advising.UpdateRate != null ? (DateTime?)lastValueTime + advising.UpdateRate.Value : null;
								return time.HasValue && time.Value <= _currentTime;
							}, DateTime.UtcNow);
						ProcessImmediateHdaAdvisings();
						if (IsQueueLoggingEnabled)
							foreach (Queue queue in queues)
								queue.LogQueue();

						DateTime currentTime = DateTime.UtcNow;
						foreach(var device in this.ActiveDeviceList)
						{
							device.Historize(currentTime);
						}
					}
					catch (Exception ex)
					{
						ex.WriteException();
					}
					Thread.Sleep(TimeSpan.FromSeconds(1)); //Запросы к устройствам должны уйти, за это отвечают очереди.
				}
			}
			catch (Exception ex)
			{
				ex.WriteException();
			}
		}

		public int? GetQueuePosition(LPortDeviceState device)
		{
			return GetQueueForDevice(device).GetQueuePosition(device);
		}

		/// <summary>
		/// Requests go to the queue picked from the URL of the request's device.
		/// </summary>
		internal IRequestToken Enqueue(Request request)
		{
			return GetQueueForDevice(request.Device).Enqueue(request);
		}

        /// <summary>
        /// Marks an HDA item invalid when its handle resolves to a device item that the device no
        /// longer accepts; handles that do not resolve are left unchanged.
        /// </summary>
        void ProcessItems(IEnumerable<HdaItem> hdaItems,
                          Func<LPortDeviceState, IItem, bool> isItemValidGetter,
                          Action<HdaItem> setItemInvalid)
        {
            try
            {
                foreach(var hdaItem in hdaItems.Where(hdaItem =>
                                                      {
                                                          LPortDeviceState device = FindDevice(hdaItem.ItemHandle);
                                                          IItem item = FindItem<IItem>(hdaItem.ItemHandle);
                                                          if(device == null || item == null)
                                                              return false;
                                                          return !isItemValidGetter(device, item);
                                                      }))
                {
                    setItemInvalid(hdaItem);
                }
            }
            catch(Exception ex)
            {
                ex.WriteException();
            }
        }

		/// <summary>
		/// Keeps one state for each DA subscription whose native item is readable and valid for its
		/// device: states are created for new subscriptions and dropped for those no longer listed,
		/// then regrouped by device for FindAllDaAdvisings.
		/// </summary>
		void ProcessDeviceDaAdvisings(IEnumerable<DaItem> advisings, Func<LPortDeviceState, IItem, bool> isItemValidGetter)
		{
			Synchronize(
				advisings.Select(advising => new { Advising = advising, Device = FindDevice(advising.ItemHandle), Item = FindItem<IItem>(advising.ItemHandle) })
					.Where(a => a.Device != null && a.Item != null && a.Item.IsOperationSupported(ItemOperation.Read) && isItemValidGetter(a.Device, a.Item)),
				a => a.Advising,
				nativeDaAdvisingStates,
				a => new DaItemAdvisingState(a.Device, a.Item, a.Advising),
				advisingState => { }
			);
			lock (nativeDaAdvisingStatesByDevice_locker)
			{
				RequestQueueingTraceSource.Write("ProcessDa: Advisings.Count = {0}", nativeDaAdvisingStates.Count);
				nativeDaAdvisingStatesByDevice = nativeDaAdvisingStates.Values
					.GroupBy(advisingState => advisingState.Device)
					.ToDictionary(group => group.Key, group => group.ToList());
			}
		}

		/// <summary>
		/// Picks due subscriptions that can be answered without a device call: local data items,
		/// server history items, and native items that support neither kind of read or are no
		/// longer valid.
		/// </summary>
		void ProcessImmediateDaAdvisings(IEnumerable<DaItem> advisings, Func<LPortDeviceState, IItem, bool> isItemValidGetter,
										 Func<DaItem, DateTime, bool> isTimeToReadItem, DateTime currentTime)
		{
			foreach (var _advising in advisings.Where(advising => isTimeToReadItem(advising, currentTime))
				.Select(advising => new { Advising = advising, Device = FindDevice(advising.ItemHandle), Item = FindItem<IItem>(advising.ItemHandle), DataItem = FindItem<IDataItem>(advising.ItemHandle), HistoryItem = FindItem<HistoryItem>(advising.ItemHandle) })
				.Where(a => a.DataItem != null || a.HistoryItem != null || (a.Item != null && (!(a.Item.IsOperationSupported(ItemOperation.Read) || a.Item.IsOperationSupported(ItemOperation.HistoryRead)) || !isItemValidGetter(a.Device, a.Item)))))
			{
				try
				{
					// Checked in this order, so a handle that resolves to a local data item is
					// answered from it first.
					if (_advising.DataItem != null)
					{
						var value = _advising.DataItem.GetCurrentValue(_advising.Device, currentTime);
						_advising.Advising.OnData(value);
					}
					else if (_advising.HistoryItem != null)
					{
						// A history item with no value yet sends nothing.
						var value = _advising.HistoryItem.LastValue;
						if (value != null)
							_advising.Advising.OnData(value);
					}
					else if (_advising.Item != null)
					{
						IItem item = _advising.Item;
						// Property items are answered from the value stored on the device with
						// Good quality; an invalid item gets BadConfigurationError, and any other
						// kind gets BadOutOfService with a null value.
						object value = item.Kind == ItemKind.Property ? _advising.Device.FindPropertyValue(item).ParseValue(item.ValueType) : null;
						bool isItemValid = _advising.Device.IsItemValid(item);
						_advising.Advising.OnData(new OpcValue(DateTime.UtcNow, value, 
							!isItemValid ? OpcQuality.BadConfigurationError : item.Kind == ItemKind.Property ? OpcQuality.Good : OpcQuality.BadOutOfService));
					}
				}
				catch (Exception ex)
				{
					// A failing subscription is logged, and the loop goes on with the rest.
					TraceHlp2.WriteException(new Exception($"Ошибка обработки Da подписки {_advising.Advising.ClientHandle} для итема '{_advising.Advising.ItemId}'", ex));
				}
			}
		}

		/// <summary>
		/// Builds the HDA state set from HDA advisings that pass isHdaAdvisingValidGetter on
		/// history-readable items, and from DA subscriptions on items that support history reads
		/// but not plain reads. With onlyAdd, states are added and grouped without removing any;
		/// otherwise the set is fully synchronized and every per-device map is rebuilt.
		/// </summary>
		void ProcessDeviceHdaAdvisings(IEnumerable<HdaItemAdvising> hdaAdvisings, IEnumerable<DaItem> daAdvisings,
									Func<HdaItemAdvising, bool> isHdaAdvisingValidGetter, Func<LPortDeviceState, IItem, bool> isItemValidGetter, DateTime currentTime, bool onlyAdd)
		{
			var hdaItemAdvisings =
				hdaAdvisings.Where(isHdaAdvisingValidGetter)
				.Select(advising => new { Advising = (IItemAdvising) new HdaItemAdvisingWrapper(advising), Device = FindDevice(advising.ItemHandle), Item = FindItem<IItem>(advising.ItemHandle) })
				.Where(a => a.Device != null && a.Item != null && a.Item.IsOperationSupported(ItemOperation.HistoryRead));

			var historyOnlyDaAdvisings = daAdvisings
				.Select(advising => new {Advising = advising, Device = FindDevice(advising.ItemHandle), Item = FindItem<IItem>(advising.ItemHandle)})
				.Where(a => a.Device != null && a.Item != null && a.Item.IsOperationSupported(ItemOperation.HistoryRead) &&
				            !a.Item.IsOperationSupported(ItemOperation.Read) && isItemValidGetter(a.Device, a.Item));

			// A history-only DA subscription is wrapped with a start two hours before the device's
			// current time, or before server time when the device time is unknown; 10:00 gives
			// 08:00.
			var daItemAdvisings = historyOnlyDaAdvisings.Select(a => new
			{
				Advising = (IItemAdvising) new DaItemAdvisingWrapper(a.Advising,
					a.Device.CurrentDeviceTime(currentTime).OrDefault(currentTime).AddHours(-2)),
				a.Device, a.Item
			});

			var allAdvisings = hdaItemAdvisings.Concat(daItemAdvisings);

			// HDA subscriptions on server HistoryItem nodes are kept apart, because
			// ProcessImmediateHdaAdvisings answers them locally.
			var advisingsHistoryItems = 
				hdaAdvisings
				.Select(advising => new { Advising = advising, Item = FindItem<HistoryItem>(advising.ItemHandle) })
				.Where(a => a.Item != null);

			if (onlyAdd)
			{
				lock (nativeHdaAdvisingStatesByDevice_locker)
				{
					// AddNewToDict returns existing states as well as new ones, so each returned
					// state goes into its device group and may raise the device's latest start
					// time.
					foreach (HdaAdvisingState advisingState in AddNewToDict(
						allAdvisings, 
						advising => advising.Advising,
						nativeHdaAdvisingStates,
						advising => new HdaAdvisingState(advising.Device, advising.Item, advising.Advising)))
					{
						nativeHdaAdvisingStatesByDevice.AddToGroupedDict(advisingState.Device, advisingState);
						DateTime? deviceAdviseDeep = nativeHdaAdviseDeepsByDevice.FindValue(advisingState.Device);
						// Keeps the latest LastStartTime per device: a state starting at 09:00
						// does not replace a stored 10:00, while one starting at 11:00 does.
						if (deviceAdviseDeep == null || deviceAdviseDeep.Value < advisingState.Advising.LastStartTime)
							nativeHdaAdviseDeepsByDevice[advisingState.Device] = advisingState.Advising.LastStartTime;
					}
					foreach (var _advising in advisingsHistoryItems)
						serverHdaAdvisings[_advising.Advising] = _advising.Item;
				}
			}
			else
			{
				lock (nativeHdaAdvisingStatesByDevice_locker)
				{
				// The whole rebuild runs under the lock, so FindReadyHdaAdvisings and
				// GetNativeStatAdviseDeep see either the old or the new maps.
				Synchronize(
					allAdvisings,
					advising => advising.Advising,
					nativeHdaAdvisingStates,
					advising => new HdaAdvisingState(advising.Device, advising.Item, advising.Advising),
					advisingState => { })
					;
				RequestQueueingTraceSource.Write("ProcessHda: Advisings.Count = {0}", nativeHdaAdvisingStates.Count);
				nativeHdaAdvisingStatesByDevice = nativeHdaAdvisingStates.Values
					.GroupBy(advisingState => advisingState.Device)
					.ToDictionary(group => group.Key, group => group.ToList());
				// Every group that GroupBy produces is non-empty, so the Max in
				// CalcDeviceAdviseDeep always has values here.
				nativeHdaAdviseDeepsByDevice = nativeHdaAdvisingStatesByDevice.Select(pair => pair.Key)
					.ToDictionary(d => d, d => CalcDeviceAdviseDeep(nativeHdaAdvisingStatesByDevice[d]));
				serverHdaAdvisings = advisingsHistoryItems.ToDictionary(adv => adv.Advising, adv => adv.Item);
				}
			}
		}

		/// <summary>
		/// Copies the map under the lock and calls subscribers outside it; each one gets all values
		/// of its history item, and a failure is logged without stopping the rest.
		/// </summary>
		void ProcessImmediateHdaAdvisings()
		{
			KeyValuePair<HdaItemAdvising, HistoryItem>[] advisings;
			lock (nativeHdaAdvisingStatesByDevice_locker)
			{
				advisings = serverHdaAdvisings.ToArray();
			}
			foreach (var advising in advisings)
			{
				try
				{
					advising.Key.OnDataChange(advising.Value.Values, null);
				}
				catch (Exception ex)
				{
					TraceHlp2.WriteException(new Exception($"Ошибка обработки Hda подписки {advising.Key.Item.ClientHandle} для итема '{advising.Key.Item.ItemId}'", ex));
				}
			}
		}

		public DateTime? GetNativeStatAdviseDeep(LPortDeviceState device)
		{
			lock (nativeHdaAdvisingStatesByDevice_locker)
			{
				return nativeHdaAdviseDeepsByDevice.FindValue(device);
			}
		}

		/// <summary>
		/// Recomputed on every device recalc; a device without HDA states loses its entry, so
		/// GetNativeStatAdviseDeep returns null for it.
		/// </summary>
		void RecalcNativeStatAdviseDeep(LPortDeviceState device)
		{
			lock (nativeHdaAdvisingStatesByDevice_locker)
			{
				var states = nativeHdaAdvisingStatesByDevice.FindObject(device).OrEmpty();
				if (states.Count > 0)
					nativeHdaAdviseDeepsByDevice[device] = CalcDeviceAdviseDeep(states);
				else
					nativeHdaAdviseDeepsByDevice.Remove(device);
			}
		}

		/// <summary>
		/// Max throws on an empty sequence, so callers pass only non-empty groups.
		/// </summary>
		static DateTime CalcDeviceAdviseDeep(IEnumerable<HdaAdvisingState> states)
		{
			return states.Max(advisingState => advisingState.Advising.LastStartTime);
		}

		internal static void Log(LPortDeviceState device, string format, params object[] args)
		{
		}

		/// <summary>
		/// Outcome of one device recalculation: the requests to queue now, and the time of the next
		/// recalculation, which is null when none is needed.
		/// </summary>
		private struct DeviceRecalcResult
		{
			public Request[] ReadyRequests;
			public DateTime? NextRecalcTime;
		}

		/// <summary>
		/// Collects ready requests from four sources in order: configuration reads, DA
		/// subscriptions, HDA subscriptions and time adjustment. Each source either adds a request
		/// now or offers a future time, and nextRecalcTime keeps the earliest of those. An
		/// exception is logged, and whatever was collected so far is returned.
		/// </summary>
		DeviceRecalcResult DeviceRecalc(LPortDeviceState device, DateTime currentTime, LPortCommonServerSettings settings,
			Func<LPortDeviceState, bool> isNoConfig_Getter,
			Func<LPortDeviceState, bool> isConfigChangeTickChanged_Getter,
			Func<LPortDeviceState, bool> isNoBinConfig_Getter,
			Func<LPortDeviceState, UserConfigReadRequest, bool> isUserConfigRequestPending,
			Func<LPortDeviceState, UserConfigReadRequest, DateTime?> getUserConfigNextReadTime,
			Func<LPortDeviceState, DateTime?> getBackgroundConfigNextReadTime,
			Func<DaItemAdvisingState, DateTime?> getNextDaAdviseReadyTime,
			Func<LPortDeviceState, DaItemAdvisingState[], LPortCommonServerSettings, DateTime?> getNextDaAdviseReadTime,
			Func<HdaAdvisingState, DateTime?> getNextHdaAdviseReadyTime,
			Func<LPortDeviceState, HdaAdvisingState[], LPortCommonServerSettings, DateTime?> getNextHdaAdviseReadTime,
			Func<LPortDeviceState, DateTime?> getNextAdjustTimeTime)
		{
			List<Request> readyRequests = new List<Request>();
			DateTime? nextRecalcTime = null;
			try
			{
				DateTime? nextConfigRecalcTime;
				// The device decides on config reads with the given checks and reports when to
				// look again.
				foreach (Request request in device.GetReadyRequests(currentTime, isNoConfig_Getter, isConfigChangeTickChanged_Getter, isNoBinConfig_Getter, isUserConfigRequestPending, getUserConfigNextReadTime, getBackgroundConfigNextReadTime, out nextConfigRecalcTime))
					readyRequests.Add(request);
				if (readyRequests.Count > 0 || nextConfigRecalcTime != null)
					RequestQueueingTraceSource.Write("DeviceRecalc: CONFIG: requests: {0}, nextConfigRecalcTime: {1}", readyRequests.Count, nextConfigRecalcTime);
				nextRecalcTime = MinTime(nextRecalcTime, nextConfigRecalcTime);

				Log(device, $"nextRecalcTime {nextRecalcTime}");

				DateTime? nextDaAdviseReadTime = null;
				// A DA subscription is ready when its own ready time has passed; the earliest
				// future ready time bounds the next recalc.
				DaItemAdvisingState[] readyDaAdvisings = FindReadyDaAdvisings(device, currentTime, getNextDaAdviseReadyTime, out var nextDaAdviseReadyTime);
				nextRecalcTime = MinTime(nextRecalcTime, nextDaAdviseReadyTime);

				if (readyDaAdvisings.Length > 0)
				{
					// Ready subscriptions share one device call: either a DaAdvisingRequest now,
					// or a later read time that becomes a recalc candidate.
					DateTime? daAdviseReadTime = getNextDaAdviseReadTime(device, readyDaAdvisings, settings);
					RequestQueueingTraceSource.Write("DeviceRecalc: DA: advisings: {0}, nextAdviseReadyTime: {1}, nextAdviseReadTime: {2}", readyDaAdvisings.Length, nextDaAdviseReadyTime, daAdviseReadTime);
					Log(device, "Da advisings: {0}, nextAdviseReadyTime: {1}, nextAdviseReadTime: {2}", readyDaAdvisings.Length, nextDaAdviseReadyTime, daAdviseReadTime);
					// A null read time compares false here and goes to the else branch, where
					// MinTime ignores it.
					if (daAdviseReadTime <= currentTime)
						readyRequests.Add(new DaAdvisingRequest(device));
					else
					{
						nextDaAdviseReadTime = daAdviseReadTime;
						nextRecalcTime = MinTime(nextRecalcTime, nextDaAdviseReadTime);
					}
				}
				RecalcNativeStatAdviseDeep(device);

				DateTime? nextHdaAdviseReadTime = null;
				// HDA subscriptions due within the next 30 seconds already count as ready, so
				// reads falling close together go into one HdaAdvisingRequest.
				HdaAdvisingState[] readyHdaAdvisings = FindReadyHdaAdvisings(device, currentTime + TimeSpan.FromSeconds(30), getNextHdaAdviseReadyTime, out var nextHdaAdviseReadyTime);
				nextRecalcTime = MinTime(nextRecalcTime, nextHdaAdviseReadyTime);
				if (readyHdaAdvisings.Length > 0)
				{
					nextHdaAdviseReadTime = getNextHdaAdviseReadTime(device, readyHdaAdvisings, settings);
					RequestQueueingTraceSource.Write("DeviceRecalc: HDA: advisings: {0}, nextAdviseReadyTime: {1}, nextAdviseReadTime: {2}", readyHdaAdvisings.Length, nextHdaAdviseReadyTime, nextHdaAdviseReadTime);
					Log(device, "HDA advisings: {0}, nextAdviseReadyTime: {1}, nextAdviseReadTime: {2}", readyHdaAdvisings.Length, nextHdaAdviseReadyTime, nextHdaAdviseReadTime);
					if (nextHdaAdviseReadTime <= currentTime)
						readyRequests.Add(new HdaAdvisingRequest(device));
					else
					{
						// When the next recalc was set by the DA read time, and that time is later
						// than two minutes before the HDA read time, the recalc moves to the HDA
						// time so that one wake-up serves both. With DA at 10:00:00 and HDA at
						// 10:01:30, 10:00:00 > 09:59:30, so the recalc happens at 10:01:30.
						if(nextDaAdviseReadTime != null && nextHdaAdviseReadTime != null && nextDaAdviseReadTime == nextRecalcTime && nextDaAdviseReadTime > nextHdaAdviseReadTime - TimeSpan.FromMinutes(2))
						{
							nextRecalcTime = nextHdaAdviseReadTime;
							Log(device, "HACK: {0}, shifting to: {1}", nextDaAdviseReadTime, nextRecalcTime);
						}
						else
							nextRecalcTime = MinTime(nextRecalcTime, nextHdaAdviseReadTime);
					}
				}
				else if (nextDaAdviseReadTime != null && nextHdaAdviseReadyTime != null && nextDaAdviseReadTime == nextRecalcTime && nextDaAdviseReadTime > nextHdaAdviseReadyTime - TimeSpan.FromMinutes(2))
				{
					// The same shift applies when no HDA subscription is ready yet, using the
					// earliest time one becomes ready.
					nextRecalcTime = nextHdaAdviseReadyTime;
					Log(device, "HACK2: {0}, shifting to: {1}", nextDaAdviseReadTime, nextRecalcTime);
				}

				DateTime? nextAdjustTimeTime = getNextAdjustTimeTime(device);
				if(nextAdjustTimeTime != null)
					RequestQueueingTraceSource.Write("DeviceRecalc: TIME: nextAdjustTimeTime: {0}", nextAdjustTimeTime);
				// A null adjust time compares false and MinTime ignores it, so it yields neither a
				// time request nor a recalc candidate.
				if (nextAdjustTimeTime <= currentTime)
					readyRequests.Add(new AdjustTimeRequest(device));
				else
					nextRecalcTime = MinTime(nextRecalcTime, nextAdjustTimeTime);
			}
			catch (Exception ex)
			{
				TraceHlp2.WriteException(new Exception($"Ошибка получения запросов для прибора '{device}'", ex));
			}
			Log(device, $"return {readyRequests.ToArray().Length} advisings, nextRecalc: {nextRecalcTime}");
			return new DeviceRecalcResult { ReadyRequests = readyRequests.ToArray(), NextRecalcTime = nextRecalcTime };
		}

		/// <summary>
		/// Null means no time: MinTime(null, 10:00) is 10:00, and MinTime(null, null) stays null.
		/// </summary>
		static DateTime? MinTime(DateTime? time1, DateTime? time2)
		{
			if (time1 == null)
				return time2;
			if (time2 == null)
				return time1;
			return TorteBex.Library.Calculations.DateTimeHlp.Min(time1.Value, time2.Value);
		}

		/// <summary>
		/// True only when there are ready subscriptions and the device has not started a call
		/// within the current DA period.
		/// </summary>
		static bool IsDaAdviseReadNow(LPortDeviceState device, DaItemAdvisingState[] readyAdvisings, DateTime currentTime, LPortCommonServerSettings settings)
		{
			if (readyAdvisings.Length == 0)
				return false;
			TimeSpan callInterval = settings.MinDaAdviseReadInterval;
			DateTime thisPeriodStartTime = GetCallPeriodStart(device, currentTime, callInterval);
			if (IsNotCalledThisCallPeriod(device, thisPeriodStartTime)) //в текущем интервале не вызывался - обязательно делаем запрос к устройству
				return true;
			return false;
		}

		/// <summary>
		/// If the device has not started a call since the current period began, the period start is
		/// returned and DeviceRecalc compares it with now; otherwise the start of the next period
		/// is returned.
		/// </summary>
		static DateTime? GetNextDaAdviseReadTime(LPortDeviceState device, DaItemAdvisingState[] readyAdvisings, DateTime currentTime, LPortCommonServerSettings settings)
		{
			if (readyAdvisings.Length == 0)
				return null;
			TimeSpan callInterval = settings.MinDaAdviseReadInterval;
			DateTime thisPeriodStartTime = GetCallPeriodStart(device, currentTime, callInterval);
			if (IsNotCalledThisCallPeriod(device, thisPeriodStartTime)) //в текущем интервале не вызывался - обязательно делаем запрос к устройству
				return thisPeriodStartTime;
			return thisPeriodStartTime + callInterval;
		}

		/// <summary>
		/// New subscriptions force a read; otherwise a read is needed when no call started in this
		/// period, or when a retry after failure is allowed.
		/// </summary>
		static bool IsHdaAdviseReadNow(LPortDeviceState device, HdaAdvisingState[] readyAdvisings, DateTime currentTime, LPortCommonServerSettings settings)
		{
			if (readyAdvisings.Length == 0)
				return false;
			if (readyAdvisings.Any(a => a.IsNew))
				return true;
			TimeSpan callInterval = settings.MinHdaAdviseReadInterval;
			DateTime thisPeriodStartTime = GetCallPeriodStart(device, currentTime, callInterval);
			if (IsNotCalledThisCallPeriod(device, thisPeriodStartTime)) //в текущем интервале не вызывался - обязательно делаем запрос к устройству
				return true;
			if (IsReReadOnFailNow(device, currentTime, settings.HdaReReadOnFailCount, settings.HdaReReadOnFailInterval, thisPeriodStartTime))
				return true;
			return false;
		}

		static DateTime? GetNextHdaAdviseReadTime(LPortDeviceState device, HdaAdvisingState[] readyAdvisings, DateTime currentTime, LPortCommonServerSettings settings)
		{
			if (readyAdvisings.Length == 0)
				return null;
			// Reads and clears InstaSubscription in one step: for a set flag, the assignment
			// yields false and the negation yields true. Any stops at the first match, so states
			// after it keep their flags until a later call.
			if (readyAdvisings.Any(a => a.InstaSubscription && !(a.InstaSubscription = false) || a.IsNew))
				return currentTime;
			TimeSpan callInterval = settings.MinHdaAdviseReadInterval;
			DateTime thisPeriodStartTime = GetCallPeriodStart(device, currentTime, callInterval);
			if (IsNotCalledThisCallPeriod(device, thisPeriodStartTime)) //в текущем интервале не вызывался - обязательно делаем запрос к устройству
				return thisPeriodStartTime;
			// The next read aims one minute after the next period start; when the device clock
			// offset is known and under a minute, it is then shifted by the negated offset modulo
			// the interval.
			DateTime nextThisPeriodStartTime = thisPeriodStartTime + callInterval;
			nextThisPeriodStartTime = nextThisPeriodStartTime.AddMinutes(1);
			if (device.DeviceTimeDelta != null)
			{
				if (device.DeviceTimeDelta.Value < TimeSpan.FromMinutes(1))
				{
					// The C# remainder keeps the dividend's sign. With a 10-minute interval, an
					// offset of 30 seconds gives -30 seconds and moves the read earlier, while an
					// offset of minus 2 minutes gives +2 minutes and moves it later; offsets of
					// one minute or more are not aligned.
					long alignTicks = -device.DeviceTimeDelta.Value.Ticks % callInterval.Ticks;
					nextThisPeriodStartTime = nextThisPeriodStartTime.AddTicks(alignTicks);
				}
			}
			// A retry after failure that falls before the next period's read wins.
			DateTime? nextReReadOnFailTime = GetNextReReadOnFailTime(device, settings.HdaReReadOnFailCount, settings.HdaReReadOnFailInterval, thisPeriodStartTime);
			if (nextReReadOnFailTime != null && nextReReadOnFailTime < nextThisPeriodStartTime)
				return nextReReadOnFailTime;
			return nextThisPeriodStartTime;
		}

		/// <summary>
		/// Allows a retry when the last call failed, the retry interval has passed since it
		/// finished, and fewer than reReadOnFailCount failures follow the last OK within this
		/// period. With a count of 3, the results OK, fail, fail in this period count 2, so a retry
		/// is allowed; a third failure stops retries until the next period.
		/// </summary>
		static bool IsReReadOnFailNow(LPortDeviceState device, DateTime currentTime, int reReadOnFailCount, TimeSpan reReadOnFailInterval, DateTime thisPeriodStartTime)
		{
			if (device.LastCallError == null)
				return false;
			if (device.LastCallFinishTime.OrDefault(DateTime.MinValue) + reReadOnFailInterval > currentTime)
				return false;
			var requestResults = device.RequestResults.Values;
			int consecutiveFailCount = 0;
			for (int i = requestResults.Length - 1; i >= 0; i--)
			{
				OpcValue result = requestResults[i];
				// Walks back from the newest result; an OK, or a result older than the period
				// start, ends the count.
				if (result.TimeStamp < thisPeriodStartTime || (string)result.Value == "OK")
					break;
				consecutiveFailCount++;
				if (consecutiveFailCount >= reReadOnFailCount)
					break;
			}
			return consecutiveFailCount < reReadOnFailCount;
		}

		/// <summary>
		/// Uses the same failure count as IsReReadOnFailNow; returns null when no call failed, no
		/// call finished or the failure limit is reached, otherwise the finish time plus the retry
		/// interval.
		/// </summary>
		static DateTime? GetNextReReadOnFailTime(LPortDeviceState device, int reReadOnFailCount, TimeSpan reReadOnFailInterval, DateTime thisPeriodStartTime)
		{
			if (device.LastCallError == null) // Неудачных вызосов нет
				return null;
			if (device.LastCallFinishTime == null)
				return null;
			var requestResults = device.RequestResults.Values;
			int consecutiveFailCount = 0;
			for (int i = requestResults.Length - 1; i >= 0; i--)
			{
				OpcValue result = requestResults[i];
				if (result.TimeStamp < thisPeriodStartTime || (string)result.Value == "OK")
					break;
				consecutiveFailCount++;
				if (consecutiveFailCount >= reReadOnFailCount)
					break;
			}
			if (consecutiveFailCount >= reReadOnFailCount) // Слишком много вызовов
				return null;
			return device.LastCallFinishTime + reReadOnFailInterval;
		}

		/// <summary>
		/// Periods form a fixed grid anchored at zeroTime, so every device with the same interval
		/// shares the same period boundaries.
		/// </summary>
		static DateTime GetCallPeriodStart(LPortDeviceState device, DateTime time, TimeSpan callInterval)
		{
			return zeroTime + TorteBex.Library.Calculations.TimeSpanHlp.AlignLow(time - zeroTime, callInterval);
		}

		/// <summary>
		/// A device that was never called counts as DateTime.MinValue and is therefore "not called"
		/// in any period.
		/// </summary>
		static bool IsNotCalledThisCallPeriod(LPortDeviceState device, DateTime periodStartTime)
		{
			return device.LastCallStartTime.OrDefault(DateTime.MinValue) < periodStartTime;
		}

		/// <summary>
		/// Anchor of the call period grid used by GetCallPeriodStart.
		/// </summary>
		private static readonly DateTime zeroTime = new DateTime(2000, 01, 01, 00, 00, 00);

		/// <summary>
		/// Overload that drops the earliest future ready time.
		/// </summary>
		internal DaItemAdvisingState[] FindReadyDaAdvisings(LPortDeviceState device, DateTime currentTime, Func<DaItemAdvisingState, DateTime?> getNextDaAdviseReadyTime)
		{
			return FindReadyDaAdvisings(device, currentTime, getNextDaAdviseReadyTime, out var _);
		}
		/// <summary>
		/// Splits the device's DA states into those whose ready time has passed and, among the
		/// rest, finds the earliest ready time; a state with a null ready time is never ready and
		/// does not affect that earliest time.
		/// </summary>
		internal DaItemAdvisingState[] FindReadyDaAdvisings(LPortDeviceState device, DateTime currentTime, Func<DaItemAdvisingState, DateTime?> getNextDaAdviseReadyTime, out DateTime? nextDaAdviseReadyTime)
		{
			nextDaAdviseReadyTime = null;
			List<DaItemAdvisingState> readyAdvisings = new List<DaItemAdvisingState>();
			foreach (DaItemAdvisingState advisingState in FindAllDaAdvisings(device))
			{
				DateTime? itemNextAdviseReadyTime = getNextDaAdviseReadyTime(advisingState);
				if (itemNextAdviseReadyTime != null && itemNextAdviseReadyTime.Value <= currentTime)
					readyAdvisings.Add(advisingState);
				else
					nextDaAdviseReadyTime = MinTime(nextDaAdviseReadyTime, itemNextAdviseReadyTime);
			}
			return readyAdvisings.ToArray();
		}

		/// <summary>
		/// A copy taken under the lock, so callers can use it while the grouping is rebuilt; an
		/// unknown device gives an empty array.
		/// </summary>
		internal DaItemAdvisingState[] FindAllDaAdvisings(LPortDeviceState device)
		{
			lock (nativeDaAdvisingStatesByDevice_locker)
			{
				return nativeDaAdvisingStatesByDevice.FindObject(device).OrEmpty().ToArray();
			}
		}

		/// <summary>
		/// Adds the 30-second window itself, matching the window DeviceRecalc uses.
		/// </summary>
		internal HdaAdvisingState[] FindReadyHdaAdvisings(LPortDeviceState device, DateTime currentTime, Func<HdaAdvisingState, DateTime?> getNextHdaAdviseReadyTime)
		{
			return FindReadyHdaAdvisings(device, currentTime + TimeSpan.FromSeconds(30), getNextHdaAdviseReadyTime, out var _);
		}
		/// <summary>
		/// Same split as for DA, over a copy of the device's HDA states taken under the lock.
		/// </summary>
		internal HdaAdvisingState[] FindReadyHdaAdvisings(LPortDeviceState device, DateTime currentTime, Func<HdaAdvisingState, DateTime?> getNextHdaAdviseReadyTime, out DateTime? nextHdaAdviseReadyTime)
		{
			HdaAdvisingState[] advisings;
			lock (nativeHdaAdvisingStatesByDevice_locker)
			{
				advisings = nativeHdaAdvisingStatesByDevice.FindObject(device).OrEmpty().ToArray();
			}
			List<HdaAdvisingState> readyAdvisings = new List<HdaAdvisingState>();
			nextHdaAdviseReadyTime = null;
			foreach (HdaAdvisingState advisingState in advisings)
			{
				DateTime? itemNextAdviseReadyTime = getNextHdaAdviseReadyTime(advisingState);
				if (itemNextAdviseReadyTime != null && itemNextAdviseReadyTime.Value <= currentTime)
					readyAdvisings.Add(advisingState);
				else
					nextHdaAdviseReadyTime = MinTime(nextHdaAdviseReadyTime, itemNextAdviseReadyTime);
			}
			return readyAdvisings.ToArray();
		}

		/// <summary>
		/// Makes rights hold one entry per key of lefts: entries are created for new keys, kept
		/// unchanged for known keys, and removed through rightDestructor for keys no longer
		/// present. A key that appears twice in lefts reaches rights.Add a second time, which
		/// throws.
		/// </summary>
		static void Synchronize<TLeft, TRight, TKey>(
			IEnumerable<TLeft> lefts,
			Getter<TKey, TLeft> leftKeyGetter,
			IDictionary<TKey, TRight> rights,
			Getter<TRight, TLeft> rightCreator,
			Executter<TRight> rightDestructor)
		{
			// A copy, so keys can be removed from it to track which existing entries were not
			// seen.
			var staleRights = new Dictionary<TKey, TRight>(rights);
			foreach (TLeft left in lefts)
			{
				TKey key = leftKeyGetter(left);
				if (!staleRights.ContainsKey(key))
				{
					TRight rightValue = rightCreator(left);
					rights.Add(key, rightValue);
				}
				else
					staleRights.Remove(key);
			}
			foreach (KeyValuePair<TKey, TRight> staleRight in staleRights)
			{
				rights.Remove(staleRight.Key);
				rightDestructor(staleRight.Value);
			}
		}

		/// <summary>
		/// Adds entries only for unknown keys and never removes any; returns the value for every
		/// left, existing or new, in input order.
		/// </summary>
		static List<TRight> AddNewToDict<TLeft, TRight, TKey>(
			IEnumerable<TLeft> lefts,
			Getter<TKey, TLeft> leftKeyGetter,
			IDictionary<TKey, TRight> rights,
			Getter<TRight, TLeft> rightCreator)
		{
			var values = new List<TRight>();
			foreach (TLeft left in lefts)
			{
				TKey key = leftKeyGetter(left);
				TRight value;
				if (!rights.TryGetValue(key, out value))
				{
					value = rightCreator(left);
					rights.Add(key, value);
				}
				values.Add(value);
			}
			return values;
		}

		/// <summary>
		/// Handles of device items, local data items and device folders lead to their device; any
		/// other handle, including null, gives null.
		/// </summary>
		static LPortDeviceState FindDevice(object handle)
		{
			LPortItemNode itemNode = handle as LPortItemNode;
			if (itemNode != null) return itemNode.device;
			LPortLocalDataItemNode localDataItemNode = handle as LPortLocalDataItemNode;
			if (localDataItemNode != null) return localDataItemNode.device;
			LPortDeviceNode deviceNode = handle as LPortDeviceNode;
			if (deviceNode != null) return deviceNode.device;
			return null;
		}

		/// <summary>
		/// Resolves only when T is exactly IItem, IDataItem or HistoryItem and the handle is the
		/// matching node type; anything else gives null.
		/// </summary>
		static T FindItem<T>(Object handle)
			where T : class
		{
			if (typeof(T) == typeof(IItem))
			{
				LPortItemNode itemNode = handle as LPortItemNode;
				if (itemNode != null) return (T) itemNode.item;
			}
			if (typeof(T) == typeof(IDataItem))
			{
				LPortLocalDataItemNode localDataItemNode = handle as LPortLocalDataItemNode;
				if (localDataItemNode != null) return (T) localDataItemNode.item;
			}
			if (typeof(T) == typeof(HistoryItem))
			{
				LPortLocalHistoryItemNode localHistoryItemNode = handle as LPortLocalHistoryItemNode;
				// HistoryItem is a class, so the conversion to T goes through object.
				if (localHistoryItemNode != null) return (T)(object) localHistoryItemNode.item;
			}
			return default(T);
		}

		/// <summary>
		/// Invalid items are answered at once with BadConfigurationError and a COMException
		/// carrying the invalid-item error code. Other reads either queue a request whose callback
		/// the queue completes later, or answer at once from stored data.
		/// </summary>
		internal void AsyncRead(LPortDeviceState device, IItem item, AsyncReadCallback callback)
		{
			TraceHlp2.WriteMethodWithArgs(device, item);
			if (!device.IsItemValid(item))
			{
				COMException ex = new COMException(string.Format("Запрос на Da чтение невалидного итема '{0}' прибора '{1}'", item, device), Queue.InvalidItemIdErrorCode);
				TraceHlp2.WriteException(ex);
				callback(new OpcValue(DateTime.UtcNow, null, OpcQuality.BadConfigurationError), ex);
				return;
			}
			switch (item.Kind)
			{
				case ItemKind.Property:
					{
						if (item.IsOperationSupported(ItemOperation.Read))
						{
							var request = new DaReadRequest(device, new DaReadItemRequest(item, callback));
							Enqueue(request);
						}
						else
						{
							// A property with no read operation is answered from the value stored
							// on the device.
							object value = device.FindPropertyValue(item).ParseValue(item.ValueType);
							callback(new OpcValue(DateTime.UtcNow, value, OpcQuality.Good), null);
						}
						return;
					}
				case ItemKind.VeryCur:
					{
						var request = new DaReadRequest(device, new DaReadItemRequest(item, callback));
						Enqueue(request);
						return;
					}
                case ItemKind.CurHistory:
				case ItemKind.XYSeries:
					{
                        // A current value is served by a history read from two hours back; with no
                        // value back, the callback gets the error instead.
                        HdaReadRequest request = new HdaReadRequest(device, new ServerHdaItemRequest(item, DateTime.UtcNow.AddHours(-2), DateTime.MaxValue,
                                                               (values, error) =>
                                                               {
                                                                   if(values.OrEmpty().Length > 0)
                                                                       callback(values.Last(), error);
                                                                   else
                                                                       callback(null, error ?? new Exception("Нет данных для итема: " + item));
                                                               }));
						Enqueue(request);
						return;
					}
				default:
					// The callback gets a null value with the exception, and no request is queued.
					callback(null, new Exception("Не поддерживается Da чтение для итема типа: " + item.Kind));
					break;
			}
		}

		/// <summary>
		/// Checks validity and history support before queuing, so an HdaReadRequest is created only
		/// for items that can be read; otherwise the callback gets a null value list and the
		/// exception.
		/// </summary>
		internal void AsyncReadHistory(LPortDeviceState device, IItem item, DateTime startTime, DateTime endTime, AsyncReadHistoryCallback callback)
		{
			TraceHlp2.WriteMethodWithArgs(device, item, startTime, endTime);
			TraceHlp2.AddMessage("In AsyncReadHistory");
			if (!device.IsItemValid(item))
			{
				TraceHlp2.AddMessage("In AsyncReadHistory: item is not valid");
				COMException ex = new COMException(string.Format("Запрос на Hda чтение невалидного итема '{0}' прибора '{1}'", item, device), Queue.InvalidItemIdErrorCode);
				TraceHlp2.WriteException(ex);
				callback(null, ex);
				return;
			}

			if (!item.IsOperationSupported(ItemOperation.HistoryRead))
			{
				TraceHlp2.AddMessage("In AsyncReadHistory: hda not supported");
				callback(null, new Exception(string.Format("Не поддерживается чтение Hda данных для итема {0} (ops = {1})", item, item.Operations)));
				return;
			}
			TraceHlp2.AddMessage("In AsyncReadHistory: rq");
			ServerHdaItemRequest itemRequest = new ServerHdaItemRequest(item, startTime, endTime, callback);
			HdaReadRequest hdaRequest = new HdaReadRequest(device, itemRequest);
			Enqueue(hdaRequest);
		}

		/// <summary>
		/// Properties are left out of browsing because GetItemProperties offers them instead.
		/// </summary>
		internal static IItem[] FilterItems(IItem[] items)
		{
			return items.Where(child => child.Kind != ItemKind.Property).ToArray();
		}

		/// <summary>
		/// Standard properties come first in a fixed order, then the item's property children,
		/// ordered by OpcPropertyId and each with its stored value. A null item skips the standard
		/// part and lists only the root's properties.
		/// </summary>
		internal static ItemProperty[] GetItemProperties(LPortDeviceState device, IItem item)
		{
			List<ItemProperty> properties = new List<ItemProperty>();
			if (item != null)
			{
				properties.Add(OpcProperties.DataType(item.ValueType.GetValueType()));
				properties.Add(OpcProperties.AccessRights(item.IsWritable));
				if (item.MeasuringUnit != null)
					properties.Add(OpcProperties.EngUnits(item.MeasuringUnit));
				if (item.Description != null)
					properties.Add(OpcProperties.Description(item.Description));
				if (item.EnumStates.Length > 0)
				{
					properties.Add(OpcProperties.EuType(OpcRcw.Da.OPCEUTYPE.OPC_ENUMERATED));
					properties.Add(OpcProperties.EuInfo(GetStateNames(item.EnumStates)));
					// Enumerated items with no unit get an engineering-units property whose value
					// is the array of state names instead of a unit string.
					if (item.MeasuringUnit == null)
					{
						var euInfoProperty = OpcProperties.EngUnits("");
						properties.Add(new ItemProperty(euInfoProperty.PropertyId, euInfoProperty.HdaAttributeId, euInfoProperty.Name, euInfoProperty.Description, GetStateNames(item.EnumStates), typeof(String[])));
					}
				}
			}
			properties.AddRange(device.GetItemChildren(item)
				.Where(child => child.Kind == ItemKind.Property && child.OpcPropertyId != null)
				.OrderBy(child => child.OpcPropertyId.Value)
				.Select(propertyItem =>
				{
					int propertyId = propertyItem.OpcPropertyId.Value;
					return new ItemProperty(propertyId, propertyId, propertyItem.Name, propertyItem.Description, device.FindPropertyValue(propertyItem).ParseValue(propertyItem.ValueType), propertyItem.ValueType.GetValueType());
				}));
			return properties.ToArray();
		}

		/// <summary>
		/// Each index equals a state Id and gaps stay null, so Ids 0 and 2 named Off and On give
		/// Off, null, On. The only caller passes a non-empty array, since Max throws on an empty
		/// one.
		/// </summary>
		private static string[] GetStateNames(ItemEnumState[] itemEnumStates)
		{
			string[] strings = new string[itemEnumStates.Select(state => state.Id).Max() + 1];
			foreach (ItemEnumState itemEnumState in itemEnumStates)
				strings[itemEnumState.Id] = itemEnumState.Name;
			return strings;
		}

		/// <summary>
		/// Only these kinds with an Id are reported as items; other items, including XYSeries, are
		/// not.
		/// </summary>
		internal static bool IsItem(IItem item)
		{
			return item.Id != null && (item.Kind == ItemKind.VeryCur || item.Kind == ItemKind.CurHistory || item.Kind == ItemKind.Property);
		}

		internal Object GetItemForProperty(object[] itemPath, ItemProperty property)
		{
			LPortDeviceState device = FindDevice(itemPath);
			IItem item = FindItem<IItem>(itemPath);
			if (device != null && item != null)
				return GetItemForProperty(device, item, property);
			return null;
		}

		/// <summary>
		/// Finds the child property whose OpcPropertyId equals the requested property id; null when
		/// there is none.
		/// </summary>
		internal static IItem GetItemForProperty(LPortDeviceState device, IItem item, ItemProperty property)
		{
			return device.GetItemChildren(item)
				.FirstOrDefault(child => child.Kind == ItemKind.Property && child.OpcPropertyId == property.PropertyId);
		}

		/// <summary>
		/// When the path does not lead to a device item, the callback gets an exception naming the
		/// element.
		/// </summary>
		internal void AsyncWrite(object[] itemPath, object value, AsyncWriteCallback callback)
		{
			LPortDeviceState device = FindDevice(itemPath);
			IItem item = FindItem<IItem>(itemPath);
			if (device != null && item != null)
			{
				AsyncWrite(device, item, value, callback);
				return;
			}
			Exception ex = new Exception(string.Format("Не поддерживается запись значения для итема '{0}'", ((IOpcDataSource)this).GetElementName(itemPath)));
			TraceHlp2.WriteException(ex);
			callback(ex);
		}

		/// <summary>
		/// Writes are queued as text produced by ItemHlp.ConvertValue; an unwritable item, or a
		/// failure while building or queuing the request, reaches the callback as an exception.
		/// </summary>
		internal void AsyncWrite(LPortDeviceState device, IItem item, object value, AsyncWriteCallback callback)
		{
			TraceHlp2.WriteMethodWithArgs(device, item, value);
			try
			{
				if (item.IsOperationSupported(ItemOperation.Write))
				{
					string valueString = ItemHlp.ConvertValue(value);
					var request = new DaWriteRequest(device, new DaWriteItemRequest(item, valueString, callback));
					Enqueue(request);
				}
				else
					throw new Exception("Не поддерживается Da запись для итема: " + item);
			}
			catch (Exception ex)
			{
				ex.WriteException();
				callback(ex);
			}
		}

		/// <summary>
		/// Loads block templates from the application folder; a null result gives an empty map,
		/// while a load error, or two names that become equal after lower-casing, is logged and
		/// leaves TrfBlockTemplates unset.
		/// </summary>
		void InitializeDriver()
		{
			try
			{
				BlockTemplateStorage[] blockTemplates = BlockTemplateDataStorage.Load(TorteBex.Library.ApplicationHlp.MapPath("."));
				TrfBlockTemplates = blockTemplates.OrEmpty()
					.ToDictionary(template => template.Name.ToLowerInvariant());
			}
			catch (Exception ex)
			{
				ex.WriteException();
			}
		}

		/// <summary>
		/// Matches enabled devices whose root property items named as the DeviceId and ConfigId
		/// templates hold exactly the given numbers; a device lacking either property never
		/// matches.
		/// </summary>
		internal LPortDeviceState[] FindDevices(int deviceId, int configId)
		{
			return DeviceStates.Where(device =>
			{
				if (!device.IsEnabled)
					return false;
				IItem deviceIdItem = device.GetItemChildren(null).Properties().FirstOrDefault(item => item.Name == LPortSpecialPropertyTemplates.DeviceId.Name);
				IItem configIdItem = device.GetItemChildren(null).Properties().FirstOrDefault(item => item.Name == LPortSpecialPropertyTemplates.ConfigId.Name);
				return deviceIdItem != null && configIdItem != null &&
					device.GetPropertyValue<int?>(deviceIdItem) == deviceId &&
					device.GetPropertyValue<int?>(configIdItem) == configId;
			}).ToArray();
		}

		/// <summary>
		/// Read from appSettings on every access: 00:05:00 gives five minutes, and a missing or
		/// unparsable value gives null.
		/// </summary>
		internal TimeSpan? GoodDisplayDeviceTimeDeltaLimit
		{
			get
			{
				TimeSpan timeDelta;
				if (TimeSpan.TryParse(ConfigurationManager.AppSettings["GoodDisplayDeviceTimeDeltaLimit"], out timeDelta))
					return timeDelta;
				else
					return null;
			}
		}

		/// <summary>
		/// Ordinal comparison, so only the exact text true enables logging; True or TRUE do not.
		/// </summary>
		bool IsQueueLoggingEnabled
		{
			get { return string.CompareOrdinal(ConfigurationManager.AppSettings["LPort.Queue.IsLoggingEnabled"] ?? "false", "true") == 0; }
		}

		public bool IsSosAccepted
		{
			get { return configurator.ServerSettings.IsMainServer; }
		}

		/// <summary>
		/// Only the main server adjusts device clocks, and only when its time source is not the
		/// server clock.
		/// </summary>
		public bool IsAdjustTimeEnabled
		{
			get
			{
				LPortServerSettings serverSettings = configurator.ServerSettings;
				return serverSettings.IsMainServer && serverSettings.MainServerSettings.TimeSource != TimeSource.ServerTime;
			}
		}

		public bool IsHttpCompressionEnabled
		{
			get { return configurator.ServerSettings.ConnectionSettings.EnableHttpCompression; }
		}

		/// <summary>
		/// Each access queries the configurator's licenses; the result is true when any license has
		/// Success status, and false when none does or the query throws.
		/// </summary>
		public bool IsLicenseValid
		{
			get
			{
				var valid = CheckLicenseValid();
				if (!valid)
					TraceHlp2.AddMessage("No valid licenses found");
				return valid;
			}
		}

		bool CheckLicenseValid()
		{
			try
			{
				return configurator.GetLicenseInfos()
					.Any(info => info.Status.Status == LicenseStatus.Success);
			}
			catch (Exception ex)
			{
				ex.WriteException();
				return false;
			}
		}

		internal IModemStatusCallback GetModemStatusCallback(IChannelPool channelPool, IChannelCapture channelCapture)
		{
			return null;
		}

		internal void RequestModemDiagnostics(string[] modemIds)
		{
		}

		/// <summary>
		/// The log is a single fixed line: the out range is reported as 0 to 1, and the requested
		/// range is cut from that one line.
		/// </summary>
		internal string[] GetModemLogLines(string modemId, long startLine, long endLine, out long logStartLine, out long logEndLine)
		{
			string[] lines = new[] {"Менеджер модемов не поддерживает ведение логов"};
			logStartLine = 0;
			logEndLine = lines.Length;
			return lines.GetRange((int) startLine, (int) (endLine - startLine));
		}
		internal BinaryFileLog GetChannelLog(IChannelPool channelPool, IChannelCapture channelCapture)
		{
			return null;
		}
	}
}
