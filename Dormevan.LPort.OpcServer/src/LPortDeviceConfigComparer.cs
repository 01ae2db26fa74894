/*
 * Works out how a device configuration changed between an old and a new version, giving
 * NotChanged, PropertyValuesOnlyChanged or ItemsChanged. Both Compare overloads walk the two item
 * trees breadth-first in step and stop at the first pair whose descriptive fields or child counts
 * differ. A difference in a property value only marks the lighter change. The
 * ExtractPropertyValues overloads take a snapshot of property values keyed by item, which Compare
 * can use in place of the old tree's own values.
 */
using TorteBex.Library;
using System.Collections.Generic;
using System.Linq;
using Dormevan.LPort.Protocol;

namespace Dormevan.LPort.OpcServer
{
  internal class LPortDeviceConfigComparer
  {
    /// <summary>
    /// Returned for a null runtime config; every such caller gets this same instance, so callers
    /// must not add entries to it.
    /// </summary>
    private static readonly Dictionary<IItem, string> EmptyDictionary = new Dictionary<IItem, string>(0);

    public static LPortConfigCompareResult Compare(IRuntimeConfig oldConfig, Dictionary<IItem, string> oldPropertyValuesOverride, IRuntimeConfig newConfig)
    {
      // Both null means nothing changed; exactly one null counts as a structural change.
      if (oldConfig == null)
      {
        if (newConfig == null)
          return LPortConfigCompareResult.NotChanged;
        else return LPortConfigCompareResult.ItemsChanged;
      }
      if (newConfig == null)
      {
        if (oldConfig == null)
          return LPortConfigCompareResult.NotChanged;
        else return LPortConfigCompareResult.ItemsChanged;
      }

      bool hasPropertyChanges = false;

      // Each queue starts with null, which stands for the root: GetItemChildren(null) yields the
      // top-level items, and IsItemEqual matches the two nulls by reference.
      Queue<IItem> queue1 = new Queue<IItem>();
      queue1.Enqueue(null);
      Queue<IItem> queue2 = new Queue<IItem>();
      queue2.Enqueue(null);

      // The queues are filled in the same order from trees whose child counts match at every step,
      // so each pair of dequeued items sits at the same tree position. Example: old root children
      // [A, B] and new [A, B, C] have counts 2 and 3 at the root, so ItemsChanged is returned
      // before any child is visited.
      while (queue1.Count > 0)
      {
        IItem item1 = queue1.Dequeue();
        IItem item2 = queue2.Dequeue();
        if (!IsItemEqual(item1, item2))
          return LPortConfigCompareResult.ItemsChanged;

        // After the first value difference no more values are read; the walk goes on only to find
        // structural changes, which take priority.
        if (!hasPropertyChanges && item1 != null && item1.Kind == ItemKind.Property)
        {
          // A non-null override replaces every old value, so values already applied through the
          // override are not reported again.
          string value1 = oldPropertyValuesOverride != null ? oldPropertyValuesOverride.FindObject(item1) : oldConfig.FindPropertyValue(item1);
          string value2 = newConfig.FindPropertyValue(item2);
          if (value1 != value2)
            hasPropertyChanges = true;
        }

        IItem[] children1 = oldConfig.GetItemChildren(item1);
        IItem[] children2 = newConfig.GetItemChildren(item2);
        if (children1.Length != children2.Length)
          return LPortConfigCompareResult.ItemsChanged;

        foreach (var child in children1)
          queue1.Enqueue(child);
        foreach (var child in children2)
          queue2.Enqueue(child);
      }

      if (hasPropertyChanges)
        return LPortConfigCompareResult.PropertyValuesOnlyChanged;
      else return LPortConfigCompareResult.NotChanged;
    }

    /// <summary>
    /// Two nulls (the root) match by reference. Value is not compared here, so only the property
    /// check in Compare sees value differences.
    /// </summary>
    private static bool IsItemEqual(IItem item1, IItem item2)
    {
      if (ReferenceEquals(item1, item2))
        return true;
      if (item1.Id != item2.Id)
        return false;
      if (item1.Name != item2.Name)
        return false;
      if (item1.Kind != item2.Kind)
        return false;
      if (item1.Operations != item2.Operations)
        return false;
      if (item1.ValueType != item2.ValueType)
        return false;
      if (item1.MeasuringUnit != item2.MeasuringUnit)
        return false;
      if (item1.Description != item2.Description)
        return false;
      if (item1.OpcPropertyId != item2.OpcPropertyId)
        return false;
      return true;
    }


    public static LPortConfigCompareResult Compare(Config oldConfig, Dictionary<Item, string> oldPropertyValues, Config newConfig)
    {
      if (oldConfig == null)
      {
        if (newConfig == null)
          return LPortConfigCompareResult.NotChanged;
        else return LPortConfigCompareResult.ItemsChanged;
      }
      if (newConfig == null)
      {
        if (oldConfig == null)
          return LPortConfigCompareResult.NotChanged;
        else return LPortConfigCompareResult.ItemsChanged;
      }

      // Here the top-level arrays seed the queues directly, so their lengths are checked first and
      // there is no null root step.
      var items1 = oldConfig.Items;
      var items2 = newConfig.Items;
      if (items1.Length != items2.Length)
        return LPortConfigCompareResult.ItemsChanged;
      bool hasPropertyChanges = false;

      Queue<Item> queue1 = new Queue<Item>(items1);
      Queue<Item> queue2 = new Queue<Item>(items2);

      while (queue1.Count > 0)
      {
        var item1 = queue1.Dequeue();
        var item2 = queue2.Dequeue();
        if (!IsItemEqual(item1, item2))
          return LPortConfigCompareResult.ItemsChanged;

        if (!hasPropertyChanges && item1.Kind == ItemKind.Property)
        {
          // Without a snapshot, values are read from the items themselves; with one, an old item
          // missing from the snapshot counts as a changed value.
          if (oldPropertyValues == null)
          {
            if (item1.Value != item2.Value)
              hasPropertyChanges = true;
          }
          else
          {
            string oldValue;
            if (!oldPropertyValues.TryGetValue(item1, out oldValue) || oldValue != item2.Value)
              hasPropertyChanges = true;
          }          
        }
        
        if (item1.Children.Length != item2.Children.Length)
          return LPortConfigCompareResult.ItemsChanged;

        foreach (var child in item1.Children)
          queue1.Enqueue(child);
        foreach (var child in item2.Children)
          queue2.Enqueue(child);
      }

      if (hasPropertyChanges)
        return LPortConfigCompareResult.PropertyValuesOnlyChanged;

      return LPortConfigCompareResult.NotChanged;
    }

    private static bool IsItemEqual(Item item1, Item item2)
    {
      if (ReferenceEquals(item1, item2))
        return true;
      if (item1.Id != item2.Id)
        return false;
      if (item1.Name != item2.Name)
        return false;
      if (item1.Kind != item2.Kind)
        return false;
      if (item1.Operations != item2.Operations)
        return false;
      if (item1.ValueType != item2.ValueType)
        return false;
      if (item1.MeasuringUnit != item2.MeasuringUnit)
        return false;
      if (item1.Description != item2.Description)
        return false;
      if (item1.IsWritable != item2.IsWritable)
        return false;
      if (item1.OpcPropertyId != item2.OpcPropertyId)
        return false;
      return true;
    }

    public static Dictionary<Item, string> ExtractPropertyValues(Config config)
    {
      return ExtractPropertyValues(config, null);
    }

    /// <summary>
    /// Both trees are flattened with EnumerateTree and paired by index: values come from
    /// configWithValues, keys from keyConfig, which must yield at least as many items in matching
    /// order. With keyConfig null each item keys itself; a null configWithValues gives a new empty
    /// dictionary.
    /// </summary>
    public static Dictionary<Item, string> ExtractPropertyValues(Config configWithValues, Config keyConfig)
    {
      Dictionary<Item, string> result = new Dictionary<Item, string>();
      if (configWithValues != null)
      {
        Item[] items1 = configWithValues.Items.EnumerateTree(item => item.Children).ToArray();
        Item[] items2 = keyConfig != null ? keyConfig.Items.EnumerateTree(item => item.Children).ToArray() : items1;
        for (int i = 0; i < items1.Length; i++)
        {
          var item1 = items1[i];
          var item2 = items2[i];
          if (item2.Kind == ItemKind.Property)
            result[item2] = item1.Value;
        }
      }
      return result;
    }

    /// <summary>
    /// Starts from the root through GetItemChildren(null) and records FindPropertyValue for each
    /// property item; a repeated item overwrites its entry.
    /// </summary>
    public static Dictionary<IItem, string> ExtractPropertyValues(IRuntimeConfig config)
    {
      if (config == null)
        return EmptyDictionary;

      var allItems = config.GetItemChildren(null).EnumerateTree(item => config.GetItemChildren(item));
      Dictionary<IItem, string> result = new Dictionary<IItem, string>();
      foreach (var item in allItems)
      {
        if (item.Kind == ItemKind.Property)
          result[item] = config.FindPropertyValue(item);
      }
      return result;
    }
  }
}
