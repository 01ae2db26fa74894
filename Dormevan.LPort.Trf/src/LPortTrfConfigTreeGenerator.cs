using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using TorteBex.Library;
using Dormevan.LPort.Protocol;


namespace Dormevan.LPort.Trf
{
    /// <summary>
    /// Конфигуратор дерева LPort конфигурации
    /// </summary>
    public static class LPortTrfConfigTreeGenerator
    {
        /// <summary>
        /// Имя DA айтема 'Текущие данные' или CurrentData, к которому в конфигурации LPort привязывотся DA и HDA айтемы
        /// </summary>
        public const string CurrentDataItemName = "Текущие данные";

        /// <summary>
        /// Сконфигурировать дерево
        /// </summary>
        public static string GenerateTree(DeviceConfiguration deviceConfig)
        {
            // Passing null block templates means no Block item finds its template, so each such
            // item only traces an exception and gets no template children.
            return GenerateTree(deviceConfig, null);
        }

        /// <summary>
        /// Reads generator settings from the application's appSettings on every call before
        /// delegating, so callers generating many trees can load TrfTreeGeneratorSettings once and
        /// use the three-argument overload instead.
        /// </summary>
        public static string GenerateTree(DeviceConfiguration deviceConfig, IDictionary<string, BlockTemplateStorage> blockTemplates)
        {
            var settings = TrfTreeGeneratorSettings.Load(ConfigurationManager.AppSettings);
            return GenerateTree(deviceConfig, blockTemplates, settings);
        }

        public static string GenerateTree(DeviceConfiguration deviceConfig, IDictionary<string, BlockTemplateStorage> blockTemplates, TrfTreeGeneratorSettings settings)
        {
            // The object graph is built first and then serialized by XmlSerialization2, so the XML
            // shape follows the Config type's serialization rather than the hand-written writer
            // below.
            return XmlSerialization2.SaveToText<Config>(GenerateLPortConfig(deviceConfig, blockTemplates, settings));
        }

        /// <summary>
        /// Writer-based path that emits Config and Item elements by hand with the same tree walk as
        /// GenerateLPortConfig; within an item it writes properties, tree children, block children,
        /// current data and HDA nodes in that order.
        /// </summary>
        [Obsolete("Используйте " + nameof(GenerateLPortConfig))]
        private static string GenerateTreeXml(DeviceConfiguration deviceConfig, IDictionary<string, BlockTemplateStorage> blockTemplates, TrfTreeGeneratorSettings settings)
        {
            using (var stringWriter = new StringWriter())
            {
                using (var xmlWriter = new XmlTextWriter(stringWriter))
                {
                    xmlWriter.Formatting = Formatting.Indented;

                    xmlWriter.WriteStartElement("Config");

                    // конфигурируем устройство
                    if (deviceConfig != null)
                    {
                        // генерируем дерево
                        var tree = GenerateItemTree(deviceConfig);
                        // конфигурируем дерево начиная с корня
                        var visitedItems = new Dictionary<int, bool> {{-1, true}};
                        // The walk starts at the synthetic root key -1, which is pre-marked as
                        // visited, so a real item whose id is -1 would trip the repeated-id check.
                        WriteChildren(xmlWriter, tree, -1, visitedItems, blockTemplates, settings);

                        // Добавляем специальное свойство - идентификатор конфигурации
                        WriteSpecialProperty(xmlWriter, LPortSpecialPropertyTemplates.ConfigId, deviceConfig.ConfigId.ToString()); 
                        // Добавляем специальное свойство - номер устройства отправителя данных
                        WriteSpecialProperty(xmlWriter, LPortSpecialPropertyTemplates.DeviceId, deviceConfig.DeviceId.ToString()); 
                    }

                    // The root element is closed even when deviceConfig is null, giving an empty
                    // Config element.
                    xmlWriter.WriteEndElement();
                }

                return stringWriter.ToString();
            }
        }


        /// <summary>
        /// Produces the in-memory LPort tree: root-level nodes come from items under the synthetic
        /// root, followed by two special properties holding the configuration id and device id.
        /// When deviceConfig is null the returned Config has no Items assigned.
        /// </summary>
        public static Config GenerateLPortConfig(DeviceConfiguration deviceConfig, IDictionary<string, BlockTemplateStorage> blockTemplates, TrfTreeGeneratorSettings settings)
        {
            var result = new Config();

            // конфигурируем устройство
            if (deviceConfig != null)
            {
                // генерируем дерево
                var tree = GenerateItemTree(deviceConfig);
                // конфигурируем дерево начиная с корня
                var visitedItems = new Dictionary<int, bool> { { -1, true } };
                // Collects the top-level nodes; the two special properties are appended after the
                // whole tree, so they always end the Items array.
                var lportRootItemChildren = new List<Item>();
                GenerateChildrenItems(lportRootItemChildren, tree, -1, visitedItems, blockTemplates, settings);

                // Добавляем специальное свойство - идентификатор конфигурации
                lportRootItemChildren.Add(GenerateSpecialProperty(LPortSpecialPropertyTemplates.ConfigId, deviceConfig.ConfigId.ToString()));
                // Добавляем специальное свойство - номер устройства отправителя данных
                lportRootItemChildren.Add(GenerateSpecialProperty(LPortSpecialPropertyTemplates.DeviceId, deviceConfig.DeviceId.ToString()));

                result.Items = lportRootItemChildren.ToArray();
            }

            return result;
        }


        /// <summary>
        /// Recursive XML counterpart of GenerateChildrenItems; visitedItems is shared across all
        /// levels, so an id seen anywhere in the walk aborts the whole generation.
        /// </summary>
        [Obsolete("Используйте " + nameof(GenerateChildrenItems))]
        private static void WriteChildren(XmlTextWriter xmlWriter, Dictionary<int, List<TItemsExc.Item>> tree, int parentItemId, Dictionary<int, bool> visitedItems, IDictionary<string, BlockTemplateStorage> blockTemplates, TrfTreeGeneratorSettings settings)
        {
            foreach (var item in GetItemChildren(tree, parentItemId))
            {
                // GenerateItemTree places each item in one parent list only, so this triggers when
                // two items share an id or an item has id -1; it throws rather than skipping, so
                // nothing is produced for the device.
                if (visitedItems.ContainsKey(item.Id))
                {
                    throw new Exception($"Конфигурация содержит циклическую ссылку '{parentItemId}' <-> '{item.Id}'");
                }
                visitedItems[item.Id] = true;

                // An item counts as a group when the tree has at least one child under its id;
                // groups get a current-data child even when IsAddDaItemsAsChild is off.
                var isTrfGroup = GetItemChildren(tree, item.Id).Count > 0;

                // формируем массив агрегаций для айтема
                var aggregateIds = AggregateSupport.AggregateDescriptions
                    .Select(aggregate => aggregate.Id)
                    .Where(aggregateId =>
                    {
                        // добавляем только статистические и журнальные агрегации
                        if (!item.IsStatAggregateCalculate(aggregateId) && !item.IsJournalAggregateCalculate(aggregateId))
                        {
                            // An aggregate the item neither calculates statistically nor journals
                            // is dropped here whatever the settings are.
                            return false;
                        }
                        // суммарная агрегация добавляется только вместе с Total_Hist
                        if (aggregateId == Aggregate.Total && !item.IsStatAggregateCalculate(Aggregate.Total_Hist))
                        {
                            return false;
                        }
                        // Analog_Journal survives only when IsAddOldAnalogJournal is set; every
                        // other aggregate that passed the two checks above is kept.
                        if (aggregateId == Aggregate.Analog_Journal)
                        {
                            // добавляем не агрегированный Analog_Journal, если это было указано в конфигурации
                            if (!settings.IsAddOldAnalogJournal)
                            {
                                return false;
                            }
                        }
                        return true;
                    })
                    .ToArray();

                // добавляем текущее значение для айтема и детей
                var hasDaValue = item.IsDaValuePresent() && (item.Template.EuType == EuType.Num || item.Template.EuType == EuType.Real) && (settings.IsAddDaItemsAsChild || isTrfGroup);

                // The unit is computed once and reused for both the main element and the
                // current-data child.
                var measuringUnit = GetItemMeasuringUnit(item);

                xmlWriter.WriteStartElement("Item");
                xmlWriter.WriteAttributeString("name", MakeItemName(item, settings));
                // The main element's id is the bare item id, e.g. item 42 gives "42"; the
                // current-data child below reuses the same id.
                xmlWriter.WriteAttributeString("id", MakeDaItemId(item.Id));

                xmlWriter.WriteAttributeString("kind", "da");
                if (item.IsWriteable)
                {
                    xmlWriter.WriteAttributeString("writable", "true");
                }
                xmlWriter.WriteAttributeString("valueType", LPortTrfValueConverter.GetItemValueType(item));
                xmlWriter.WriteAttributeIfNotNull("measuringUnit", measuringUnit);
                WriteEnumElements(xmlWriter, LPortTrfValueConverter.GetDaItemEnumStateNames(item));

                // добавляем свойства
                WriteItemProperties(xmlWriter, item, settings);

                // добавляем детей
                WriteChildren(xmlWriter, tree, item.Id, visitedItems, blockTemplates, settings);

                // для блочного айтема добавляем дочерние айтемы его блочного шаблона
                if (item.Template.EuType == EuType.Block)
                {
                    var templateName = item.Template.Name.ToLowerInvariant();
                    // The lookup uses the lower-cased template name, and a null dictionary is
                    // replaced by an empty one so the lookup still runs and simply finds nothing.
                    var blockTemplate = (blockTemplates ?? new Dictionary<string, BlockTemplateStorage>()).FindObject(templateName) ;
                    if (blockTemplate != null)
                    {
                        WriteBlockItemChildren(xmlWriter, item, blockTemplate);
                    }
                    else
                    {
                        // A missing template is only traced; the block item itself is still
                        // written, just without template children.
                        TraceHlp2.WriteException(new Exception($"Не найден блочный шаблон с именем '{item.Template.Name}'"));
                    }
                }

                // Example: a Real item with a DA value and IsAddDaItemsAsChild off gets this child
                // only if it has tree children; an item whose EuType is neither Num nor Real never
                // gets it.
                if (hasDaValue)
                {
                    // добавляем дочерний айтем с текущим значением
                    xmlWriter.WriteStartElement("Item");
                    // Reusing the parent's DA id means the parent element and this child address
                    // the same live value.
                    xmlWriter.WriteAttributeString("id", MakeDaItemId(item.Id));
                    xmlWriter.WriteAttributeString("name", CurrentDataItemName);
                    xmlWriter.WriteAttributeIfNotNull("measuringUnit", measuringUnit);
                    xmlWriter.WriteAttributeString("kind", "da");
                    if (item.IsWriteable)
                    {
                        xmlWriter.WriteAttributeString("writable", "true");
                    }
                    xmlWriter.WriteAttributeString("valueType", LPortTrfValueConverter.GetItemValueType(item));
                    WriteEnumElements(xmlWriter, LPortTrfValueConverter.GetDaItemEnumStateNames(item));

                    // добавляем свойства
                    WriteItemProperties(xmlWriter, item, settings);

                    xmlWriter.WriteEndElement();
                }

                // With IsHideHistSubItems set no aggregate children are written, although
                // aggregateIds was already computed above.
                if (!settings.IsHideHistSubItems)
                {
                    // добавляем агрегированные данные
                    foreach (var aggregateId in aggregateIds)
                    {
                        WriteHdaSubItem(xmlWriter, item, aggregateId);
                    }
                }

                // заканчиваем запись родительского айтема
                xmlWriter.WriteEndElement();

                // добавляем устаревшие HDA айтемы
                if (settings.IsAddOldHdaItems)
                {
                    // Legacy HDA items are written after the parent element is closed, so they
                    // become siblings of the item rather than its children; only the statistical
                    // flag is checked here, journal flags are not.
                    foreach (var aggregateDescription in AggregateSupport.OldAggregateDescriptions)
                    {
                        var aggregateId = aggregateDescription.Id;
                        if (!item.IsStatAggregateCalculate(aggregateId))
                        {
                            continue;
                        }
                        xmlWriter.WriteStartElement("Item");
                        xmlWriter.WriteAttributeString("id", MakeHdaItemId(item.Id, aggregateId));
                        // Example: item "Flow" with aggregate Total is named "Flow.Total", which
                        // TryParseHdaItemName_Legacy can split back into its parts.
                        xmlWriter.WriteAttributeString("name", MakeHdaItemName_Legacy(MakeItemName(item, settings), aggregateId));
                        xmlWriter.WriteAttributeString("kind", "hda");
                        xmlWriter.WriteAttributeString("valueType", LPortTrfValueConverter.GetHdaItemValueType(item, aggregateId));
                        xmlWriter.WriteEndElement();
                    }
                }
            }
        }


        /// <summary>
        /// Object-graph counterpart of WriteChildren. For each child of parentItemId it builds the
        /// main DA node, fills its Children with sub-items first and recursive tree children after,
        /// adds it to childrenItemsContainer, and then optionally appends legacy HDA siblings.
        /// visitedItems is shared across the recursion.
        /// </summary>
        private static void GenerateChildrenItems(List<Item> childrenItemsContainer, Dictionary<int, List<TItemsExc.Item>> tree, int parentItemId, Dictionary<int, bool> visitedItems, IDictionary<string, BlockTemplateStorage> blockTemplates, TrfTreeGeneratorSettings settings)
        {
            foreach (var item in GetItemChildren(tree, parentItemId))
            {
                // Same repeated-id guard as the XML path; throwing here aborts the whole
                // GenerateLPortConfig call.
                if (visitedItems.ContainsKey(item.Id))
                {
                    throw new Exception($"Конфигурация содержит циклическую ссылку '{parentItemId}' <-> '{item.Id}'");
                }
                visitedItems[item.Id] = true;

                // генерируем основной айтем
                var lportItem = GenerateMainItem(item, settings);

                // Group detection must look at the tree here because GenerateSubItemsForMainItem
                // cannot see it and takes the flag as an argument.
                var isTrfGroup = GetItemChildren(tree, item.Id).Count > 0;
                var lportItemChildren = new List<Item>();
                // добавляем под-айтемы для данного айтема

                GenerateSubItemsForMainItem(lportItemChildren, item, isTrfGroup, blockTemplates, settings);

                // добавляем детей
                GenerateChildrenItems(lportItemChildren, tree, item.Id, visitedItems, blockTemplates, settings);

                // Children are assigned only once both sub-items and recursive children are
                // collected, so inside an item the order is properties, block children, current
                // data, HDA aggregates, then tree children.
                lportItem.Children = lportItemChildren.ToArray();
                childrenItemsContainer.Add(lportItem);

                // добавляем устаревшие HDA айтемы
                if (settings.IsAddOldHdaItems)
                {
                    // Legacy HDA nodes go into the parent's container right after the main node,
                    // so they are its siblings; an item calculating two old aggregates adds two
                    // such siblings.
                    foreach (var aggregateDescription in AggregateSupport.OldAggregateDescriptions)
                    {
                        var aggregateId = aggregateDescription.Id;
                        if (!item.IsStatAggregateCalculate(aggregateId))
                        {
                            continue;
                        }
                        var lportHdaItem = new Item();
                        lportHdaItem.Id = MakeHdaItemId(item.Id, aggregateId);
                        lportHdaItem.Name = MakeHdaItemName_Legacy(MakeItemName(item, settings), aggregateId);
                        lportHdaItem.Kind = ItemKind.Hda;
                        lportHdaItem.ValueType = LPortTrfValueConverter.GetHdaItemValueType(item, aggregateId);
                        childrenItemsContainer.Add(lportHdaItem);
                    }
                }
            }
        }


        /// <summary>
        /// Appends one item's sub-nodes in a fixed order: properties, block template children, the
        /// current-data node, then HDA aggregate nodes. isTrfGroup must be supplied by the caller
        /// because this method has no access to the tree.
        /// </summary>
        public static void GenerateSubItemsForMainItem(List<Item> lportItemChildren,
            TItemsExc.Item item,
            bool isTrfGroup,
            IDictionary<string, BlockTemplateStorage> blockTemplates,
            TrfTreeGeneratorSettings settings)
        {
            // добавляем свойства
            GenerateItemProperties(lportItemChildren, item, settings);

            // для блочного айтема добавляем дочерние айтемы его блочного шаблона
            if (item.Template.EuType == EuType.Block)
            {
                var templateName = item.Template.Name.ToLowerInvariant();
                // Same lower-cased lookup as the XML path, with a null dictionary treated as
                // empty.
                var blockTemplate = (blockTemplates ?? new Dictionary<string, BlockTemplateStorage>()).FindObject(templateName);
                if (blockTemplate != null)
                {
                    GenerateBlockItemChildren(lportItemChildren, item, blockTemplate);
                }
                else
                {
                    TraceHlp2.WriteException(new Exception($"Не найден блочный шаблон с именем '{item.Template.Name}'"));
                }
            }

            // добавляем текущее значение для айтема и детей
            var hasDaValue = item.IsDaValuePresent() && (item.Template.EuType == EuType.Num || item.Template.EuType == EuType.Real) && (settings.IsAddDaItemsAsChild || isTrfGroup);
            // The current-data node is only produced for Num or Real items with a DA value, and
            // then only when the settings ask for it or the item is a group.
            if (hasDaValue)
            {
                // генерируем подайтем CurrentData для текущих данных
                var lportCurrentDataItem = GenerateMainItem(item, settings);
                lportCurrentDataItem.Name = CurrentDataItemName;

                var lportCurrentItemProperties = new List<Item>();
                // The current-data node gets its own new property nodes with the same ids as the
                // parent's property nodes, not references to the parent's instances.
                GenerateItemProperties(lportCurrentItemProperties, item, settings);
                lportCurrentDataItem.Children = lportCurrentItemProperties.ToArray();
                lportItemChildren.Add(lportCurrentDataItem);
            }

            // добавляем суб-айтемы историчеких данных, если необходимо
            if (!settings.IsHideHistSubItems)
            {
                // формируем массив агрегаций для айтема
                var aggregateIds = AggregateSupport.AggregateDescriptions
                    .Select(aggregate => aggregate.Id)
                    .Where(aggregateId =>
                    {
                        // добавляем только статистические и журнальные агрегации
                        if (!item.IsStatAggregateCalculate(aggregateId) && !item.IsJournalAggregateCalculate(aggregateId))
                        {
                            return false;
                        }
                        // суммарная агрегация добавляется только вместе с Total_Hist
                        if (aggregateId == Aggregate.Total && !item.IsStatAggregateCalculate(Aggregate.Total_Hist))
                        {
                            return false;
                        }
                        // Analog_Journal is kept only with IsAddOldAnalogJournal; other aggregates
                        // that passed the two checks above are kept.
                        if (aggregateId == Aggregate.Analog_Journal)
                        {
                            // добавляем не агрегированный Analog_Journal, если это было указано в конфигурации
                            if (!settings.IsAddOldAnalogJournal)
                            {
                                return false;
                            }
                        }
                        return true;
                    })
                    .ToArray();

                // One HDA node is added per remaining aggregate, in the order of
                // AggregateSupport.AggregateDescriptions.
                foreach (var aggregateId in aggregateIds)
                {
                    var lportAggregationItem = GenerateHdaSubItem(item, aggregateId);
                    lportItemChildren.Add(lportAggregationItem);
                }
            }
        }


        /// <summary>
        /// Builds the DA node for a tree item; the id is the bare item id, and EnumStates becomes
        /// an empty array when the converter returns no state names.
        /// </summary>
        public static Item GenerateMainItem(TItemsExc.Item item, TrfTreeGeneratorSettings settings)
        {
            var mainItem = new Item
            {
                Name = MakeItemName(item, settings),
                Id = MakeDaItemId(item.Id),
                Kind = ItemKind.Da,
                IsWritable = item.IsWriteable,
                ValueType = LPortTrfValueConverter.GetItemValueType(item),
                MeasuringUnit = GetItemMeasuringUnit(item),
                EnumStates = GenerateEnumStates(LPortTrfValueConverter.GetDaItemEnumStateNames(item)),
            };
            return mainItem;
        }


        /// <summary>
        /// XML counterpart of GenerateHdaSubItem; here the update interval is fixed to one hour
        /// instead of being read from the item's properties.
        /// </summary>
        [Obsolete("Используйте " + nameof(GenerateHdaSubItem))]
        private static void WriteHdaSubItem(XmlTextWriter xmlWriter, TItemsExc.Item item, Aggregate aggregateId)
        {
            var aggregateDescription = AggregateSupport.FindAggregateDescription(aggregateId);
            xmlWriter.WriteStartElement("Item");
            xmlWriter.WriteAttributeString("id", MakeHdaItemId(item.Id, aggregateDescription.Id));
            xmlWriter.WriteAttributeString("name", aggregateDescription.Name);
            // A unit of exactly "{0}" means the item's own unit is used, e.g. a Real item whose
            // first state name is "m3" gets "m3"; otherwise the aggregate's literal unit is
            // written, and null omits the attribute.
            var measuringUnit = aggregateDescription.MeasuringUnit == "{0}" ? GetItemMeasuringUnit(item) : aggregateDescription.MeasuringUnit;
            xmlWriter.WriteAttributeIfNotNull("measuringUnit", measuringUnit);
            xmlWriter.WriteAttributeIfNotNull("description", aggregateDescription.Description);
            xmlWriter.WriteAttributeString("kind", "hda");
            xmlWriter.WriteAttributeString("valueType", LPortTrfValueConverter.GetHdaItemValueType(item, aggregateDescription.Id));
            // Journal aggregates get no polling properties; only non-journal aggregates carry
            // interval, anchor and shift.
            if (!AggregateSupport.IsJournalAggregate(aggregateDescription.Id))
            {
                WriteSpecialProperty(xmlWriter, LPortSpecialPropertyTemplates.UpdateInterval, LPortTrfValueConverter.ConvertToString(TimeSpan.FromHours(1))); // опрашиваем интервал один раз в час на клиенте
                WriteSpecialProperty(xmlWriter, LPortSpecialPropertyTemplates.UpdateAnchorTime, LPortTrfValueConverter.ConvertToString(LPortTrfParser.Praktika_MinTime)); // необходимо для Практики, ее родное время - "1899-12-30 00:00:00.000000",
                WriteSpecialProperty(xmlWriter, LPortSpecialPropertyTemplates.UpdateShift, LPortTrfValueConverter.ConvertToString(TimeSpan.FromMinutes(1))); // запаздывание клиента от сервера
            }
            // добавляем возможные значения для дискретной информации
            WriteEnumElements(xmlWriter, LPortTrfValueConverter.GetHdaItemEnumStateNames(item, aggregateDescription.Id));
            xmlWriter.WriteEndElement();
        }


        /// <summary>
        /// Builds one HDA node for an item and aggregate: id "&lt;itemId&gt;.&lt;numeric
        /// aggregate&gt;", name and description from the aggregate description, and for non-journal
        /// aggregates three polling properties as children. Journal aggregates leave Children
        /// unset.
        /// </summary>
        public static Item GenerateHdaSubItem(TItemsExc.Item item, Aggregate aggregateId)
        {
            // The description is dereferenced without a null check, so aggregateId has to be one
            // that AggregateSupport describes; the callers pass ids taken from
            // AggregateDescriptions.
            var aggregateDescription = AggregateSupport.FindAggregateDescription(aggregateId);

            var lportHdaItem = new Item();
            lportHdaItem.Id = MakeHdaItemId(item.Id, aggregateDescription.Id);
            lportHdaItem.Name = aggregateDescription.Name;
            // Same "{0}" placeholder rule as for properties: the item's unit replaces it, any
            // other value is used literally.
            var measuringUnit = aggregateDescription.MeasuringUnit == "{0}" ? GetItemMeasuringUnit(item) : aggregateDescription.MeasuringUnit;
            lportHdaItem.MeasuringUnit = measuringUnit;
            lportHdaItem.Description = aggregateDescription.Description;
            lportHdaItem.Kind = ItemKind.Hda;
            lportHdaItem.ValueType = LPortTrfValueConverter.GetHdaItemValueType(item, aggregateDescription.Id);
            if (!AggregateSupport.IsJournalAggregate(aggregateDescription.Id))
            {
                var lportUpdateItems = GenerateDataUpdateProperties(item);

                // Настройка в конфигурации опроса параметра
                lportHdaItem.Children = lportUpdateItems;
            }
            // добавляем возможные значения для дискретной информации
            lportHdaItem.EnumStates = GenerateEnumStates(LPortTrfValueConverter.GetHdaItemEnumStateNames(item, aggregateDescription.Id));

            return lportHdaItem;
        }


        /// <summary>
        /// Returns the interval, anchor-time and shift properties in that order; anchor time and
        /// shift are always the shared default instances.
        /// </summary>
        public static Item[] GenerateDataUpdateProperties(TItemsExc.Item item)
        {
           // The lambda turns the item's property 5402 value, read as int?, into an interval of
           // that many seconds, e.g. 300 becomes a five-minute TimeSpan before ConvertToString;
           // when lportUpdateIntervalItem is null the one-hour default is used instead.
           var lportUpdateIntervalItem = NullableHlp._n(
                item.FindPropertyValue(5402).ToTypeOrDefault<int?>(),
                sec => GenerateSpecialProperty(LPortSpecialPropertyTemplates.UpdateInterval, LPortTrfValueConverter.ConvertToString(TimeSpan.FromSeconds(sec))));

            return new[]
            {
                lportUpdateIntervalItem ?? Default_UpdateInterval_Property, 
                // необходимо для Практики, ее родное время - "1899-12-30 00:00:00.000000",
                Default_UpdateAnchorTime_Property,
                Default_UpdateShift_Property,
            };
        }


        /// <summary>
        /// These default Items are shared references placed into the Children of many HDA nodes, so
        /// changing one of them changes it everywhere; static readonly fields are initialised in
        /// declaration order when the type is first used.
        /// </summary>
        public static readonly Item Default_UpdateInterval_Property = GenerateSpecialProperty(LPortSpecialPropertyTemplates.UpdateInterval, LPortTrfValueConverter.ConvertToString(TimeSpan.FromHours(1)));

        public static readonly Item Default_UpdateAnchorTime_Property = GenerateSpecialProperty(LPortSpecialPropertyTemplates.UpdateAnchorTime, LPortTrfValueConverter.ConvertToString(LPortTrfParser.Praktika_MinTime));

        /// <summary>
        /// One-minute shift, the same value the XML writer uses for its polling properties.
        /// </summary>
        public static readonly Item Default_UpdateShift_Property = GenerateSpecialProperty(LPortSpecialPropertyTemplates.UpdateShift, LPortTrfValueConverter.ConvertToString(TimeSpan.FromMinutes(1)));


        /// <summary>
        /// A template of exactly "{0}" returns the raw name; any other template goes to
        /// string.Format with {0} as item name and {1} as template name, e.g. "{1}: {0}" for item
        /// "P1" of template "Pump" gives "Pump: P1". A template referencing {2} or higher makes
        /// string.Format throw FormatException.
        /// </summary>
        public static string MakeItemName(TItemsExc.Item item, TrfTreeGeneratorSettings settings)
        {
            if (settings.ItemNameTemplate == "{0}")
            {
                return item.Name;
            }

            return string.Format(settings.ItemNameTemplate, item.Name, item.Template.Name);
        }


        /// <summary>
        /// Writes one property element per template property, with the same id, naming and unit
        /// rules as GenerateItemProperty and the converted value as element text.
        /// </summary>
        [Obsolete("Используйте " + nameof(GenerateItemProperties))]
        private static void WriteItemProperties(XmlTextWriter xmlWriter, TItemsExc.Item item, TrfTreeGeneratorSettings settings)
        {
            foreach (var templateProperty in item.Template.Properties)
            {
                var property = PropertySupport.FindProperty(templateProperty.Id)
                    .OrDefault(new PropertyDescription(templateProperty.Id, Convert.ToString(templateProperty.Id), null, null));

                xmlWriter.WriteStartElement("Item");
                xmlWriter.WriteAttributeString("id", MakePropertyId(item.Id, templateProperty.Id));
                xmlWriter.WriteAttributeString("opcId", Convert.ToString(templateProperty.Id));
                xmlWriter.WriteAttributeString("name", property.Name);
                xmlWriter.WriteAttributeString("kind", "property");
                xmlWriter.WriteAttributeString("ops", "da");
                xmlWriter.WriteAttributeString("writable", "true");
                // A property unit of "{0}" is replaced by the item's unit; a null result leaves
                // the attribute out.
                var measuringUnit = property.MeasuringUnit == "{0}" ? GetItemMeasuringUnit(item) : property.MeasuringUnit;
                if (measuringUnit != null)
                {
                    xmlWriter.WriteAttributeString("measuringUnit", measuringUnit);
                }
                var description = property.Description ?? property.Name;
                if (description != null)
                {
                    xmlWriter.WriteAttributeString("description", description);
                }
                var value = item.FindPropertyValue(templateProperty.Id);
                // A value whose runtime type differs from the template's declared ValueType is
                // only traced; the element is still written and conversion is left to
                // LPortTrfValueConverter.
                if (value != null) if (value.GetType() != templateProperty.ValueType)
                {
                    TraceHlp2.Write("value.GetType() != property.ValueType, {0}, {3}: {1} != {2}", MakeItemName(item, settings), value.GetType(), templateProperty.ValueType, templateProperty.Id);
                }
                xmlWriter.WriteAttributeString("valueType", LPortTrfValueConverter.GetPropertyValueType(item, templateProperty));
                xmlWriter.WriteString(LPortTrfValueConverter.ConvertPropertyValue(item, templateProperty, value));
                xmlWriter.WriteEndElement();
            }
        }


        /// <summary>
        /// Emits one property node per template property, in template order, including properties
        /// for which the item holds no value.
        /// </summary>
        public static void GenerateItemProperties(List<Item> outputContainer, TItemsExc.Item item, TrfTreeGeneratorSettings settings)
        {
            foreach (var templateProperty in item.Template.Properties)
            {
                var lportPropertyItem = GenerateItemProperty(item, templateProperty, settings);
                outputContainer.Add(lportPropertyItem);
            }
        }


        /// <summary>
        /// Builds a writable property node with id "&lt;itemId&gt;.p.&lt;propertyId&gt;", e.g.
        /// "42.p.7", and the raw property id as OPC property id. An unknown property id falls back
        /// to a description whose name is the id in decimal and whose unit and description are
        /// null.
        /// </summary>
        public static Item GenerateItemProperty(TItemsExc.Item item, TDeviceExc.Property property, TrfTreeGeneratorSettings settings)
        {
            var description = PropertySupport.FindProperty(property.Id)
                .OrDefault(new PropertyDescription(property.Id, Convert.ToString(property.Id), null, null));

            var lportPropertyItem = new Item();
            lportPropertyItem.Id = MakePropertyId(item.Id, property.Id);
            lportPropertyItem.OpcPropertyId = property.Id;
            lportPropertyItem.Name = description.Name;
            lportPropertyItem.Kind = ItemKind.Property;
            lportPropertyItem.Operations = ItemOperation.Da;
            lportPropertyItem.IsWritable = true;

            var measuringUnit = description.MeasuringUnit == "{0}" ? GetItemMeasuringUnit(item) : description.MeasuringUnit;
            if (measuringUnit != null)
            {
                lportPropertyItem.MeasuringUnit = measuringUnit;
            }
            // The description falls back to the name, so an unknown property id 7 gets "7" as both
            // name and description.
            var labelText = description.Description ?? description.Name;
            if (labelText != null)
            {
                lportPropertyItem.Description = labelText;
            }
            var value = item.FindPropertyValue(property.Id);
            // A type mismatch between the stored value and the template's ValueType is only traced
            // and does not stop the node from being built.
            if (value != null) if (value.GetType() != property.ValueType)
            {
                TraceHlp2.Write("value.GetType() != property.ValueType, {0}, {3}: {1} != {2}", MakeItemName(item, settings), value.GetType(), property.ValueType, property.Id);
            }
            lportPropertyItem.ValueType = LPortTrfValueConverter.GetPropertyValueType(item, property);
            // The value may be null here when the item stores nothing for this property;
            // conversion is left to LPortTrfValueConverter.
            lportPropertyItem.Value = LPortTrfValueConverter.ConvertPropertyValue(item, property, value);

            return lportPropertyItem;
        }


        /// <summary>
        /// Writes a special property element from a template, omitting any template field that is
        /// null.
        /// </summary>
        [Obsolete("Используйте " + nameof(GenerateSpecialProperty))]
        private static void WriteSpecialProperty(XmlTextWriter xmlWriter, Item propertyTemplate, string value)
        {
            xmlWriter.WriteStartElement("Item");
            xmlWriter.WriteAttributeString("kind", "property");
            xmlWriter.WriteAttributeIfNotNull("id", propertyTemplate.Id);
            xmlWriter.WriteAttributeIfNotNull("name", propertyTemplate.Name);
            xmlWriter.WriteAttributeIfNotNull("valueType", propertyTemplate.ValueType);
            xmlWriter.WriteAttributeIfNotNull("measuringUnit", propertyTemplate.MeasuringUnit);
            xmlWriter.WriteAttributeIfNotNull("description", propertyTemplate.Description);
            xmlWriter.WriteAttributeIfNotNull("opcId", propertyTemplate.OpcPropertyId);
            xmlWriter.WriteString(value);
            xmlWriter.WriteEndElement();
        }


        /// <summary>
        /// Copies every descriptive field of the template into a new Item and attaches the value;
        /// the template is not modified, so one template can serve many calls.
        /// </summary>
        public static Item GenerateSpecialProperty(Item propertyTemplate, string value)
        {
            var lportPropertyItem = new Item();
            lportPropertyItem.Kind = ItemKind.Property;
            lportPropertyItem.Id = propertyTemplate.Id;
            lportPropertyItem.Name = propertyTemplate.Name;
            lportPropertyItem.ValueType = propertyTemplate.ValueType;
            lportPropertyItem.MeasuringUnit = propertyTemplate.MeasuringUnit;
            lportPropertyItem.Description = propertyTemplate.Description;
            lportPropertyItem.OpcPropertyId = propertyTemplate.OpcPropertyId;
            lportPropertyItem.Value = value;
            return lportPropertyItem;
        }


        /// <summary>
        /// A null value omits the attribute rather than writing an empty one; non-null values are
        /// written through their ToString.
        /// </summary>
        private static void WriteAttributeIfNotNull<T>(this XmlTextWriter xmlWriter, string name, T value)
        {
            if (value != null)
            {
                xmlWriter.WriteAttributeString(name, value.ToString());
            }
        }


        [Obsolete("Используйте " + nameof(GenerateEnumStates))]
        private static void WriteEnumElements(XmlTextWriter xmlWriter, string[] states)
        {
            // A null state list writes no Enum elements at all.
            if (states == null)
            {
                return;
            }
            for (var i = 0; i < states.Length; i++)
            {
                WriteEnumElement(xmlWriter, i, states[i]);
            }
        }


        /// <summary>
        /// State ids are array positions: ["Off","On"] gives {0,"Off"} and {1,"On"}; null yields a
        /// shared empty array rather than null.
        /// </summary>
        public static ItemEnumState[] GenerateEnumStates(string[] states)
        {
            if (states == null)
            {
                return TorteBex.Library.Array<ItemEnumState>.Empty;
            }
            return GenerateEnumStatesImpl(states);
        }

        /// <summary>
        /// Allocates one ItemEnumState per name with the index as id, so reordering the names
        /// changes the ids clients see.
        /// </summary>
        private static ItemEnumState[] GenerateEnumStatesImpl(string[] states)
        {
            if (states == null)
            {
                return TorteBex.Library.Array<ItemEnumState>.Empty;
            }

            var result = new ItemEnumState[states.Length];
            for (var i = 0; i < states.Length; i++)
            {
                result[i] = new ItemEnumState {Id = i, Name = states[i]};
            }
            return result;
        }


        /// <summary>
        /// The v attribute holds the state's index as a decimal string and the element text holds
        /// its name.
        /// </summary>
        private static void WriteEnumElement(XmlTextWriter xmlWriter, int state, string name)
        {
            xmlWriter.WriteStartElement("Enum");
            xmlWriter.WriteAttributeString("v", Convert.ToString(state));
            xmlWriter.WriteString(name);
            xmlWriter.WriteEndElement();
        }


        /// <summary>
        /// The aggregate is formatted by its enum name, e.g. "Flow" and Total give "Flow.Total";
        /// the parser below splits at the last dot.
        /// </summary>
        public static string MakeHdaItemName_Legacy(string baseItemName, Aggregate aggregateId)
        {
            return string.Format("{0}.{1}", baseItemName, aggregateId);
        }


        /// <summary>
        /// Splits at the last dot, so base names that contain dots survive: "Line.1.Flow.Total"
        /// gives "Line.1.Flow" and Total when the suffix converts to Aggregate. Without a dot, or
        /// with a suffix that does not convert, it returns false with a null name and NoAggregate;
        /// itemName must not be null.
        /// </summary>
        public static bool TryParseHdaItemName_Legacy(string itemName, out string baseItemName, out Aggregate aggregateId)
        {
            var n = itemName.LastIndexOf('.');
            if (n >= 0)
            {
                var aggregate = itemName.Substring(n + 1).ToTypeOrDefault<Aggregate?>();
                if (aggregate != null)
                {
                    aggregateId = aggregate.Value;
                    baseItemName = itemName.Substring(0, n);
                    return true;
                }
            }
            baseItemName = null;
            aggregateId = Aggregate.NoAggregate;
            return false;
        }


        /// <summary>
        /// The DA id is the item id in decimal; ParseDaItemId turns it back into a number.
        /// </summary>
        public static string MakeDaItemId(int itemId)
        {
            return $"{itemId}";
        }


        /// <summary>
        /// Convert.ToInt32 returns 0 for a null string and throws FormatException for non-numeric
        /// text such as a property or HDA id.
        /// </summary>
        public static int ParseDaItemId(string daItemId)
        {
            var itemId = Convert.ToInt32(daItemId);
            return itemId;
        }


        public static string MakePropertyId(int itemId, int propertyId)
        {
            return $"{itemId}.p.{propertyId}";
        }


        /// <summary>
        /// Property ids are told apart by the ".p." marker: "42.p.7" gives 42 and 7, "42" gives 42
        /// and null. Any other shape without the marker, such as the HDA id "42.3", reaches
        /// int.Parse and throws FormatException.
        /// </summary>
        public static void ParseItemOrPropertyId(string itemOrPropertyId, out int itemId, out int? propertyId)
        {
            if (itemOrPropertyId.Contains(".p."))
            {
                var parts = itemOrPropertyId.Split('.');
                itemId = int.Parse(parts[0]);
                propertyId = int.Parse(parts[2]);
            }
            else
            {
                itemId = int.Parse(itemOrPropertyId);
                propertyId = null;
            }
        }


        /// <summary>
        /// The aggregate is written as its numeric value, e.g. item 42 with an aggregate whose
        /// value is 3 gives "42.3", unlike the legacy name, which uses the enum name.
        /// </summary>
        public static string MakeHdaItemId(int itemId, Aggregate aggregateId)
        {
            string hdaItemId = $"{itemId}.{(int)aggregateId}";
            return hdaItemId;
        }


        /// <summary>
        /// Reverses MakeHdaItemId using only the first two dot-separated parts; the integer is cast
        /// to Aggregate as is.
        /// </summary>
        public static void ParseHdaItemId(string hdaItemId, out int itemId, out Aggregate aggregateId)
        {
            var parts = hdaItemId.Split('.');
            itemId = Convert.ToInt32(parts[0]);
            aggregateId = (Aggregate) Convert.ToInt32(parts[1]);
        }


        public static string GetItemMeasuringUnit(TItemsExc.Item item)
        {
            // у вещественного айтема единица измерения берётся из первого имени состояния шаблона
            if (item.Template.EuType == EuType.Real && item.Template.StateNames.Length >= 1)
            {
                return item.Template.StateNames[0];
            }
            // Num items, other types, and Real items without state names have no unit; callers
            // treat null as "omit the unit".
            return null;
        }


        /// <summary>
        /// Groups items by parent: an item whose ParentId equals its own Id is a root and goes
        /// under key -1, and every other item goes under its ParentId, so an item with ParentId -1
        /// is also a root. Items whose ParentId names no existing item sit under a key the walk
        /// from -1 never reaches and are left out of the output.
        /// </summary>
        internal static Dictionary<int, List<TItemsExc.Item>> GenerateItemTree(DeviceConfiguration deviceConfig)
        {
            var tree = new Dictionary<int, List<TItemsExc.Item>>();
            foreach (var item in deviceConfig.Items.Items)
            {
                if (item.ParentId == item.Id)
                {
                    tree.AddToGroupedDict(-1, item);
                }
                else
                {
                    tree.AddToGroupedDict(item.ParentId, item);
                }
            }

            return tree;
        }


        /// <summary>
        /// A parent without an entry yields a shared empty array, so callers can iterate and test
        /// Count without null checks.
        /// </summary>
        internal static IList<TItemsExc.Item> GetItemChildren(Dictionary<int, List<TItemsExc.Item>> tree, int parent)
        {
            IList<TItemsExc.Item> children = DictionaryHlp.GetValueOrDefault(tree, parent);
            return children ?? Array<TItemsExc.Item>.Empty;
        }


        /// <summary>
        /// Writes one DA element per block template entry, following the same id, type, unit and
        /// state rules as GenerateBlockItem.
        /// </summary>
        [Obsolete("Используйте " + nameof(GenerateBlockItemChildren))]
        private static void WriteBlockItemChildren(XmlTextWriter xmlWriter, TItemsExc.Item blockItem, BlockTemplateStorage template)
        {
            foreach (var itemStorage in template.Items)
            {
                xmlWriter.WriteStartElement("Item");
                xmlWriter.WriteAttributeString("id", MakeDaBlockChildItemId(blockItem.Id, itemStorage.Name));
                xmlWriter.WriteAttributeString("name", itemStorage.Name);
                xmlWriter.WriteAttributeString("kind", "da");
                xmlWriter.WriteAttributeString("valueType", GetBlockItemChildValueType(itemStorage));
                var measuringUnit = itemStorage.MeasuringUnit;
                if (measuringUnit != null)
                {
                    xmlWriter.WriteAttributeString("measuringUnit", measuringUnit);
                }
                if (itemStorage.States.Length != 0)
                {
                    WriteEnumElements(xmlWriter, itemStorage.States);
                }
                xmlWriter.WriteEndElement();
            }
        }


        /// <summary>
        /// Adds one DA node per template entry, in template order, to outputContainer next to the
        /// block item's other sub-nodes.
        /// </summary>
        public static void GenerateBlockItemChildren(List<Item> outputContainer, TItemsExc.Item blockItem, BlockTemplateStorage template)
        {
            foreach (var itemStorage in template.Items)
            {
                var lportBlockItem = GenerateBlockItem(blockItem, itemStorage);
                outputContainer.Add(lportBlockItem);
            }
        }


        /// <summary>
        /// Builds a node with id "&lt;blockItemId&gt;.BlockItem.&lt;name&gt;", e.g. 42 and "Speed"
        /// give "42.BlockItem.Speed". States must be non-null because its Length is read; an empty
        /// state list leaves EnumStates unset.
        /// </summary>
        public static Item GenerateBlockItem(TItemsExc.Item blockItem, BlockTemplateItemStorage itemStorage)
        {
            var lportBlockItem = new Item();
            lportBlockItem.Id = MakeDaBlockChildItemId(blockItem.Id, itemStorage.Name);
            lportBlockItem.Name = itemStorage.Name;
            lportBlockItem.Kind = ItemKind.Da;
            lportBlockItem.ValueType = GetBlockItemChildValueType(itemStorage);
            var measuringUnit = itemStorage.MeasuringUnit;
            if (measuringUnit != null)
            {
                lportBlockItem.MeasuringUnit = measuringUnit;
            }
            if (itemStorage.States.Length != 0)
            {
                lportBlockItem.EnumStates = GenerateEnumStates(itemStorage.States);
            }

            return lportBlockItem;
        }


        /// <summary>
        /// The child name goes into the id verbatim, so two template entries with the same name
        /// produce the same id.
        /// </summary>
        public static string MakeDaBlockChildItemId(int blockItemId, string childItemName)
        {
            return $"{blockItemId}.BlockItem.{childItemName}";
        }


        /// <summary>
        /// Maps a block entry's value type and bit size to an LPort value type name, choosing the
        /// smallest type the size fits.
        /// </summary>
        private static string GetBlockItemChildValueType(BlockTemplateItemStorage blockItemStorage)
        {
            switch (blockItemStorage.ValueType)
            {
                case BlockTemplateValueType.Float:
                    return "double";
                case BlockTemplateValueType.Int:
                    {
                        // Signed values up to 32 bits fit "int": 4 bytes and 0 bits give 32 and
                        // "int", while 5 bytes give 40 and "long".
                        var bitCount = GetBlockValueBitCount(blockItemStorage.Size);
                        if (bitCount <= 32) return "int";
                        return "long";
                    }
                case BlockTemplateValueType.UInt:
                    {
                        // Unsigned values of 31 bits or fewer fit "int", exactly 32 need "uint",
                        // 33 to 63 fit "long", and 64 or more map to "ulong"; e.g. 2 bytes give 16
                        // and "int", 8 bytes give 64 and "ulong".
                        var bitCount = GetBlockValueBitCount(blockItemStorage.Size);
                        if (bitCount <= 31) return "int";
                        if (bitCount == 32) return "uint";
                        if (bitCount <= 63) return "long";
                        return "ulong";
                    }
                case BlockTemplateValueType.Bool:
                    return "bool";
                // Any other block value type falls back to "string".
                default:
                    return "string";
            }
        }


        /// <summary>
        /// Total bits are whole bytes times eight plus the extra bits, e.g. Byte 1 and Bit 4 give
        /// 12.
        /// </summary>
        private static int GetBlockValueBitCount(BlockTemplateAddress valueSize)
        {
            return valueSize.Byte * 8 + valueSize.Bit;
        }
    }
}
