using TorteBex.Library;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Dormevan.LPort.Protocol;

namespace Dormevan.LPort.Trf
{
  /// <summary>
  /// Динамический конфиг трф-устройства.
  /// </summary>
  public class DynamicConfig : IRuntimeConfig
  {
    /// <summary>
    /// Общие настройки генератора дерева элементов.
    /// </summary>
    private static readonly TrfTreeGeneratorSettings _TreeGeneratorSettings = TrfTreeGeneratorSettings.Load(ConfigurationManager.AppSettings);

    /// <summary>
    /// Внутренний конфиг.
    /// </summary>
    private DeviceConfiguration binConfig;

    /// <summary>
    /// Индекс дочерних элементов DA,HDA-элементов, сгруппированных по родителю конкретного устройства.
    /// </summary>
    private Dictionary<int, Dictionary<string, TItemsExc.Item>> itemIndexByParentItemAndOpcName;
    /// <summary>
    /// Блочные шаблоны устройства, индексированные по имени.
    /// </summary>
    IDictionary<string, BlockTemplateStorage> blockTemplates;

    /// <summary>
    /// Ид корневого вспомогательного элемента.
    /// </summary>
    private const int RootFakeId = -1;

    /// <summary>
    /// Identity token for plain Item nodes built by this config; IsItemValid compares it by
    /// reference, so each instance only accepts items it stamped itself.
    /// </summary>
    private object ConfigHandle = new object();

    /// <summary>
    /// binConfig is used without null checks and must hold Items. blockTemplates may be null; block
    /// items then get no block children.
    /// </summary>
    public DynamicConfig(
      DeviceConfiguration binConfig,
      IDictionary<string, BlockTemplateStorage> blockTemplates
    ) {
      this.binConfig = binConfig;
      this.blockTemplates = blockTemplates;
      // The index is built once here; later changes to binConfig.Items are not reflected in
      // lookups or children lists.
      this.itemIndexByParentItemAndOpcName = BuildItemIndex(this.binConfig);
    }

    /// <summary>
    /// Получить внутренний конфиг.
    /// </summary>
    public DeviceConfiguration DeviceConfig
    {
      get { return binConfig; }
    }

    /// <summary>
    /// Индекс дочерних элементов DA,HDA-элементов, сгруппированных по родителю конкретного устройства.
    /// </summary>
    Dictionary<int, Dictionary<string, TItemsExc.Item>> BuildItemIndex(DeviceConfiguration binConfig) {
      // Keyed by parent id, then by generated item name; for the same parent the later item with
      // an equal name overwrites the earlier one.
      var tempIndex = new Dictionary<int, Dictionary<string, TItemsExc.Item>>();
      // Example: item 5 with ParentId 5 is filed under -1, and item 7 with ParentId 5 is filed
      // under 5.
      foreach (var item in binConfig.Items.Items) {
        // для корневых элементов ParentId=Id для анлога версии 1.4
        var parentId = item.ParentId; if (parentId == item.Id) parentId = RootFakeId;
        // FindObject gives null for a missing key; the inner dictionary is created on first use.
        var parentItems = tempIndex.FindObject(parentId);
        if (parentItems == null) {
          tempIndex[parentId] = parentItems = new Dictionary<string, TItemsExc.Item>();
        }
        // именно интернируем, чтобы не было дублирующихся строковых объектов (ссылка - уже неплохая экономия памяти)
        var itemName = LPortTrfConfigTreeGenerator.MakeItemName(item, TreeGeneratorSettings);
        // Interning makes equal names share one string instance across all configs in the process.
        parentItems[string.Intern(itemName)] = item;
      }

      return tempIndex;
    }

    /// <summary>
    /// Общие настройки генератора дерева элементов.
    /// </summary>
    internal TrfTreeGeneratorSettings TreeGeneratorSettings
    {
      // One settings object, read from AppSettings once, is shared by all configs; later edits to
      // the app settings are not seen.
      get { return _TreeGeneratorSettings; }
    }
    #region IRuntimeConfig

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so each type check pairs with its own owner check. Items
    /// built by another DynamicConfig are rejected even when structurally equal.
    /// </summary>
    public bool IsItemValid(IItem item) {
      // Dynamic nodes are matched by their owning config, plain property items by the shared
      // ConfigHandle; anything else is treated as foreign.
      return item is DynamicBaseItem && ((DynamicBaseItem)item).config == this || item is Item && ((Item)item).ConfigHandle == this.ConfigHandle;
    }

    /// <summary>
    /// Поиск значения свойства.
    /// </summary>
    /// <param name="property">
    /// Свойство, для которого необходимо найти значение. Не null. <br/>
    /// Как правило, это результат <see cref="IRuntimeConfig.GetItemChildren"/> или <see cref="IRuntimeConfig.FindChildByName"/>
    /// </param>
    /// <returns>Найденное значение свойства. <b>null</b> языка С# = <b>nothing</b> языка VB</returns>
    public string FindPropertyValue(IItem property) {
      // Items with an Id are parsed into item and property ids; only the property case yields a
      // value, and any parse or conversion exception gives null.
      if (property.Id != null) {
        // Any exception is swallowed and yields null, the same as an unknown item or property.
        try {
          int itemId;
          int? propertyId;
          LPortTrfConfigTreeGenerator.ParseItemOrPropertyId(property.Id, out itemId, out propertyId);
          if (propertyId != null) {
            // An id absent from binConfig gives null here, and the method then returns null.
            var item = binConfig.Items.Find(itemId);
            if (item != null) {
              var tProperty = item.Template.FindProperty(propertyId.Value);
              if (tProperty != null) {
                var rawValue = item.FindPropertyValue(propertyId.Value);
                var convertedValue = LPortTrfValueConverter.ConvertPropertyValue(item, tProperty, rawValue);
                return convertedValue;
              }
            }
          }
        }
        catch {
        }
      } else if (property is Item) {
        // Items without an Id, such as block template entries, carry their value directly.
        return ((Item)property).Value;
      }
      return null;
    }

    /// <summary>
    /// Получить дочерние элементы указанного в качестве аргумента.
    /// </summary>
    /// <param name="item">Элемент, для которого необходимо получить дочерние элементы. Null для запроса корневых элементов.</param>
    /// <returns>Дочерние элементы указанного элемента.</returns>
    public IItem[] GetItemChildren(IItem item) {
      // A null parent means the root level.
      if (item == null) return GetRootItems();
      // GetChildren is virtual, so the node's own override runs here.
      if (item is DynamicBaseItem) return ((DynamicBaseItem)item).GetChildren();
      if (item is Item) return ((Item)item).Children;
      return Array<IItem>.Empty;
    }

    /// <summary>
    /// Поиск указанного дочернего элемента.
    /// </summary>
    /// <param name="parentItem">Родитель искомого дочернего элемента. Null для запроса корневых элементов.</param>
    /// <param name="childName">Имя искомого дочернего элемента</param>
    public IItem FindChildByName(IItem parentItem, string childName) {
      if (parentItem == null) return FindRootItem(childName);
      if (parentItem is DynamicBaseItem) return ((DynamicBaseItem)parentItem).FindChildByName(childName);
      // String == is ordinal and case-sensitive.
      if (parentItem is Item) return ((Item)parentItem).Children.FirstOrDefault(item => item.Name == childName);
      return null;
    }

    #endregion

    #region Root Items

    /// <summary>
    /// Получить корневые элементы.
    /// </summary>
    private IItem[] GetRootItems() {
      List<IItem> items = new List<IItem>();

      // Roots are the top device items first, then the two special id properties, in that order.
      items.AddRange(DeviceItemChildrenGetter(RootFakeId));
      items.Add(GenerateConfigIdItem());
      items.Add(GenerateDeviceIdItem());

      return items.ToArray();
    }

    /// <summary>
    /// Поиск корневого элемента.
    /// </summary>
    private IItem FindRootItem(string childName) {
      IItem result;
      // Device items are checked first, so a device item named like a special property hides it.
      result = DeviceItemChildFinder(RootFakeId, childName);
      if (result != null) return result;

      // Special names are compared case-sensitively.
      if (childName == LPortSpecialPropertyTemplates.ConfigId.Name) return GenerateConfigIdItem();
      if (childName == LPortSpecialPropertyTemplates.DeviceId.Name) return GenerateDeviceIdItem();

      return null;
    }

    private IItem GenerateDeviceIdItem() {
      // Built fresh on every call, so the value is the device id at call time and the object is
      // never reused.
      var item = LPortTrfConfigTreeGenerator.GenerateSpecialProperty(LPortSpecialPropertyTemplates.DeviceId, binConfig.DeviceId.ToString());
      item.ConfigHandle = this.ConfigHandle;
      return item;
    }

    private IItem GenerateConfigIdItem() {
      var item = LPortTrfConfigTreeGenerator.GenerateSpecialProperty(LPortSpecialPropertyTemplates.ConfigId, binConfig.ConfigId.ToString());
      item.ConfigHandle = this.ConfigHandle;
      return item;
    }

    /// <summary>
    /// Получить дочерние элементы, для DA и HDA-элементов (то есть для родителей которых parentItemId = Item.ParentId).
    /// </summary>
    /// <param name="parentItemId">Родитель DA и HDA-элементов.</param>
    /// <returns>Дочерние элементы DA и HDA-элементов из указанного родителя. </returns>
    IItem[] DeviceItemChildrenGetter(int parentItemId) {
      // Every call creates new node objects. Nodes are accepted through IsItemValid by owner, not
      // by reference.
      List<IItem> items = new List<IItem>();
      // Enumeration order follows the per-parent dictionary order, not the device item order in
      // binConfig.
      foreach (var item in GetDeviceItemChildren(parentItemId)) {
        IItem mainItem = GenerateMainItem(item);
        items.Add(mainItem);

        // Сгенерировать элементы старых HDA-агрегатов, запрошенные в настройках
        if (TreeGeneratorSettings.IsAddOldHdaItems) {
          // Legacy aggregate nodes are listed as siblings right after their main item, only for
          // aggregates the item actually calculates.
          foreach (var aggregate in AggregateSupport.OldAggregateDescriptions)
            if (item.IsStatAggregateCalculate(aggregate.Id)) {
              var hdaAggregateItem = GenerateLegacyHdaAggregateItem(item, aggregate);
              items.Add(hdaAggregateItem);
            }
        }
      }
      return items.ToArray();
    }

    IItem DeviceItemChildFinder(int parentItemId, string childName) {
      var children = itemIndexByParentItemAndOpcName.FindObject(parentItemId);
      if (children == null) return null;
      var child = children.FindObject(childName);
      // A matching name yields a new DynamicMainItem. Interned keys do not affect lookup, because
      // the dictionary compares names by value.
      if (child != null) return GenerateMainItem(child);

      // обработать старые именования HDA-агрегатов. Применяем только в версии 1.4 - 1.5, так как в ней не было ключевых маркеров (имен) MainItem
      // поэтому в этой версии name + aggregateCode однозначно задают HDA-элемент.
      string mainItemName; Aggregate aggregateCode;
      // A legacy name is accepted only if the base item exists under this parent and calculates
      // that aggregate; otherwise the lookup returns null.
      if (TreeGeneratorSettings.IsAddOldHdaItems && LPortTrfConfigTreeGenerator.TryParseHdaItemName_Legacy(childName, out mainItemName, out aggregateCode)) {
        var realChild = children.FindObject(mainItemName);
        if (realChild != null && realChild.IsStatAggregateCalculate(aggregateCode)) {
          var aggregate = AggregateSupport.FindAggregateDescription(aggregateCode);
          if (aggregate != null)
            return GenerateLegacyHdaAggregateItem(realChild, aggregate);
        }
        // Once a name parses as legacy, no other lookup is tried for it.
        return null;
      }

      return null;
    }

    IItem GenerateMainItem(TItemsExc.Item item) {
      return new DynamicMainItem(this, item);
    }

    IItem GenerateLegacyHdaAggregateItem(TItemsExc.Item item, AggregateDescription aggregate) {
      return new DynamicLegacyHdaAggregateItem(this, item, aggregate);
    }
    #endregion

    /// <summary>
    /// Получить дочерние элементы для DA и HDA-элемента (для родителей, которых parentItemId = Item.Id).
    /// </summary>
    /// <param name="item">DA или HDA-элемент, дочерние элементы которого необходимо получить.</param>
    /// <returns>Все внутренние элементы для указанного элемента: свойства, DA, HDA, блоки  и т.д.</returns>
    internal IItem[] DeviceItemInternalChildrenGetter(TItemsExc.Item item) {

      // Флаг подчиненных элементов
      bool existsChildItems = GetDeviceItemChildren(item.Id).Count > 0;

      // Путь поиска блочного шаблона
      IDictionary<string, BlockTemplateStorage> myBlockTemplates = this.blockTemplates;

      var settings = TreeGeneratorSettings;

      // ===

      var result = new List<IItem>();
      // Order of children: properties, block items, the DA node, HDA aggregates, then nested
      // device items.
      GenerateItemProperties(result, item, settings);

      // блочные элементы
      if (item.Template.EuType == EuType.Block) {
        // Block templates are looked up by lower-cased template name; a missing template is only
        // traced, and the item gets no block children.
        var block = myBlockTemplates == null ? null : myBlockTemplates.FindObject(item.Template.Name.ToLowerInvariant());
        // The key is the lower-cased template name, so the dictionary must hold its keys in lower
        // case.
        if (block != null)
          foreach (var blockItem in block.Items) {
            var blockSubItem = GenerateBlockItem(item, blockItem);
            result.Add(blockSubItem);
          }
        else
          TraceHlp2.WriteException(new Exception(string.Format("Не найден блочный шаблон с именем '{0}'", item.Template.Name)));
      }

      // значение
      if (item.IsDaValuePresent() && (item.Template.EuType == EuType.Num || item.Template.EuType == EuType.Real) && (settings.IsAddDaItemsAsChild || existsChildItems)) {
        // The DA node is added only for Num or Real items with a DA value, and then only if
        // settings ask for it or the item has nested device items.
        var daSubItem = GenerateDaSubItem(item);
        result.Add(daSubItem);
      }

      // расчетные значения
      if (!settings.IsHideHistSubItems)
        foreach (var aggregate in AggregateSupport.AggregateDescriptions.Where(aggregate => (item.IsStatAggregateCalculate(aggregate.Id) || item.IsJournalAggregateCalculate(aggregate.Id)) &&
            // пропустить минутные аггрегаты, если они неактивны (в т.ч. для журнальных 5400-агрегатов)
            !(aggregate.Id == Aggregate.Total && !item.IsStatAggregateCalculate(Aggregate.Total_Hist)) &&
            // пропустить журнальные аналоговые
            !(aggregate.Id == Aggregate.Analog_Journal && !settings.IsAddOldAnalogJournal)))
        {
          var hdaSubItem = GenerateHdaSubItem(item, aggregate);
          result.Add(hdaSubItem);
        }

      // дочерние элементы
      result.AddRange(DeviceItemChildrenGetter(item.Id));

      // ===

      return result.ToArray();
    }

    /// <summary>
    /// Unlike the children list, "Текущие данные" resolves for any item whatever its type, DA value
    /// or settings. Properties are never found by name here.
    /// </summary>
    internal IItem DeviceItemInternalChildFinder(TItemsExc.Item item, string childName) {

      // испульзуем блочный шаблон устройства
      IDictionary<string, BlockTemplateStorage> myBlockTemplates = this.blockTemplates;

      // ===

      var settings = TreeGeneratorSettings;

      // блочные
      if (item.Template.EuType == EuType.Block) {
        // Lookup mirrors the children list, but block names are tried first, so a block entry
        // shadows a same-named DA, aggregate or nested item.
        var block = myBlockTemplates == null ? null : myBlockTemplates.FindObject(item.Template.Name.ToLowerInvariant());
        if (block != null) {
          var blockItem = block.FindItemByName(childName);
          if (blockItem != null)
            return GenerateBlockItem(item, blockItem);
        }
      }
      // значение
      if (childName == "Текущие данные")
        return GenerateDaSubItem(item);

      // расчетные значения
      if (!settings.IsHideHistSubItems) {
        // Aggregates are resolved by name without checking that the item calculates them.
        var aggregate = AggregateSupport.FindAggregateDescriptionByName(childName);
        if (aggregate != null)
          return GenerateHdaSubItem(item, aggregate);
      }

      // дочерние элементы
      var subChild = DeviceItemChildFinder(item.Id, childName);
      // Nested device items are tried last, so any earlier match shadows them.
      if (subChild != null) return subChild;

      // ===

      return null;
    }


    internal void GenerateItemProperties(List<IItem> outputContainer, TItemsExc.Item item, TrfTreeGeneratorSettings settings) {
      // Property nodes follow the order of the template's properties.
      foreach (var property in item.Template.Properties) {
        var propertyItem = GenerateItemProperty(item, property, settings);
        outputContainer.Add(propertyItem);
      }
    }

    internal IItem GenerateItemProperty(TItemsExc.Item item, TDeviceExc.Property property, TrfTreeGeneratorSettings settings) {
      // An unknown property id falls back to a description that uses the numeric id as its name.
      var description = PropertySupport.FindProperty(property.Id).OrDefault(new PropertyDescription(property.Id, property.Id.ToString(), null, null));

      var propertyItem = new Item();
      // This id must round-trip through ParseItemOrPropertyId. FindPropertyValue and UpdateValues
      // use it to get back the item and property ids.
      propertyItem.Id = LPortTrfConfigTreeGenerator.MakePropertyId(item.Id, property.Id);
      propertyItem.OpcPropertyId = property.Id;
      propertyItem.Name = description.Name;
      propertyItem.Kind = ItemKind.Property;
      propertyItem.Operations = ItemOperation.ReadItemValue;
      // Every property node is marked writable; UpdateValues writes values back by id.
      propertyItem.IsWritable = true;
      // A measuring unit of "{0}" means the property inherits the owning item's unit.
      var unit = (description.MeasuringUnit == "{0}") ? LPortTrfConfigTreeGenerator.GetItemMeasuringUnit(item) : description.MeasuringUnit;
      // A null unit or description leaves the Item's own default in place.
      if (unit != null) propertyItem.MeasuringUnit = unit;
      var desc = description.Description ?? description.Name;
      if (desc != null) propertyItem.Description = desc;

      var rawValue = item.FindPropertyValue(property.Id);
      // A type mismatch is only traced; conversion still proceeds with the raw value.
      if (rawValue != null && rawValue.GetType() != property.ValueType)
        TraceHlp2.Write("value.GetType() != property.ValueType, {0}, {3}: {1} != {2}", LPortTrfConfigTreeGenerator.MakeItemName(item, settings), rawValue.GetType(), property.ValueType, property.Id);
      propertyItem.ValueType = LPortTrfValueConverter.GetPropertyValueType(item, property);
      propertyItem.Value = LPortTrfValueConverter.ConvertPropertyValue(item, property, rawValue);
      // Without the handle, IsItemValid would reject this node.
      propertyItem.ConfigHandle = this.ConfigHandle;
      return propertyItem;
    }

    #region DA & HDA Sub Items

    /// <summary>
    /// Сгененировать Da-элемент.
    /// </summary>
    /// <param name="item">Устройство, для которого генерируется DA-элемент.</param>
    /// <returns>Da-элемент.</returns>
    private IItem GenerateDaSubItem(TItemsExc.Item item) {
      return new DynamicDaSubItem(this, item);
    }

    /// <summary>
    /// Сгенерировать Hda-элемент.
    /// </summary>
    /// <param name="item">Устройство, для которого генерируется HDA-элемент.</param>
    /// <param name="aggregate">Описание HDA-агрегата</param>
    /// <returns>Hda-элемент.</returns>
    private IItem GenerateHdaSubItem(TItemsExc.Item item, AggregateDescription aggregate) {
      return new DynamicHdaSubItem(this, item, aggregate);
    }

    #endregion

    #region Block Items

    /// <summary>
    /// Сгенерировать элемент блока.
    /// </summary>
    /// <param name="item">ДА-элемент содержащий блок.</param>
    /// <param name="itemStorage">Данные по элементу хранилища.</param>
    /// <returns>Элемент блока.</returns>
    private IItem GenerateBlockItem(TItemsExc.Item item, BlockTemplateItemStorage itemStorage) {
      var propertyItem = LPortTrfConfigTreeGenerator.GenerateBlockItem(item, itemStorage);
      // Carries the same handle stamp as property nodes, which is how IsItemValid accepts block
      // items.
      propertyItem.ConfigHandle = this.ConfigHandle;
      return propertyItem;
    }
    #endregion

    /// <summary>
    /// Получить дочерние элементы указанного родителя.
    /// </summary>
    /// <param name="itemId">Ид родителя</param>
    private ICollection<TItemsExc.Item> GetDeviceItemChildren(int itemId) {
      var items = itemIndexByParentItemAndOpcName.FindObject(itemId);
      // Items with no children get an empty collection rather than null.
      if (items == null) return Array<TItemsExc.Item>.Empty;
      // Values is a live view of the index dictionary. The index is built once, so the view does
      // not change afterwards.
      return items.Values;
    }

    /// <summary>
    /// Попробовать обновить значения свойств другого конфига, если это возможно (то есть оба конфига одинаковы структруно, а различаются только значениями).
    /// </summary>
    /// <param name="newConfig">Конфиг - обновления.</param>
    public bool TryUpdatePropertyValues(IRuntimeConfig newConfig) {
      // Values are taken over only when the other config has the same number of items with the
      // same ids in the same order, and equal property counts.
      var cfg = newConfig as DynamicConfig; if (cfg == null) return false;
      var thisItems = this.binConfig.Items.Items;
      var thatItems = cfg.binConfig.Items.Items;
      // A structural mismatch returns false before any values have been copied.
      if (thisItems.Length != thatItems.Length) return false;
      for (int i = 0; i < thisItems.Length; i++) {
        var thisItem = thisItems[i];
        // A mismatch at index i returns false after items 0..i-1 have already taken the new
        // values.
        var thatItem = thatItems[i];
        // не проверяем свойства элементов, так как первоначально ID берется из устройства, которое может быть парным или подключенным непосредственно.
        if (thisItem.Id != thatItem.Id || thisItem.PropertyValues.Length != thatItem.PropertyValues.Length) return false;
        // The property values array is shared by reference with the new config, not copied.
        thisItem.PropertyValues = thatItem.PropertyValues;
      }
      // true means every item now shares its property values array with newConfig.
      return true;
    }

    /// <summary>
    /// Обновить значения свойств уже разобранных в Item. Для записи.
    /// </summary>
    /// <param name="items">Отфильтрованные свойства устройств, которые необходимо обновить.</param>
    public void UpdateValues(Item[] items) {
      // обновление значений
      var devices = binConfig.Items.Items;
      foreach (var item in items) {
        // Only property ids are written; ids without a property part, and item ids that are
        // missing or duplicated, are skipped.
        int itemId; int? propertyId; LPortTrfConfigTreeGenerator.ParseItemOrPropertyId(item.Id, out itemId, out propertyId);
        if (propertyId != null) {
          var existingItems = devices.Where(x => x.Id == itemId);
          // Count() walks the whole item list for each value written.
          if (existingItems.Count() == 1) {
            // The template is searched twice by the same id: once for the index and once for the
            // parser.
            var existingItem = existingItems.First(); var propertyIndex = existingItem.Template.FindPropertyIndexById(propertyId.Value);
            // The value is parsed through the template property found by id and stored at that
            // property's index in the values array.
            existingItems.First().PropertyValues[propertyIndex] = LPortTrfValueConverter.ParsePropertyValue(existingItem, existingItem.Template.FindProperty(propertyId.Value), item.Value);
          }
        }
      }
    }
  }

  /// <summary>
  /// Базовый динамический элемент дерева.
  /// </summary>
  class DynamicBaseItem : IItem
  {
    /// <summary>
    /// The owner IsItemValid compares against, by reference.
    /// </summary>
    internal readonly DynamicConfig config;

    public DynamicBaseItem(DynamicConfig config) {
      this.config = config;
    }

    protected TrfTreeGeneratorSettings TreeGeneratorSettings
    {
      get { return config.TreeGeneratorSettings; }
    }

    #region IItem

    /// <summary>
    /// Members are hidden with new rather than overridden, so a derived node returns its own values
    /// only when called through IItem or its own type, never through DynamicBaseItem.
    /// </summary>
    public string Name { get { return null; } }
    public string Id { get { return null; } }
    public string MeasuringUnit { get { return null; } }
    public string Description { get { return null; } }
    public string ValueType { get { return null; } }
    public bool IsWritable { get { return false; } }
    public ItemOperation Operations { get { return ItemOperation.None; } }
    public ItemEnumState[] EnumStates { get { return Array<ItemEnumState>.Empty; } }
    public ItemKind Kind { get { return ItemKind.None; } }
    public int? OpcPropertyId { get { return null; } }

    #endregion

    /// <summary>
    /// Leaf nodes keep this empty default.
    /// </summary>
    public virtual IItem[] GetChildren() {
      return Array<IItem>.Empty;
    }

    public virtual IItem FindChildByName(string name) {
      // The default lookup builds the full children list and compares names exactly.
      return GetChildren().FirstOrDefault(item => item.Name == name);
    }
  }

  /// <summary>
  /// Основной (DA) элемент устройства.
  /// </summary>
  class DynamicMainItem : DynamicBaseItem, IItem
  {
    internal readonly TItemsExc.Item item;

    /// <param name="config">Динамический конфиг</param>
    /// <param name="item">Устройство</param>
    public DynamicMainItem(DynamicConfig config, TItemsExc.Item item)
      : base(config) {
      this.item = item;
    }

    #region IItem


    public new string Name
    {
      // The name is recomputed on each access and has to match the key used in the config's item
      // index.
      get { return LPortTrfConfigTreeGenerator.MakeItemName(item, TreeGeneratorSettings); }
    }

    /// <summary>
    /// Description, Operations and OpcPropertyId are not redeclared, so through IItem they return
    /// the base values: null, ItemOperation.None and null.
    /// </summary>
    public new string Id
    {
      // DynamicDaSubItem inherits this, so the "Текущие данные" node carries the same id as its
      // main item.
      get { return LPortTrfConfigTreeGenerator.MakeDaItemId(item.Id); }
    }

    public new string MeasuringUnit
    {
      get { return LPortTrfConfigTreeGenerator.GetItemMeasuringUnit(item); }
    }

    public new string ValueType
    {
      get { return LPortTrfValueConverter.GetItemValueType(item); }
    }

    public new bool IsWritable
    {
      get { return item.IsWriteable; }
    }

    public new ItemEnumState[] EnumStates
    {
      get { return LPortTrfConfigTreeGenerator.GenerateEnumStates(LPortTrfValueConverter.GetDaItemEnumStateNames(item)); }
    }

    public new ItemKind Kind
    {
      get { return ItemKind.Da; }
    }

    #endregion

    public override IItem[] GetChildren() {
      return config.DeviceItemInternalChildrenGetter(item);
    }

    public override IItem FindChildByName(string name) {
      return config.DeviceItemInternalChildFinder(item, name);
    }

  }

  /// <summary>
  /// DA - элемент текущих данных.
  /// </summary>
  class DynamicDaSubItem : DynamicMainItem, IItem
  {
    public DynamicDaSubItem(DynamicConfig config, TItemsExc.Item item)
      : base(config, item) {
    }
    #region IItem

    /// <summary>
    /// The class lists IItem again, so IItem.Name maps here; every other IItem member comes from
    /// DynamicMainItem.
    /// </summary>
    public new string Name
    {
      get { return "Текущие данные"; }
    }

    #endregion

    public override IItem[] GetChildren() {
      var result = new List<IItem>();
      // Current-data node exposes only the item's properties; lookup by name always returns null.
      config.GenerateItemProperties(result, item, TreeGeneratorSettings);
      return result.ToArray();
    }

    public override IItem FindChildByName(string name) { return null; }
  }

  /// <summary>
  /// HDA - элемент.
  /// </summary>
  class DynamicHdaSubItem : DynamicBaseItem, IItem
  {
    internal readonly TItemsExc.Item item;
    internal readonly AggregateDescription aggregate;

    public DynamicHdaSubItem(DynamicConfig config, TItemsExc.Item item, AggregateDescription aggregate)
      : base(config) {
      this.item = item; this.aggregate = aggregate;
    }

    #region IItem

    public new string Name
    {
      get { return aggregate.Name; }
    }

    public new string Id
    {
      // The legacy node inherits this id, so it and the regular HDA node for the same item and
      // aggregate share one id.
      get { return LPortTrfConfigTreeGenerator.MakeHdaItemId(item.Id, aggregate.Id); }
    }

    public new string MeasuringUnit
    {
      // "{0}" means the aggregate uses the item's own unit, as with properties.
      get { return (aggregate.MeasuringUnit == "{0}") ? LPortTrfConfigTreeGenerator.GetItemMeasuringUnit(item) : aggregate.MeasuringUnit; }
    }

    public new string Description
    {
      get { return aggregate.Description; }
    }

    public new string ValueType
    {
      get { return LPortTrfValueConverter.GetHdaItemValueType(item, aggregate.Id); }
    }

    public new ItemEnumState[] EnumStates
    {
      get { return LPortTrfConfigTreeGenerator.GenerateEnumStates(LPortTrfValueConverter.GetHdaItemEnumStateNames(item, aggregate.Id)); }
    }

    /// <summary>
    /// IsWritable and Operations are not redeclared, so through IItem HDA nodes report false and
    /// ItemOperation.None.
    /// </summary>
    public new ItemKind Kind
    {
      get { return ItemKind.HdaSub; }
    }

    #endregion

    static readonly IItem[] ItemUpdateProperties = new Item[] {
      LPortTrfConfigTreeGenerator.Default_UpdateInterval_Property,
      LPortTrfConfigTreeGenerator.Default_UpdateAnchorTime_Property,
      LPortTrfConfigTreeGenerator.Default_UpdateShift_Property,
    };

    /// <summary>
    /// Non-journal aggregates get update-schedule properties freshly generated for this item.
    /// </summary>
    public override IItem[] GetChildren() {
      // Journal aggregates have no update-schedule properties.
      return (!AggregateSupport.IsJournalAggregate(aggregate.Id)) ? LPortTrfConfigTreeGenerator.GenerateDataUpdateProperties(item) : Array<IItem>.Empty;
    }
  }

  /// <summary>
  /// Only Name differs from DynamicHdaSubItem; children, id and kind are inherited.
  /// </summary>
  class DynamicLegacyHdaAggregateItem : DynamicHdaSubItem, IItem
  {
    public DynamicLegacyHdaAggregateItem(DynamicConfig config, TItemsExc.Item item, AggregateDescription aggregate)
      : base(config, item, aggregate) {
    }

    #region IItem

    public new string Name
    {
      // The legacy name combines the main item name with the aggregate id so
      // TryParseHdaItemName_Legacy can split it back.
      get { return LPortTrfConfigTreeGenerator.MakeHdaItemName_Legacy(LPortTrfConfigTreeGenerator.MakeItemName(item, TreeGeneratorSettings), aggregate.Id); }
    }

    #endregion
  }
}
