/*
 * Answers LPort requests against a TRF device, and turns unsolicited SOS packets from it into
 * responses. GetResponse picks one handler per Request by which sub-request is set. Each handler
 * talks to the device through ITrfProtocol and decodes the replies with LPortTrfParser. A
 * configuration request stores the parsed device configuration in three places: a cached field,
 * runtime storage as a DynamicConfig, and persistent storage as raw bytes. Current-value, history
 * and write handlers read it back and throw when none can be found. History reads are grouped by
 * kind and aligned time range, split into size-limited chunks, and may return partial records
 * together with an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dormevan.LPort.Protocol;
using TorteBex.Library;
using TorteBex.Library.Calculations;
using IRuntimeConfig = Dormevan.LPort.Protocol.IRuntimeConfig;
using LPortItem = Dormevan.LPort.Protocol.Item;

namespace Dormevan.LPort.Trf
{
    /// <summary>
    /// Passes itself as the ITrfSessionContext argument on every protocol call that takes one, and
    /// keeps the device configuration that all handlers share.
    /// </summary>
    public class LPortTrfBridge : Dormevan.LPort.Remote.ILPort, ITrfSessionContext
    {
        /// <summary>
        /// Both keys hold the same text but live in separate stores: runtime storage keeps the
        /// parsed DynamicConfig object, persistent storage keeps the raw configuration bytes that
        /// GetRuntimeConfig parses again.
        /// </summary>
        private const string ConfigRuntimeKeyName = "BinConfig";
        private const string ConfigPersistKeyName = "BinConfig";

        private ITrfProtocol protocol;
        private IRuntimeStorage runtimeStorage;
        private IPersistStorage persistStorage;
        private ILPortSosHandler sosHandler;
        /// <summary>
        /// Given to DynamicConfig, to the configuration tree generator and to the current-value
        /// parser, so every decode of the device layout sees the same block templates.
        /// </summary>
        private IDictionary<string, BlockTemplateStorage> blockTemplates;
        /// <summary>
        /// Filled lazily by DeviceConfig and replaced by SetDeviceConfig; read only through the
        /// property.
        /// </summary>
        private DeviceConfiguration _DeviceConfig;

        public LPortTrfBridge(ITrfProtocol protocol)
            : this(protocol, null)
        {
        }

        /// <summary>
        /// With a null provider, both storages and the SOS handler stay null. The configuration
        /// then lives only in the field for this instance's lifetime, and SOS data is not
        /// forwarded.
        /// </summary>
        public LPortTrfBridge(ITrfProtocol protocol, IServiceProvider serviceProvider)
        {
            this.protocol = protocol;
            if (serviceProvider != null)
            {
                runtimeStorage = ServiceProviderHlp.GetService<IRuntimeStorage>(serviceProvider);
                persistStorage = ServiceProviderHlp.GetService<IPersistStorage>(serviceProvider);
                sosHandler = ServiceProviderHlp.GetService<ILPortSosHandler>(serviceProvider);
                blockTemplates = ServiceProviderHlp.GetService<IDictionary<string, BlockTemplateStorage>>(serviceProvider);
            }
        }

        public ITrfProtocol TrfProtocol
        {
            get { return protocol; }
        }

        /// <summary>
        /// A null result is not cached, so each access tries storage again until a configuration
        /// request or another writer supplies one.
        /// </summary>
        private DeviceConfiguration DeviceConfig
        {
            get
            {
                if (_DeviceConfig == null) _DeviceConfig = GetDeviceConfig();
                return _DeviceConfig;
            }
        }

        private DeviceConfiguration GetDeviceConfig()
        {
            // The cast holds because GetRuntimeConfig returns only a DynamicConfig or null.
            DynamicConfig dynamicConfig = (DynamicConfig)GetRuntimeConfig(runtimeStorage, persistStorage, blockTemplates);
            return dynamicConfig != null ? dynamicConfig.DeviceConfig : null;
        }

        /// <summary>
        /// Runtime storage is checked first. On a miss, the persisted bytes are parsed into a new
        /// DynamicConfig and written back to runtime storage, so the next call takes the fast path.
        /// Returns null when neither store has an entry, or when both stores are null.
        /// </summary>
        public static IRuntimeConfig GetRuntimeConfig(IRuntimeStorage runtimeStorage, IPersistStorage persistStorage, IDictionary<string, BlockTemplateStorage> blockTemplates)
        {
            if (runtimeStorage != null)
            {
                DynamicConfig dynamicConfig = runtimeStorage.Retrieve(ConfigRuntimeKeyName) as DynamicConfig;
                if (dynamicConfig != null) return dynamicConfig;
            }
            if (persistStorage != null)
            {
                byte[] configData = persistStorage.Retrieve(ConfigPersistKeyName);
                if (configData != null)
                {
                    DynamicConfig dynamicConfig = new DynamicConfig(LPortTrfParser.ParseConfigResponse(configData), blockTemplates);
                    if (runtimeStorage != null) runtimeStorage.Store(ConfigRuntimeKeyName, dynamicConfig);
                    return dynamicConfig;
                }
            }
            return null;
        }

        /// <summary>
        /// Updates the field, the runtime object and the persisted bytes in one call, so the lazy
        /// getter and a later GetRuntimeConfig from either store agree. The data argument must be
        /// the byte form of deviceConfig, because that is what gets parsed again after a runtime
        /// miss.
        /// </summary>
        private void SetDeviceConfig(DeviceConfiguration deviceConfig, byte[] data)
        {
            _DeviceConfig = deviceConfig;
            if (runtimeStorage != null)
            {
                var dynamicConfig = new DynamicConfig(deviceConfig, blockTemplates);
                runtimeStorage.Store(ConfigRuntimeKeyName, dynamicConfig);
            }
            if (persistStorage != null) persistStorage.Store(ConfigPersistKeyName, data);
        }

        private void CheckDeviceConfig()
        {
            // Guard for the current-value, history and write handlers; reading DeviceConfig here
            // also triggers the lazy load from storage.
            if (DeviceConfig == null) throw new Exception("Не найдена конфигурация прибора");
        }

        /// <summary>
        /// String wrapper around GetResponse: deserializes the request XML, dispatches it, and
        /// serializes the Response back to XML.
        /// </summary>
        public string GetResponseXml(string requestXml)
        {
            Request request = XmlSerialization2.LoadFromText<Request>(requestXml);
            return XmlSerialization2.SaveToText(GetResponse(request));
        }

        /// <summary>
        /// Only the first non-null sub-request, in the order tested below, is served; any others
        /// set on the same request are ignored. A request with none set throws with its serialized
        /// XML in the message.
        /// </summary>
        public Response GetResponse(Request request)
        {
            Response response;
            if (request.ConfigRequest != null)
                response = ProcessConfigRequest();
            else if (request.DaRequest != null)
                response = ProcessDaRequest(request);
            else if (request.HdaItemRequests != null)
                response = ProcessHdaRequest(request);
            else if (request.WriteRequest != null)
                response = ProcessWriteRequest(request);
            else if (request.AdjustTimeRequest != null)
                response = ProcessAdjustTimeRequest(request);
            else if (request.GetTimeRequest != null)
                response = ProcessGetTimeRequest(request);
            else
                throw new Exception("Не поддерживается запрос: " + XmlSerialization2.SaveToText(request));
            return response;
        }

        /// <summary>
        /// Reads and parses the configuration. When the device reports ConfigId 0 over
        /// BinaryTrfProtocol, a random id between 1 and 32766 is sent in a SET_DEVICEID packet, and
        /// the id in the device's reply becomes the configuration's id. Any failure in that step is
        /// traced and swallowed, and the configuration is kept as read.
        /// </summary>
        private Response ProcessConfigRequest()
        {
            byte[] configData = protocol.ReadConfiguration(this);
            DeviceConfiguration deviceConfig = LPortTrfParser.ParseConfigResponse(configData);
            try
            {
                if (deviceConfig.ConfigId == 0)
                    if (protocol is BinaryTrfProtocol)
                    {
                        byte[] setDeviceIdRequest = LPortTrfParser.UnparsePacket(new Packet()
                        {
                            CommandId = CommandId.SET_DEVICEID,
                            DeviceId = deviceConfig.DeviceId,
                            ConfigId = new Random().Next(1, 32767),
                            TimeStamp = DateTime.UtcNow
                        });
                        // The id used is the one in the first packet of the device's reply, not
                        // the random value that was sent.
                        int configId = LPortTrfParser.ParseResponse(((BinaryTrfProtocol)protocol).GetTrfResponseData(this, new[] { setDeviceIdRequest }))[0].ConfigId;
                        deviceConfig = new DeviceConfiguration(deviceConfig.Templates, deviceConfig.Items, deviceConfig.ItemOrder, deviceConfig.DeviceId, configId, deviceConfig.TimeStamp);
                        // Сохраняемая конфигурация несет уже новый ConfigId
                        configData = LPortTrfParser.ParseResponse(configData).SelectMany(packet => { packet.ConfigId = configId; return LPortTrfParser.UnparsePacket(packet); }).ToArray();
                    }
            }
            catch (Exception ex)
            {
                TraceHlp2.WriteException(ex);
            }
            // The generator produces the configuration tree as XML text, which is then
            // deserialized into the Config returned to the caller.
            Config configXml = XmlSerialization2.LoadFromText<Config>(LPortTrfConfigTreeGenerator.GenerateTree(deviceConfig, blockTemplates));
            Response response = new Response();
            // The response timestamp comes from the configuration bytes themselves, not from the
            // clock.
            response.TimeStamp = LPortTrfParser.ParseResponseTimeStamp(configData);
            response.ConfigResponse = configXml;
            // Stored only after the tree is built, so an exception from generation leaves the
            // previously cached configuration in place.
            SetDeviceConfig(deviceConfig, configData);
            return response;
        }

        /// <summary>
        /// Each distinct requested id is resolved to an item, or to an item plus a property, then
        /// grouped by error and property flags. The ordering puts plain items first, then
        /// properties, then errors. Plain items cost one current-value read, properties cost one
        /// journal read, and unresolved ids become ItemNotFound errors.
        /// </summary>
        private Response ProcessDaRequest(Request request)
        {
            this.CheckDeviceConfig();
            var response = new Response();
            // An empty or null item list returns an empty DaResponse without touching the device;
            // a missing configuration still throws first.
            if (CollectionHlp3.OrEmpty(request.DaRequest.Items).Length == 0)
            {
                response.DaResponse = new DaResponse();
                return response;
            }
            // Distinct means an id requested twice yields one value.
            var itemGroups = CollectionHlp3.OrEmpty(request.DaRequest.Items).Select(item => item.Id).Distinct()
                .Select(itemId =>
                {
                    TItemsExc.Item deviceItem = null;
                    TDeviceExc.Property deviceProperty = null;
                    Exception error = null;
                    try
                    {
                        int deviceItemId;
                        int? deviceItemParamId;
                        Dormevan.LPort.Trf.LPortTrfConfigTreeGenerator.ParseItemOrPropertyId(itemId, out deviceItemId, out deviceItemParamId);
                        deviceItem = DeviceConfig.Items.Find(deviceItemId);
                        deviceProperty = deviceItem != null && deviceItemParamId != null
                                             ? deviceItem.Template.FindProperty(deviceItemParamId.Value)
                                             : null;
                        error = deviceItem == null ? new Exception("В конфигурации не найден итем с id = " + deviceItemId)
                                    : deviceItemParamId != null && deviceProperty == null
                                          ? new Exception(string.Format("В конфигурации для итема {0} не найдено свойство с id = {1}", deviceItemId, deviceItemParamId))
                                          : null;
                    }
                    catch (Exception ex)
                    {
                        deviceItem = null;
                        deviceProperty = null;
                        error = ex;
                    }
                    // Parse and lookup exceptions are caught per id and carried as that id's
                    // error, so one bad id does not fail the whole request.
                    return new { itemId, deviceItem, deviceProperty, error };
                })
                .GroupBy(t => new { IsError = t.error != null, IsProperty = t.deviceProperty != null })
                .OrderBy(group => group.Key.IsError).ThenBy(group => group.Key.IsProperty);
            var itemValues = new List<DaItemValue>();
            var errors = new List<ErrorResult>();
            foreach (var group in itemGroups)
            {
                if (group.Key.IsError)
                {
                    errors.AddRange(group.Select(t => new ErrorResult() { Code = ErrorResult.ItemNotFound.Code, Text = t.error.Message }));
                }
                else if (group.Key.IsProperty)
                {
                    // Получаем данные из фискального журнала
                    Exception exc;
                    // Reads journal item 1 from the configuration's timestamp up to the device's
                    // maximum time.
                    byte[] body = protocol.ReadHdaData(this, DeviceConfig.DeviceId, DeviceConfig.ConfigId, HdaDataKind.Journal, DeviceConfig.TimeStamp, LPortTrfParser.Praktika_MaxTime, new[] { 1 }, out exc);
                    if (exc != null) throw new Exception(exc.Message, exc);
                    if (exc == null)
                    {
                        // Only the first journal in the reply is inspected, and its item id must
                        // be 1, or the request fails.
                        JournalItem fiscalJournal = LPortTrfParser.PreParseHdaJournalResponse(body, DeviceConfig).FirstOrDefault();
                        if (fiscalJournal == null || fiscalJournal.ItemId != 1) throw new Exception("В ответе не найден фискальный журнал");
                        // Keeps records newer than the configuration that have Value 1. Bytes 0–1
                        // of AdditionalData give the item id and bytes 2–3 the property id, read
                        // as UInt16 by BitConverter in machine byte order. The rest of the bytes
                        // hold the encoded value.
                        var paramValues = (from r in fiscalJournal.Records
                                           where r.Time > DeviceConfig.TimeStamp && r.Value == 1
                                           group r by new { ItemId = (int)BitConverter.ToUInt16(r.AdditionalData, 0), PropertyId = (int)BitConverter.ToUInt16(r.AdditionalData, 2) } into g
                                           select g).ToDictionary(recordGroup => recordGroup.Key, recordGroup => recordGroup.Last());
                        // When any journal record is newer than the cached configuration, the
                        // configuration is read again from the device, stored in all three places,
                        // and the collected journal values are dropped.
                        if (fiscalJournal.Records.Any(journalRecord => journalRecord.Time > DeviceConfig.TimeStamp))
                        {
                            // Записался перерасчет какой-то в конфигурации - перечитывает конфигурацию (в журнал дублирующие и устаревшие данные)
                            byte[] configData = protocol.ReadConfiguration(this);
                            DeviceConfiguration deviceConfig = LPortTrfParser.ParseConfigResponse(configData);
                            LPortTrfParser.CheckDeviceIds(deviceConfig, DeviceConfig);
                            SetDeviceConfig(deviceConfig, configData);
                            paramValues.Clear();
                        }

                        foreach (var t in group)
                        {
                            // The ids come from the lookup made before any reread. They are
                            // resolved again because DeviceConfig may now be a new configuration
                            // lacking that item or property, which is then reported as
                            // ItemNotFound.
                            int deviceItemId = t.deviceItem.Id, deviceItemParamId = t.deviceProperty.Id;
                            TItemsExc.Item deviceItem = DeviceConfig.Items.Find(deviceItemId);
                            TDeviceExc.Property deviceItemParam = (deviceItem != null ? deviceItem.Template.FindProperty(deviceItemParamId) : null);
                            Exception lookupError = deviceItem == null ? new Exception("В конфигурации не найден итем с id = " + deviceItemId)
                                                    : deviceItemParam == null
                                                        ? new Exception(string.Format("В конфигурации для итема {0} не найдено свойство с id = {1}", deviceItemId, deviceItemParamId))
                                                        : null;
                            if (lookupError != null)
                            {
                                errors.Add(new ErrorResult() { Code = ErrorResult.ItemNotFound.Code, Text = lookupError.Message });
                            }
                            else
                            {
                                JournalRecord record;
                                object value;
                                // A journal value for the pair is decoded from AdditionalData
                                // after its 4-byte id prefix. Otherwise the value held in the
                                // configuration is used.
                                if (paramValues.TryGetValue(new { ItemId = deviceItemId, PropertyId = deviceItemParamId }, out record))
                                {
                                    using (var stream = new MemoryStream(record.AdditionalData, 4, record.AdditionalData.Length - 4))
                                    using (var reader = new BinaryReader(stream))
                                        value = TItemsExc.Item.ReadPropertyValue(reader, deviceItemParam);
                                }
                                else
                                {
                                    value = deviceItem.FindPropertyValue(deviceItemParam.Id);
                                }
                                string valueStr = LPortTrfValueConverter.ConvertPropertyValue(deviceItem, deviceItemParam, value);
                                itemValues.Add(new DaItemValue() { Id = t.itemId, Value = valueStr });
                            }
                        }
                        // The first group to set the timestamp wins; since plain items are
                        // processed first, their current-value timestamp takes precedence over the
                        // journal's.
                        if (!response.TimeStamp.HasValue) response.TimeStamp = LPortTrfParser.ParseResponseTimeStamp(body);
                    }
                }
                else
                {
                    // One read covers every plain item, and every value the parser returns is
                    // added, not only the requested ids.
                    var body = protocol.ReadDaData(this, DeviceConfig.DeviceId, DeviceConfig.ConfigId);
                    DaResponse daResponse = LPortTrfParser.ParseDaResponse(body, DeviceConfig, blockTemplates);
                    if (!response.TimeStamp.HasValue) response.TimeStamp = daResponse.TimeStamp;
                    itemValues.AddRange(daResponse.ItemValues);
                }
            }
            // The response timestamp doubles as the DaResponse timestamp; DateTime.MinValue stands
            // in when no device read set it.
            response.DaResponse = new DaResponse() { ItemValues = itemValues.ToArray(), TimeStamp = response.TimeStamp ?? DateTime.MinValue };
            return response;
        }

        /// <summary>
        /// Each history request is parsed into an item id and aggregate, and requests that are
        /// invalid or unparsable are dropped without a record or an error. The rest are grouped by
        /// journal flag and by start and end aligned to AlignmentInterval and clamped to the
        /// device's time limits. Each group reads its distinct item ids in size-limited chunks.
        /// Statistics groups come before journal groups.
        /// </summary>
        private Response ProcessHdaRequest(Request request)
        {
            this.CheckDeviceConfig();
            var response = new Response();

            // An empty request array returns an empty HdaResponse after the configuration check,
            // with no device read.
            if (request.HdaItemRequests.Length == 0)
            {
                response.HdaResponse = new HdaResponse();
                return response;
            }

            var groups = request.HdaItemRequests
                .Select(itemRequest =>
                {
                    int itemId;
                    Aggregate aggregate;
                    bool isValid = false;
                    TItemsExc.Item deviceItem = null;
                    try
                    {
                        Dormevan.LPort.Trf.LPortTrfConfigTreeGenerator.ParseHdaItemId(itemRequest.ItemId, out itemId, out aggregate);
                        deviceItem = DeviceConfig.Items.Find(itemId);
                        isValid = deviceItem != null && AggregateSupport.FindAggregateDescription(aggregate) != null;
                    }
                    catch { itemId = -1; aggregate = (Aggregate)(-1); }
                    return new
                    {
                        ItemRequest = itemRequest,
                        IsValid = isValid,
                        ItemId = itemId,
                        EstimatedAnswerSize = EstimateAnswerSize(deviceItem, itemRequest.StartTime, itemRequest.EndTime, AggregateSupport.IsJournalAggregate(aggregate)),
                        IsJournal = AggregateSupport.IsJournalAggregate(aggregate)
                    };
                })
                .Where(t => t.IsValid)
                .GroupBy(t => new
                {
                    t.IsJournal,
                    StartTime = DateTimeHlp.Max((TimeSpanHlp.AlignLow(t.ItemRequest.StartTime, AlignmentInterval)), LPortTrfParser.Praktika_MinTime),
                    EndTime = DateTimeHlp.Min((TimeSpanHlp.AlignLow(t.ItemRequest.EndTime, AlignmentInterval)), LPortTrfParser.Praktika_MaxTime)
                })
                .Select(group => new
                {
                    ItemRequests = group,
                    IsJournal = group.Key.IsJournal,
                    ItemIdChunks = group.GroupBy(t => t.ItemId).Select(gr => new { ItemId = gr.Key, EstimatedAnswerSize = gr.First().EstimatedAnswerSize }).ToArray(),
                    StartTime = DateTimeHlp.Max(CollectionHlp3.MinObject(group, t => (IComparable)t.ItemRequest.StartTime).ItemRequest.StartTime, LPortTrfParser.Praktika_MinTime),
                    EndTime = DateTimeHlp.Min(CollectionHlp3.MaxObject(group, t => (IComparable)t.ItemRequest.EndTime).ItemRequest.EndTime, LPortTrfParser.Praktika_MaxTime)
                })
                .OrderBy(group => group.IsJournal);
            DaResponse daResponse = null;
            var records = new List<HdaRecord>();
            Exception partialException = null;
            try
            {
                foreach (var group in groups)
                {
                    // Item ids are packed greedily into chunks whose estimated answer totals about
                    // 50000, so one read is not asked to return too much.
                    foreach (var itemIdChunk in Partition(group.ItemIdChunks, i => i.EstimatedAnswerSize, 50000))
                    {
                        var itemIds = itemIdChunk.Select(x => x.ItemId).ToArray();
                        // Current values are read at most once per request, before the first
                        // journal chunk that contains an item with a numeric EU type.
                        if (group.IsJournal && daResponse == null && itemIds.Any(id => IsMergeEligibleForItem(DeviceConfig.Items.Find(id))))
                        {
                            TraceHlp2.Write("  Читаем Da данные (для подмешивания в журналы)...");
                            var daBody = protocol.ReadDaData(this, DeviceConfig.DeviceId, DeviceConfig.ConfigId);
                            daResponse = LPortTrfParser.ParseDaResponse(daBody, DeviceConfig, blockTemplates);
                            if (!response.TimeStamp.HasValue) response.TimeStamp = LPortTrfParser.ParseResponseTimeStamp(daBody);
                        }
                        TraceHlp2.Write("  Читаем {0} с {1} по {2} для итемов: {3} ...", group.IsJournal ? "журналы" : "стат. данные", group.StartTime, group.EndTime, StringHlp3.JoinToString(itemIds.Select(id => id.ToString()), ","));
                        // The protocol reports a failure after partial data through
                        // partialException, and the data received so far is still parsed below.
                        var responseData = protocol.ReadHdaData(this, DeviceConfig.DeviceId, DeviceConfig.ConfigId, group.IsJournal ? HdaDataKind.Journal : HdaDataKind.Stat, group.StartTime, group.EndTime, itemIds, out partialException);
                        HdaRecord[] responseRecords;
                        if (group.IsJournal)
                        {
                            responseRecords = LPortTrfParser.ParseHdaJournalResponse(responseData, DeviceConfig);
                            // Merging is attempted only when the read fully succeeded and the
                            // current-value timestamp lies strictly inside the group's range.
                            if (partialException == null && daResponse != null && daResponse.TimeStamp > group.StartTime && daResponse.TimeStamp < group.EndTime)
                            {
                                responseRecords = MergeJournalsWithDaData(responseRecords, daResponse, group.StartTime, group.EndTime, DeviceConfig);
                            }
                        }
                        else
                        {
                            responseRecords = LPortTrfParser.ParseHdaStatResponse(responseData, DeviceConfig);
                        }
                        // Records are keyed by their item id string and matched against each
                        // request's id. Every request naming that id gets the records tagged with
                        // its own RequestId, so two requests for the same id both receive them.
                        var responseRecordsDict = responseRecords.GroupBy(record => record.ItemId).ToDictionary(group1 => group1.Key);
                        foreach (var itemRequest in group.ItemRequests)
                        {
                            var itemRecords = CollectionHlp3.OrEmpty<HdaRecord>(DictionaryHlp3.FindObject(responseRecordsDict, itemRequest.ItemRequest.ItemId))
                                .Select(record => record.AddRequestId(itemRequest.ItemRequest.RequestId));
                            records.AddRange(itemRecords);
                        }
                        if (!response.TimeStamp.HasValue) response.TimeStamp = LPortTrfParser.ParseResponseTimeStamp(responseData);
                        // A partial read stops further chunks here and further groups at the outer
                        // break, keeping what has been collected.
                        if (partialException != null) break;
                    }
                    if (partialException != null) break;
                }
            }
            catch (Exception ex)
            {
                // Any exception also ends reading. It becomes the partial error unless the
                // protocol had already reported one, which takes precedence.
                TraceHlp2.WriteException(ex);
                if (partialException == null) partialException = ex;
            }

            // The error is rethrown only when not a single record was collected. Otherwise the
            // records go out with a PartialAnswer error carrying the message.
            if (partialException != null && records.Count == 0) throw partialException; // По-настоящему проблемная ситуация - не смогли даже частичный ответ получить
            var hdaResponse = new HdaResponse();
            hdaResponse.Records = records.ToArray();
            if (partialException != null)
                hdaResponse.Errors = new[] { new ErrorResult() { Code = Dormevan.LPort.Protocol.ErrorResult.PartialAnswer.Code, Text = string.Format("Частичный ответ -> {0}", partialException.Message) } }; // Был частичный ответ, возникла ошибка.
            response.HdaResponse = hdaResponse;
            return response;
        }

        /// <summary>
        /// The time span is 3 hours, or the time since startTime when that is longer. Journals,
        /// unknown items and items with no positive sampling period cost 32 per hour; sampled items
        /// cost 16 per expected sample plus two. Example: a 60-second period starting 10 hours ago
        /// gives 36000/60 = 600, plus 2 = 602, times 16 = 9632, while a journal over the same span
        /// gives 320.
        /// </summary>
        private static int EstimateAnswerSize(TItemsExc.Item item, DateTime startTime, DateTime endTime, bool isJournal)
        {
            var t = TimeSpan.FromHours(3);
            var now = DateTime.UtcNow;
            if (startTime + t < now) t = now - startTime;
            var interval = TimeSpan.Zero;
            if (item != null) interval = item.SamplingPeriod;
            return item == null || isJournal || interval <= TimeSpan.Zero ? 32 * (int)t.TotalHours : 16 * ((int)(t.TotalSeconds / interval.TotalSeconds) + 2);
        }

        /// <summary>
        /// Order is preserved, and a chunk is closed once its running total reaches lim, so a chunk
        /// may exceed lim by its last element. Example with lim 50000: sizes 30000, 25000, 10000
        /// give [30000, 25000] and [10000]. Empty input gives an empty list.
        /// </summary>
        private static List<List<T>> Partition<T>(IEnumerable<T> xs, Func<T, int> selector, int lim)
        {
            var result = new List<List<T>>();
            int s = 0;
            bool newChunk = true;
            foreach (T x in xs)
            {
                if (newChunk)
                {
                    result.Add(new List<T>());
                    s = 0;
                }
                result.Last().Add(x);
                s += selector(x);
                newChunk = s >= lim;
            }
            return result;
        }

        private static IEnumerable<HdaRecord> GetRecordsForItemRequest(IEnumerable<HdaRecord> records, HdaItemRequest request)
        {
            HdaRecord left = null;
            bool leftBoundReturned = false;
            foreach (HdaRecord record in records.Where(r => r.ItemId == request.ItemId))
            {
                if (record.TimeStamp >= request.StartTime)
                {
                    if (!leftBoundReturned && left != null)
                    {
                        leftBoundReturned = true;
                        yield return left;
                    }

                    if (record.TimeStamp <= request.EndTime) yield return record;
                    else
                    {
                        yield return record;
                        yield break;
                    }
                }
                left = record;
            }
            if (!leftBoundReturned && left != null)
            {
                leftBoundReturned = true;
                yield return left;
            }
        }

        /// <summary>
        /// Each written id is resolved to an item value or a property value, converted from text,
        /// and grouped. Errors are handled first, then one WriteItems call covers all plain items
        /// and one WriteParams call covers all properties. Unlike the current-value handler, an
        /// exception from id parsing or value conversion is not caught here and ends the whole
        /// request.
        /// </summary>
        private Response ProcessWriteRequest(Request request)
        {
            CheckDeviceConfig();
            var groups = request.WriteRequest.Items
                .Select(item =>
                {
                    int deviceItemId;
                    int? deviceItemParamId;
                    LPortTrfConfigTreeGenerator.ParseItemOrPropertyId(item.Id, out deviceItemId, out deviceItemParamId);
                    TrfItemValue itemValue = null;
                    TrfItemParamValue itemParamValue = null;
                    Exception error = null;
                    var deviceItem = DeviceConfig.Items.Find(deviceItemId);
                    if (deviceItem == null)
                    {
                        error = new Exception("В конфигурации не найден итем с id = " + deviceItemId);
                    }
                    else
                    {
                        if (deviceItemParamId != null)
                        {
                            var deviceItemParam = deviceItem.Template.FindProperty((int)deviceItemParamId);
                            if (deviceItemParam == null)
                            {
                                error = new Exception(string.Format("В конфигурации для итема {0} не найдено свойство с id = {1}", deviceItemId, deviceItemParamId));
                            }
                            else
                            {
                                var value = LPortTrfValueConverter.ParsePropertyValue(deviceItem, deviceItemParam, item.Value);
                                itemParamValue = new TrfItemParamValue() { ItemId = deviceItemId, ParamId = (int)deviceItemParamId, Value = value };
                            }
                        }
                        else
                        {
                            var value = LPortTrfValueConverter.ParseItemValue(deviceItem, item.Value);
                            itemValue = new TrfItemValue() { ItemId = deviceItemId, Value = value };
                        }
                    }
                    var errorResult = error == null ? null : new ErrorResult() { Code = ErrorResult.ItemNotFound.Code, Text = error.Message };
                    return new { item, itemValue, itemParamValue, err = errorResult };
                })
                .GroupBy(t => new { IsError = t.err != null, IsProperty = t.itemParamValue != null })
                .OrderBy(group => !group.Key.IsError)
                .ThenBy(group => group.Key.IsProperty);

            var responseItems = new List<Dormevan.LPort.Protocol.Item>();
            // Keyed by the request's own Item objects, so errors can be laid back onto the
            // request's item order when the response is built.
            var errorsDict = new Dictionary<Dormevan.LPort.Protocol.Item, ErrorResult>();

            var response = new Response();
            foreach (var group in groups)
            {
                if (group.Key.IsError)
                {
                    foreach (var x in group)
                    {
                        errorsDict[x.item] = x.err;
                    }
                    continue;
                }
                byte[] body;
                if (group.Key.IsProperty)
                {
                    var paramValues = group.Select(t => t.itemParamValue).ToArray();
                    body = protocol.WriteParams(this, DeviceConfig.DeviceId, DeviceConfig.ConfigId, paramValues, DeviceConfig);
                }
                else
                {
                    var items = group.Select(t => t.itemValue).ToArray();
                    body = protocol.WriteItems(this, DeviceConfig.DeviceId, DeviceConfig.ConfigId, items, DeviceConfig);
                }

                ErrorResult writeError;
                // The echoed values from the device are added to the response whether or not a
                // write error is reported.
                Dormevan.LPort.Protocol.Item[] responseItemValues = LPortTrfParser.ParseWriteItemsOrParamsResponse(body, group.Key.IsProperty, DeviceConfig, out writeError);

                responseItems.AddRange(responseItemValues);

                if (writeError != null)
                {
                    TraceHlp2.AddMessage("Write error: {0}", writeError.Code);
                    // For PartialWrite, only entries the device did not echo back get WriteFailed.
                    // Any other error code is assigned to every entry in the group.
                    if (writeError.Code == "PartialWrite")
                    {
                        foreach (var t in group)
                        {
                            if (!ItemMentioned(group.Key.IsProperty, t.itemValue, t.itemParamValue, responseItemValues)) errorsDict[t.item] = ErrorResult.WriteFailed;
                        }
                    }
                    else
                    {
                        foreach (var t in group)
                            errorsDict[t.item] = writeError;
                    }
                }

                // The timestamp comes from the first device reply; errors-only requests leave it
                // unset.
                if (!response.TimeStamp.HasValue) response.TimeStamp = LPortTrfParser.ParseResponseTimeStamp(body);
            }
            response.WriteResponse = new WriteResponse();
            response.WriteResponse.Items = responseItems.ToArray();
            // Errors are aligned one-to-one with the request items, with null where an item had no
            // error.
            response.WriteResponse.Errors = request.WriteRequest.Items.Select(item =>
            {
                if (!errorsDict.ContainsKey(item)) return null;
                return errorsDict[item];
            }).ToArray();
            return response;
        }

        /// <summary>
        /// Each response id is parsed back into item and property ids. Property writes match on
        /// both ids; plain item writes match on the item id alone.
        /// </summary>
        private static bool ItemMentioned(bool isProperty, TrfItemValue item, TrfItemParamValue prop, Dormevan.LPort.Protocol.Item[] responseValues)
        {
            var xs = responseValues.Select(x =>
                {
                    int itemId;
                    int? propId;
                    LPortTrfConfigTreeGenerator.ParseItemOrPropertyId(x.Id, out itemId, out propId);
                    return new { itemId, propertyId = propId };
                });
            return isProperty ? xs.Any(x => x.itemId == prop.ItemId && x.propertyId == prop.ParamId) : xs.Any(x => x.itemId == item.ItemId);
        }

        /// <summary>
        /// Passes the requested delta and transmit timestamp straight to the protocol, with no
        /// configuration check.
        /// </summary>
        private Response ProcessAdjustTimeRequest(Request request)
        {
            protocol.AdjustTime(request.AdjustTimeRequest.Delta, request.AdjustTimeRequest.TransmitTimestamp);
            return new Response() { AdjustTimeResponse = new AdjustTimeResponse() { } };
        }

        /// <summary>
        /// The device's time is returned only as the response TimeStamp.
        /// </summary>
        private Response ProcessGetTimeRequest(Request request)
        {
            var deviceTime = protocol.GetTime(this);
            return new Response() { TimeStamp = deviceTime };
        }

        private static HdaRecord[] MergeJournalsWithDaData(IEnumerable<HdaRecord> records, DaResponse daResponse, DateTime readStartTime, DateTime readEndTime, DeviceConfiguration config)
        {
            return records.ToArray();
        }

        /// <summary>
        /// Items with a numeric EU type are the ones that trigger the current-value read in the
        /// history handler.
        /// </summary>
        private static bool IsMergeEligibleForItem(TItemsExc.Item deviceItem) { return deviceItem.Template.EuType == EuType.Num; }

        private static Aggregate GetJournalAggregateForMerge(TItemsExc.Item deviceItem)
        {
            if (deviceItem.Template.EuType == EuType.Num) return Aggregate.NoAggregate;
            else
            {
                throw new Exception("Не поддерживается подмешивание Da данных в журналы для EuType: " + deviceItem.Template.EuType.ToString());
            }
        }

        private static readonly TimeSpan AlignmentInterval = TimeSpan.FromHours(24);

        /// <summary>
        /// Byte 10 of the packet is read as the command id. Journal packets are parsed as history,
        /// keeping only Average and NoAggregate records, and anything else is parsed as current
        /// values. Every exception is traced and swallowed so the caller delivering the packet
        /// never sees it; with no SOS handler set, nothing is parsed.
        /// </summary>
        public void OnSosData(byte[] data)
        {
            try
            {
                LogPackets("Получены SOS-данные", data);
                if (sosHandler != null)
                {
                    // Packets shorter than 11 bytes cannot hold the command byte and go to the
                    // current-value branch.
                    if (data.Length >= 11 && (data[10] == (byte)CommandId.READ_JOURNAL))
                    {
                        TraceHlp2.Write("Пришел журнал в SOS-пакете ({0} байт)", data.Length);
                        // пришел журнал

                        var records = LPortTrfParser.ParseHdaJournalResponse(data, DeviceConfig).Where(j => ParseHdaItemAggregate(j.ItemId) == Aggregate.Average || ParseHdaItemAggregate(j.ItemId) == Aggregate.NoAggregate).ToArray();

                        Response response = new Response();
                        response.HdaResponse = new HdaResponse();
                        response.HdaResponse.Records = records;
                        response.TimeStamp = LPortTrfParser.ParseResponseTimeStamp(data);

                        sosHandler.OnSos(response);
                    }
                    else
                    {
                        if (DeviceConfig == null) throw new Exception("Не получится разобрать SOS от прибора без его конфигурации");
                        DaResponse daResponse = LPortTrfParser.ParseDaResponse(data, DeviceConfig, blockTemplates);
                        var sosResponse = new Response();
                        sosResponse.DaResponse = daResponse;
                        sosResponse.TimeStamp = LPortTrfParser.ParseResponseTimeStamp(data);
                        sosHandler.OnSos(sosResponse);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceHlp2.WriteException(ex);
            }
        }

        /// <summary>
        /// The initial values are overwritten by the out parameters; an exception from parsing is
        /// not caught here and reaches OnSosData's handler.
        /// </summary>
        private static Aggregate ParseHdaItemAggregate(string id)
        {
            int itemId = 0;
            Aggregate aggregate = Aggregate.NoAggregate;
            LPortTrfConfigTreeGenerator.ParseHdaItemId(id, out itemId, out aggregate);
            return aggregate;
        }

        public static void LogPackets(string message, byte[] data)
        {
        }
    }
}
