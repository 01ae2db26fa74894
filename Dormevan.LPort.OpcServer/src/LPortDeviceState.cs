/*
 * Holds one LPort device's settings and live state for the OPC server. Configuration reads and
 * queries go to an LPortDeviceConfigManager, and the call lifecycle (OnCallStarted, optionally
 * OnConnected or OnConnectCancelled, then OnCallFinished) updates status, timestamps, counters and
 * result journals under callStateLocker. The device rotates through semicolon-separated URLs after
 * failed calls and decides which configuration read request is due. It routes SOS responses to DA
 * and HDA subscriptions and decides whether the device clock needs correcting. It can also open a
 * per-device text log and sample its traffic counters into hourly cumulative history items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorteBex.Library;
using Dormevan.Opc;
using Dormevan.LPort.Protocol;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.LPort.OpcServer.Util;
using Dormevan.LPort.OpcServer.Diagnostics;
using Dormevan.LPort.Trf;
using System.IO;
using Opc = Dormevan.Opc;

namespace Dormevan.LPort.OpcServer
{
	 /// <summary>
	 /// Содержит конфигурацию устройства и его состояние
	 /// </summary>
	 class LPortDeviceState: IServiceProvider, ILPortSosHandler, ILPortDevice
	 {
		 private LPortDataSource dataSource;
		 private LPortDeviceConfigManager configManager;
		 internal BaseNode Node;
		 private readonly Guid id;
		 private volatile string name;
		 private volatile string url;
		 private volatile bool isEnabled;
		 /// <summary>
		 /// Data-source version counter: IsChanged maps it to 0/1, and the Config setter copies it
		 /// into configChangeTick so a later difference shows the source changed after the config
		 /// was read.
		 /// </summary>
		 public volatile int ChangeTick;
		 public volatile bool IsDeleted;
		 /// <summary>
		 /// Index into Urls of the address used for the next call; NextUrl advances it and
		 /// CurrentUrl pulls it back to 0 if the list has shrunk.
		 /// </summary>
		 private int CurrentUrlId;
		 internal volatile int configChangeTick;
		 /// <summary>
		 /// Unknown means no call is in progress; GetStatus then derives the status from the queue
		 /// position instead.
		 /// </summary>
		 private volatile CommunicationStatus status;

		 /// <summary>
		 /// The call timestamps, last error, round-trip delay, time delta and last sync time are
		 /// read and written under callStateLocker so readers see a consistent snapshot.
		 /// </summary>
		 private DateTime? callStartTime;
		 private DateTime? lastCallStartTime;
		 private DateTime? lastCallFinishTime;
		 private Exception lastCallError;
		 private DateTime? lastSuccessCallFinishTime;
		 private volatile int totalCallsCount;
		 private volatile int failedCallsCount;
		 private TimeSpan? _RoundTripDelay;
		 private TimeSpan? deviceTimeDelta;
		 private DateTime? _LastTimeSyncTime;

		 public const string GoodCallResultMessage = "OK";

		 /// <summary>
		 /// Request objects are cached and reused by GetReadyRequests, with their executed flag
		 /// reset each time they are handed out again.
		 /// </summary>
		 private Request configReadRequest;
		 private UserConfigReadRequest userConfigReadRequest;

		 private volatile bool _isLogEnabled;

		 /// <summary>
		 /// Raw traffic counters, read directly by SentBytesItem and ReceivedBytesItem.
		 /// </summary>
		 public volatile int sentBytes;
		 public volatile int receivedBytes;

		 private object callStateLocker = new object();

		 /// <summary>
		 /// Each finished call adds one entry to both journals: the text "OK" on success or the
		 /// exception message on failure.
		 /// </summary>
		 public readonly HistoryItem CallResults = new HistoryItem("Звонки", 20);
		 public readonly HistoryItem RequestResults = new HistoryItem("$Журнал запросов", 20);

		 public LPortDeviceState(Guid id, LPortDataSource dataSource)
		 {
			 this.id = id;
			 this.dataSource = dataSource;
			 this.configManager = new LPortDeviceConfigManager(dataSource, id);
			 // Only structural changes (ItemsChanged) add an entry to ConfigChangeJournal;
			 // property-value-only changes are just traced.
			 this.configManager.ConfigChanged += delegate(LPortConfigCompareResult compareResult)
			 {
				 switch (compareResult)
				 {
					case LPortConfigCompareResult.PropertyValuesOnlyChanged:
						TraceHlp2.Write("'{0}' - Конфигурация устройства изменилась незначительно", this);
						break;
					case LPortConfigCompareResult.ItemsChanged:
						TraceHlp2.Write("'{0}' - Изменилась конфигурация устройства", this);
						ConfigChangeJournal.AddValue(new OpcValue(DateTime.UtcNow, 0, OpcQuality.Good));
						break;
					default:
						break;
				 }
			 };

			 // Replaces the empty dictionary from the field initializer; each of the four counter
			 // items gets one hourly cumulative-total history item, which Historize fills.
			 this.historyItemsForDataItems = new[]
			 {
				  new { Item = TotalCallsCountItem, HistoryItems = new[] { CreateHistoryItem_CumulativeTotalHourly() } },
				  new { Item = GoodCallsCountItem, HistoryItems = new[] { CreateHistoryItem_CumulativeTotalHourly() } },
				  new { Item = SentBytesItem, HistoryItems = new[] { CreateHistoryItem_CumulativeTotalHourly() } },
				  new { Item = ReceivedBytesItem, HistoryItems = new[] { CreateHistoryItem_CumulativeTotalHourly() } }
			 }
			 .ToDictionary(a => (IDataItem)a.Item, a => a.HistoryItems);
		 }

		 internal LPortDataSource Core
		 {
			 get { return this.dataSource; }
		 }

		 #region ILPortDevice Members

		 public Guid Id
		 {
			 get { return this.id; }
		 }

		 public string Name
		 {
			 get { return this.name; }
			 set { this.name = value; }
		 }

		 public string Url
		 {
			 get { return this.url; }
			 set { this.url = value; }
		 }

		 public bool IsEnabled
		 {
			 get { return this.isEnabled; }
			 set { this.isEnabled = value; }
		 }

		 public bool IsChanged
		 {
			 // Any nonzero tick counts as changed; setting true stores 1 and false stores 0.
			 get { return this.ChangeTick != 0; }
			 set { this.ChangeTick = value ? 1 : 0; }
		 }

		 public bool IsConfigRead
		 {
			 // True once the config manager holds a runtime config, set through the Config setter.
			 get { return Config != null; }
		 }

		 public String LastError
		 {
			 get { lock (this.callStateLocker) return this.lastCallError != null ? this.lastCallError.Message : null; }
		 }

		 public DateTime? LastCall
		 {
			 get { return this.lastCallFinishTime; }
		 }

		 public DateTime? LastSuccessCall
		 {
			 get { return this.lastSuccessCallFinishTime; }
		 }

		 public DateTime? AdviseDepth
		 {
			 get { return this.NativeStatAdviseDeep; }
		 }

		 public int SentBytes
		 {
			 get { return this.sentBytes; }
		 }

		 public int ReceivedBytes
		 {
			 get { return this.receivedBytes; }
		 }
		 #endregion


		 /// <summary>
		 /// The Url property may list several addresses separated by ';', e.g. "a;b" gives two
		 /// entries; a URL without ';' gives a single entry.
		 /// </summary>
		 private string[] Urls
		 {
			 get { return this.Url.Split(';'); }
		 }

		 /// <summary>
		 /// Wraps to the first address, e.g. with two URLs the index goes 0 → 1 → 0.
		 /// </summary>
		 public void NextUrl()
		 {
			 if (++this.CurrentUrlId >= this.Urls.Length)
				 this.CurrentUrlId = 0;
		 }

		 /// <summary>
		 /// Clamps the index in case Url was edited to fewer addresses after NextUrl had advanced
		 /// it.
		 /// </summary>
		 private string CurrentUrl
		 {
			 get
			 {
				 var urls = this.Urls;
				 if (this.CurrentUrlId >= urls.Length)
					 this.CurrentUrlId = 0;
				 return urls[this.CurrentUrlId];
			 }
		 }

		 public string RealUrl
		 {
			 get
			 {
				 var urlString = this.CurrentUrl;
				 Uri url;
				 if (Uri.TryCreate(urlString, UriKind.Absolute, out url))
				 {
					 switch (url.Scheme)
					 {
						 default:
							 break;
						 case "at-auto":
							 return new UriBuilder(url) { Scheme = "at-lapb-trf" }.ToString();
						 case "ip-auto":
							 return new UriBuilder(url) { Scheme = "udp-lapb-trf" }.ToString();
					 }
				 }
				 return urlString;
			 }
		 }

		 public IRuntimeConfig Config
		 {
			 get { return this.configManager.RuntimeConfig; }
			 set
			 {
					 // here, we remember the version of data source our config has been read from
					 this.configChangeTick = this.ChangeTick;
					 this.configManager.RuntimeConfig = value;
			 }
		 }

		 /// <summary>
		 /// Returns the runtime config as is when it is already a Config, otherwise asks the config
		 /// manager to convert it; null when no config has been read.
		 /// </summary>
		 public Config SerializableConfig
		 {
			 get
			 {
				 var config = Config;
				 if (config == null)
					 return null;
				 if (config is Config)
					 return (Config)config;
				 return LPortDeviceConfigManager.GetSerializableConfig(config);
			 }
		 }

		 internal LPortDeviceConfigManager ConfigManager
		 {
			 get { return this.configManager; }
		 }

		 internal IItem[] GetItemChildren(IItem item)
		 {
			 return this.configManager.GetItemChildren(item);
		 }

		 internal IItem FindItemByName(IItem parentItem, string childName)
		 {
			 return this.configManager.FindItemByName(parentItem, childName);
		 }

		 public string FindPropertyValue(IItem property)
		 {
			 return this.configManager.FindPropertyValue(property);
		 }

		 public bool IsItemValid(IItem item)
		 {
			 return this.configManager.IsItemValid(item);
		 }

		 internal int ConnectCancelCount_InARow;

		 public CommunicationStatus Status
		 {
			 get { return this.GetStatus(this.QueuePosition != null); }
		 }

		 /// <summary>
		 /// An active call state (Connecting or Exchange) wins; with no call running the device
		 /// reports Scheduled if it has a queue position, else Disconnected.
		 /// </summary>
		 public CommunicationStatus GetStatus(bool isQueued)
		 {
			 var currentBaseStatus = this.status;
			 if (currentBaseStatus != CommunicationStatus.Unknown)
				 return currentBaseStatus;

			 if (isQueued)
				 return CommunicationStatus.Scheduled;

			 return CommunicationStatus.Disconnected;
		 }

		 public int? QueuePosition
		 {
			 get { return this.dataSource.GetQueuePosition(this); }
		 }

		 public void OnCallStarted()
		 {
			 // Status is set outside the lock because it is a volatile field; only the timestamp
			 // shares the lock with the other call state.
			 this.status = CommunicationStatus.Connecting;
			 lock (this.callStateLocker)
				 this.callStartTime = DateTime.UtcNow;
		 }

		 public void OnConnected()
		 {
			 this.status = CommunicationStatus.Exchange;
		 }

		 /// <summary>
		 /// A cancelled connect is not counted as a call; it only increments the consecutive-cancel
		 /// counter, which the next OnCallFinished resets to 0.
		 /// </summary>
		 public void OnConnectCancelled()
		 {
			 this.status = CommunicationStatus.Unknown;
			 ++this.ConnectCancelCount_InARow;
		 }

		 /// <summary>
		 /// Records the outcome of a finished call. On error it advances to the next URL, so the
		 /// following call tries the alternate address, and increments the failed count. On success
		 /// it updates the last-success time. In both cases the result goes into both journals with
		 /// Good quality.
		 /// </summary>
		 public void OnCallFinished(Exception error)
		 {
			 this.status = CommunicationStatus.Unknown;
			 this.ConnectCancelCount_InARow = 0;
			 lock (this.callStateLocker)
			 {
				 // The start time of the call just finished is copied here so LastCallStartTime
				 // always pairs with LastCallFinishTime.
				 this.lastCallStartTime = this.callStartTime;
				 this.lastCallFinishTime = DateTime.UtcNow;
				 this.lastCallError = error;
				 ++this.totalCallsCount;
				 if (error != null)
				 {
					 this.NextUrl();
					 ++this.failedCallsCount;
				 }
				 else
				 {
					 this.lastSuccessCallFinishTime = this.lastCallFinishTime;
				 }

				 string resultDescription = error == null ?
					 GoodCallResultMessage :
					 error.Message;
				 CallResults.AddValue(new OpcValue(this.lastCallFinishTime.Value, resultDescription, OpcQuality.Good));
				 RequestResults.AddValue(new OpcValue(this.lastCallFinishTime.Value, resultDescription, OpcQuality.Good));
			 }
		 }

		 public DateTime? LastCallStartTime
		 {
			 get { lock (this.callStateLocker) return this.lastCallStartTime; }
		 }

		 public DateTime? LastCallFinishTime
		 {
			 get { lock (this.callStateLocker) return this.lastCallFinishTime; }
		 }

		 public Exception LastCallError
		 {
			 get { lock (this.callStateLocker) return this.lastCallError; }
		 }

		 public DateTime? LastSuccessCallFinishTime
		 {
			 get { lock (this.callStateLocker) return this.lastSuccessCallFinishTime; }
		 }

		 public int TotalCallsCount
		 {
			 get { return this.totalCallsCount; }
		 }

		 public int FailedCallsCount
		 {
			 get { return this.failedCallsCount; }
		 }

		 public DateTime? NativeStatAdviseDeep
		 {
			 get { return this.dataSource.GetNativeStatAdviseDeep(this); }
		 }

		 public TimeSpan? RoundTripDelay
		 {
			 get { lock(this.callStateLocker) return _RoundTripDelay; }
			 internal set { lock (this.callStateLocker) _RoundTripDelay = value; }
		 }

		 public TimeSpan? DeviceTimeDelta
		 {
			 get { lock (this.callStateLocker) return deviceTimeDelta; }
			 internal set { lock (this.callStateLocker) deviceTimeDelta = value; }
		 }

		 /// <summary>
		 /// When the data source defines a display limit and the delta lies beyond the 3-second
		 /// allowed limit but within the display limit on either side, a reduced value is shown:
		 /// whole seconds modulo 4. For example, a delta of 7.5 s with a 10 s limit shows 3 s, and
		 /// -7.5 s shows -3 s. Otherwise, or when either value is null, the raw delta is returned.
		 /// </summary>
		 public TimeSpan? DisplayDeviceTimeDelta
		 {
			 get
			 {
				 TimeSpan? deviceTimeDelta = this.DeviceTimeDelta;
				 TimeSpan? displayDeviceTimeDeltaLimit = this.Core.GoodDisplayDeviceTimeDeltaLimit;
				 if (displayDeviceTimeDeltaLimit != null)
				 {
					 if (
						 (deviceTimeDelta > AllowedDeviceTimeDeltaLimit && deviceTimeDelta <= displayDeviceTimeDeltaLimit)
						 || (deviceTimeDelta < -AllowedDeviceTimeDeltaLimit && deviceTimeDelta >= -displayDeviceTimeDeltaLimit))
					 {
						 return TimeSpan.FromSeconds((int)deviceTimeDelta.Value.TotalSeconds % 4);
					 }
				 }
				 return deviceTimeDelta;
			 }
		 }

		 /// <summary>
		 /// Estimates the device clock by adding the last measured delta to the given server time;
		 /// null until a delta has been measured.
		 /// </summary>
		 public DateTime? CurrentDeviceTime(DateTime currentServerTime)
		 {
			 return this.DeviceTimeDelta != null ? currentServerTime + this.DeviceTimeDelta : null;
		 }

		 public DateTime? LastTimeSyncTime
		 {
			 get { lock (this.callStateLocker) return this._LastTimeSyncTime; }
			 internal set { lock (this.callStateLocker) this._LastTimeSyncTime = value; }
		 }

		 /// <summary>
		 /// Builds at most one config read request, and only when the device has no config or its
		 /// config tick has changed. A pending user-requested read takes priority over the
		 /// background read. The request is returned once its next read time has come; otherwise
		 /// nextReadTime receives that time (possibly null) and the array is empty.
		 /// </summary>
		 public Request[] GetReadyRequests(DateTime currentTime, Func<LPortDeviceState, bool> isNoConfig_Getter, Func<LPortDeviceState, bool> isConfigChangeTickChanged_Getter, Func<LPortDeviceState, bool> isNoBinConfig_Getter, Func<LPortDeviceState, UserConfigReadRequest, bool> isUserConfigRequestPending, Func<LPortDeviceState, UserConfigReadRequest, DateTime?> getUserConfigNextReadTime, Func<LPortDeviceState, DateTime?> getBackgroundConfigNextReadTime, out DateTime? nextReadTime)
		 {
			 var requests = new List<Request>();
			 nextReadTime = null;

			 if (isNoConfig_Getter(this) || isConfigChangeTickChanged_Getter(this))
			 {
				 if (isUserConfigRequestPending(this, this.userConfigReadRequest))
				 {
					 // The user request is rebuilt when the data-source tick differs from the one
					 // it was created for, so a stale request is not reused after further edits.
					 if (this.userConfigReadRequest == null || this.userConfigReadRequest.ConfigChangeTick != this.ChangeTick)
						 this.userConfigReadRequest = new UserConfigReadRequest(this, this.ChangeTick);
					 
					 var userConfigNextReadTime = getUserConfigNextReadTime(this, userConfigReadRequest);
					 if (userConfigNextReadTime != null && userConfigNextReadTime <= currentTime)
					 {
						 userConfigReadRequest.ResetExecutedFlag();
						 requests.Add(this.userConfigReadRequest);
					 }
					 else
					 {
						 nextReadTime = userConfigNextReadTime;
					 }
				 }
				 else
				 {
					 if (this.configReadRequest == null)
						 this.configReadRequest = new ConfigReadRequest(this);

					 var backgroundConfigNextReadTime = getBackgroundConfigNextReadTime(this);
					 if (backgroundConfigNextReadTime != null && backgroundConfigNextReadTime <= currentTime)
					 {
						 configReadRequest.ResetExecutedFlag();
						 requests.Add(this.configReadRequest);
					 }
					 else
					 {
						 nextReadTime = backgroundConfigNextReadTime;
					 }
				 }
			 }

			 return requests.ToArray();
		 }

		 #region Overrides

		 /// <summary>
		 /// Identity is the device Guid only, so two state objects for the same device compare
		 /// equal and hash alike.
		 /// </summary>
		 public override bool Equals(object obj)
		 {
			 var state = obj as LPortDeviceState;
			 return state != null && state.Id == this.Id;
		 }

		 public override int GetHashCode()
		 {
			 return this.Id.GetHashCode();
		 }

		 public override string ToString()
		 {
			 return string.Format("{0} ({1})", this.Name, this.Url);
		 }

		 #endregion

		 #region IServiceProvider Members

		 /// <summary>
		 /// IsAssignableFrom matches the requested type against each storage type and its base
		 /// types, and branches are tried in order; e.g. asking for typeof(object) returns the
		 /// RuntimeStorage. Unmatched types give null.
		 /// </summary>
		 public object GetService(Type serviceType)
		 {
			 if (serviceType.IsAssignableFrom(typeof(RuntimeStorage)))
			 {
				 return this.configManager.RuntimeStorage;
			 }
			 else if (serviceType.IsAssignableFrom(typeof(DiskStorage)))
			 {
				 return this.configManager.PersistStorage;
			 }
			 else if (serviceType.IsAssignableFrom(typeof(ILPortSosHandler)))
			 {
				 return this;
			 }
			 else if (serviceType.IsAssignableFrom(typeof(Dictionary<string, BlockTemplateStorage>)))
			 {
				 return this.dataSource.TrfBlockTemplates;
			 }
			 return null;
		 }

		 #endregion

		 #region ILPortSosHandler Members

		 /// <summary>
		 /// Forwards unsolicited SOS data. DA values go to every DA subscription of this device.
		 /// HDA records get their quality adjusted, are traced, and are delivered only to HDA
		 /// subscriptions that are ready now and have records for their item. If any subscription
		 /// received data, a device recalculation is queued.
		 /// </summary>
		 public void OnSos(Response sosResponse)
		 {
			 var daResponse = sosResponse.DaResponse;
			 if (daResponse != null)
			 {
				 var daAdvisings = this.dataSource.FindAllDaAdvisings(this).ToList();
				 int size = daAdvisings.Count;
				 if (size == 0)
				 {
					 TraceHlp2.Write("'{0}' - Нет Da-подписок на итемы для отправки SOS-данных в OPC", this);
				 }
				 else
				 {
					 Queue.SendDaAdviseData(this, daAdvisings, daResponse);
					 TraceHlp2.Write("'{0}' - SOS-данные отправлены в OPC (для {1} Da-подписок)", this, size);
				 }
			 }

			 var hdaResponse = sosResponse.HdaResponse;
			 if (hdaResponse != null)
			 {
				 var records = hdaResponse.Records;

				 foreach (var record in records)
				 {
					 // Quality is set relative to OpcQuality.Good: +3 for records classified as
					 // SOS-level by isSos, +2 otherwise.
					 record.Quality = (int)OpcQuality.Good + (isSos(this, record) ? 3 : 2);
				 }

				 foreach (var record in records)
				 {
					 TraceHlp2.Write("Запись: id={0} quality={1} {2} value={3}", record.ItemId, record.Quality.ToString(), record.TimeStamp.ToString(), record.Value);
				 }

				 var hdaAdvisings = Core.FindReadyHdaAdvisings(this, DateTime.UtcNow, (hdaState) => hdaState.GetNextReadTime()).ToList();
				 bool hasOne = false;
				 foreach (var advising in hdaAdvisings)
				 {
					 // Only records whose ItemId equals the subscription's item are passed, so
					 // each subscription sees just its own journal entries.
					 var values = GetOpcValuesForItem(records.Where(j => j.ItemId == advising.Item.Id), advising.Item);
					 if (values.Length > 0)
					 {
						 hasOne = true;
						 TraceHlp2.Write("Отправляем SOS-журнал по итему {0} ({1}), число записей {2}", advising.Item.Name, advising.Item.Id, values.Length);
						 advising.OnData(DateTime.MaxValue, values, false, null);
						 advising.InstaSubscription = true;
					 }
				 }
				 if (hasOne)
				 {
					 this.Core.EnqueueDeviceRecalc(this);
				 }
			 }
		 }

		 /// <summary>
		 /// With a DynamicConfig, the block id is parsed from the record's item id, the record
		 /// value is used as an index into that block's event descriptions, and the record counts
		 /// as SOS when that event's level is at least Sos. Without a DynamicConfig, or when the
		 /// index is past the end, the record is treated as SOS.
		 /// </summary>
		 private static bool isSos(LPortDeviceState device, HdaRecord journal)
		 {
			 var dynCfg = device.Config as DynamicConfig;
			 if (dynCfg != null)
			 {
				 var blockId = 0;
				 var aggregate = Aggregate.None;
				 LPortTrfConfigTreeGenerator.ParseHdaItemId(journal.ItemId, out blockId, out aggregate);
				 var blk = dynCfg.DeviceConfig.Items.Find(blockId);
				 var index = Convert.ToInt32(journal.Value);
				 if (index < blk.EventInfos.Length)
					 return blk.EventInfos[index].Level >= EventLevel.Sos;
			 }
			 return true;
		 }

		 /// <summary>
		 /// Drops records without a timestamp and parses each value into the item's value type.
		 /// </summary>
		 private static OpcValue[] GetOpcValuesForItem(IEnumerable<HdaRecord> records, IItem item)
		 {
			 return records
				 .Where(record => record.TimeStamp != null)
				 .Select(record => new OpcValue(record.TimeStamp.Value, ItemHlp.ParseValue(record.Value, item.ValueType), (OpcQuality?)record.Quality ?? OpcQuality.Good))
				 .ToArray()
			 ;
		 }
		 #endregion



		 /// <summary>
		 /// Узнаёт, включены ли вообще автоподсройки часов
		 /// </summary>
		 public bool IsAdjustTimeEnabled
		 {
			 // Both the data-source-wide switch and the device's transport scheme must allow clock
			 // adjustment.
			 get { return this.dataSource.IsAdjustTimeEnabled && this.IsAdjustTimeSupported; }
		 }

		 /// <summary>
		 /// Вспомогательный метод для работы с автоподстройкой часов
		 /// </summary>
		 private bool IsAdjustTimeSupported
		 {
			 get
			 {
				 // Uses RealUrl so the auto schemes are first resolved to their concrete schemes;
				 // only the listed schemes return true.
				 var urlString = this.RealUrl;
				 var url = new Uri(urlString);
				 switch (url.Scheme)
				 {
					 default:
						 return false;
					 case "http-trf":
					 case "https-trf":
					 case "at-lapb-http-trf":
					 case "at-lapb-https-trf":
						 return true;
					 case "tapi-lapb-trf":
					 case "serial-lapb-trf":
					 case "at-lapb-trf":
					 case "udp-lapb-trf":
						 return true;
				 }
			 }
		 }

		 /// <summary>
		 /// Проверяет, требуется ли произвести автокоррекцию часов
		 /// </summary>
		 public bool IsAdjustTimeNeeded()
		 {
			 return IsAdjustTimeNeeded(this.RoundTripDelay, this.DeviceTimeDelta);
		 }

		 /// <summary>
		 /// Never needed when either value is unknown or the round trip is negative. For a round
		 /// trip up to 3 s, a delta beyond ±3 s triggers adjustment. For slower links the threshold
		 /// is three times the round trip, e.g. a 5 s round trip gives ±15 s, so a 12 s delta is
		 /// left alone and 16 s is corrected.
		 /// </summary>
		 public bool IsAdjustTimeNeeded(TimeSpan? roundTripDelay, TimeSpan? deviceTimeDelta)
		 {
			 if (roundTripDelay != null && deviceTimeDelta != null)
			 {
				 if (roundTripDelay < TimeSpan.Zero)
				 {
					 return false;
				 }
				 else if (roundTripDelay <= TimeSpan.FromSeconds(3.0))
				 {
					 if ((deviceTimeDelta > this.AllowedDeviceTimeDeltaLimit) || (deviceTimeDelta < -this.AllowedDeviceTimeDeltaLimit))
						 return true;
				 }
				 else
				 {
					 var limitByRoundTrip = TimeSpan.FromSeconds(roundTripDelay.Value.TotalSeconds * 3);
					 if ((deviceTimeDelta > limitByRoundTrip) || (deviceTimeDelta < -limitByRoundTrip))
						 return true;
				 }
			 }
			 return false;
		 }

		 public TimeSpan AllowedDeviceTimeDeltaLimit { get { return TimeSpan.FromSeconds(3); } }

		 /// <summary>
		 /// True when the clock has never been synchronised, or when more than one full day has
		 /// passed since the last sync; exactly 24 hours later still returns false.
		 /// </summary>
		 public bool IsAdjustTimeNow(DateTime currentTime)
		 {
			 if (this.LastTimeSyncTime != null)
			 {
				 if (this.LastTimeSyncTime.Value + TimeSpan.FromDays(1) < currentTime)
					 return true;
				 else
					 return false;
			 }
			 return true;
		 }

		 public bool IsLogEnabled
		 {
			 get { return this._isLogEnabled; }
			 set { this._isLogEnabled = value; }
		 }

		 /// <summary>
		 /// Size limit in bytes passed to TextLog for the device log.
		 /// </summary>
		 private const int MaxLogSize = 10 * 1000000; // 10 Mb

		 const string LogDirName = "DeviceLogs";

		 /// <summary>
		 /// Returns null when logging is disabled or when creating the directory or log fails; the
		 /// exception is traced, so callers must handle null.
		 /// </summary>
		 public ITextLog OpenLPortLog()
		 {
			 if (this.IsLogEnabled)
			 {
				 try
				 {
					 var directoryPath = Path.GetDirectoryName(this.LogFilePath);
					 if (!Directory.Exists(directoryPath))
					 {
						 Directory.CreateDirectory(directoryPath);
					 }
					 return new TextLog(this.LogFilePath, LPortDeviceState.MaxLogSize);
				 }
				 catch (Exception error)
				 {
					 TraceHlp2.WriteException(error);
				 }
			 }
			 return null;
		 }

		 public string LogFilePath
		 {
			 // The device name is encoded for file-name use and placed under DeviceLogs, resolved
			 // through ApplicationHlp.MapPath.
			 get { return ApplicationHlp.MapPath(Path.Combine(LogDirName, string.Format("{0}.lport.log", FileHlp2.EncodeForFileName(this.Name))), false); }
		 }

		 #region Journals

		 /// <summary>
		 /// Receives an entry from the ConfigChanged handler each time the device's config items
		 /// change structurally.
		 /// </summary>
		 public readonly HistoryItem ConfigChangeJournal = new HistoryItem("$ConfigChangeJournal", 3);

		 #region DataItems with history

		 readonly Dictionary<IDataItem, HistoryItem[]> historyItemsForDataItems = new Dictionary<IDataItem, HistoryItem[]>();

		 /// <summary>
		 /// Data items without tracked history get an empty array rather than null.
		 /// </summary>
		 public HistoryItem[] GetHistoryItems(IDataItem dataItem)
		 {
			 return this.historyItemsForDataItems.FindObject(dataItem) ?? Array<HistoryItem>.Empty;
		 }

		 /// <summary>
		 /// Hourly cumulative-total history, with one-hour intervals anchored at 1900-01-01.
		 /// </summary>
		 static HistoryItem CreateHistoryItem_CumulativeTotalHourly()
		 {
			 return new HistoryItem(
				 AggregateSupport.FindAggregateDescription(Aggregate.CumulativeTotalHourly).Name,
				 new Historizer(Aggregate.CumulativeTotalHourly, TimeSpan.FromHours(1), new DateTime(1900, 1, 1), 20));
		 }

		 #endregion
		 #endregion

		 #region Historizing
		 /// <summary>
		 /// Сохраняет показания всех отслеживаемых сигналов в соответствующих Historizer-ах
		 /// </summary>
		 public void Historize(DateTime currentTime)
		 {
			 foreach (var pair in this.historyItemsForDataItems)
			 {
				 var dataItem = pair.Key;
				 var historyItems = pair.Value;
				 var value = dataItem.GetCurrentValue(this, currentTime);

				 foreach (var historyItem in historyItems)
					 historyItem.AddValue(value);
			 }
		 }
		 #endregion

		 #region UpdateParameters

		 public static readonly SimpleDataItem<LPortDeviceState, int> TotalCallsCountItem = new SimpleDataItem<LPortDeviceState, int>("$Общее количество запросов",
				(device) => device.TotalCallsCount);
		 /// <summary>
		 /// Successful calls are derived as total minus failed, e.g. 10 calls with 3 failures gives
		 /// 7.
		 /// </summary>
		 public static readonly SimpleDataItem<LPortDeviceState, int> GoodCallsCountItem = new SimpleDataItem<LPortDeviceState, int>("$Количество успешных запросов",
				 (device) => device.TotalCallsCount - device.FailedCallsCount);

		 public static readonly SimpleDataItem<LPortDeviceState, int> SentBytesItem =
				  new SimpleDataItem<LPortDeviceState, int>("$Послано байт",
					   (device) => device.sentBytes);
		 public static readonly SimpleDataItem<LPortDeviceState, int> ReceivedBytesItem =
				  new SimpleDataItem<LPortDeviceState, int>("$Принято байт",
					   (device) => device.receivedBytes);

		 /// <summary>
		 /// Also exposes the device URL as the item's description property.
		 /// </summary>
		 public static readonly SimpleDataItem<LPortDeviceState, String> UrlItem = new SimpleDataItem<LPortDeviceState, String>("$Url",
			  device => device.Url,
			  device => new[] { OpcProperties.Description(device.Url) });

		 /// <summary>
		 /// Fallback used when an item has no interval property or its value is empty: a one-tick
		 /// interval, zero anchor time and no shift.
		 /// </summary>
		 private static readonly ItemUpdateParameters DefaultItemUpdateParameters = new ItemUpdateParameters()
		 {
			 UpdateInterval = TimeSpan.FromTicks(1),
			 UpdateAnchorTime = ItemUpdateParameters.ZeroTime,
			 UpdateShift = TimeSpan.Zero,
		 };

		 /// <summary>
		 /// Looks up the three special update properties among the item's children. Custom
		 /// parameters are built only when an interval property exists and yields a value. A
		 /// missing anchor or shift then falls back individually to the default.
		 /// </summary>
		 internal ItemUpdateParameters GetItemUpdateParameters(IItem item)
		 {
			 var intervalProperty = this.GetItemChildren(item).Properties().FirstOrDefault(p => p.Name == LPortSpecialPropertyTemplates.UpdateInterval.Name);
			 var updateAnchorTimeProperty = this.GetItemChildren(item).Properties().FirstOrDefault(p => p.Name == LPortSpecialPropertyTemplates.UpdateAnchorTime.Name);
			 var updateShiftProperty = this.GetItemChildren(item).Properties().FirstOrDefault(p => p.Name == LPortSpecialPropertyTemplates.UpdateShift.Name);

			 if (intervalProperty != null)
			 {
				var interval = this.GetPropertyValue<TimeSpan?>(intervalProperty);
				 if (interval != null)
				 {
					 var updateAnchorTime = updateAnchorTimeProperty != null ? this.GetPropertyValue<DateTime?>(updateAnchorTimeProperty) : null;
					 var updateShift = updateShiftProperty != null ? this.GetPropertyValue<TimeSpan?>(updateShiftProperty) : null;
					 return new ItemUpdateParameters()
					 {
						 UpdateInterval = interval.Value,
						 UpdateAnchorTime = updateAnchorTime ?? DefaultItemUpdateParameters.UpdateAnchorTime,
						 UpdateShift = updateShift ?? DefaultItemUpdateParameters.UpdateShift,
					 };
				 }
			 }
			 return DefaultItemUpdateParameters;
		 }

		 /// <summary>
		 /// Takes the raw property text from the config, parses it by the property's ValueType,
		 /// then converts it to T, falling back to T's default when conversion is not possible.
		 /// </summary>
		 internal T GetPropertyValue<T>(IItem property)
		 {
			 var value = this.FindPropertyValue(property);
			 var parsedValue = ItemHlp.ParseValue(value, property.ValueType);
			 return ConvertHlp.ToTypeOrDefault<T>(parsedValue);
		 }

		 #endregion
	 }
}
