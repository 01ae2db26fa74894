/*
 * Presents a Config as a tree of RuntimeItem wrappers for IRuntimeConfig, created lazily per
 * parent the first time its children are asked for and cached under a lock. A null parent stands
 * for the root, served through dummyRootItem, whose children are the config's top-level items.
 * Property values live in a separate map keyed by the source Item, so TryUpdatePropertyValues can
 * replace them from another config without rebuilding the tree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TorteBex.Library;
using Dormevan.LPort.Protocol;

namespace Dormevan.LPort.OpcServer
{
    [System.Xml.Serialization.XmlRoot("Config")]
    public class RuntimeConfig : Config, IRuntimeConfig
    {
        private RuntimeItem dummyRootItem;

        /// <summary>
        /// Every wrapper this instance has handed out; IsItemValid accepts nothing else.
        /// </summary>
        private Dictionary<RuntimeItem, bool> validItems = new Dictionary<RuntimeItem, bool>();
        /// <summary>
        /// Children by name per parent wrapper; caching it makes repeated lookups return the same
        /// RuntimeItem objects, which validItems recognizes.
        /// </summary>
        private Dictionary<RuntimeItem, Dictionary<string, RuntimeItem>> itemByNameIndex = new Dictionary<RuntimeItem, Dictionary<string, RuntimeItem>>();
        private Dictionary<Item, string> propertyValues = new Dictionary<Item, string>();

        private object configLocker = new object();

        public RuntimeConfig()
        {
        }

        public RuntimeConfig(Config config)
        {
            Items = config.Items;
            dummyRootItem = new RuntimeItem(new Item { Children = config.Items });
            propertyValues = LPortDeviceConfigComparer.ExtractPropertyValues(config);
        }

        public bool IsItemValid(IItem item)
        {
            lock (configLocker)
                return item is RuntimeItem && validItems.ContainsKey((RuntimeItem)item);
        }

        public IItem[] GetItemChildren(IItem item)
        {
            if (item == null)
                item = dummyRootItem;

            // Any IItem that is not a RuntimeItem makes this cast throw.
            var childrenIndex = GetItemChildrenIndex((RuntimeItem)item);
            if (childrenIndex != null)
            {
                return childrenIndex.Values.ToArray();
            }
            return Array<IItem>.Empty;
        }

        public IItem FindChildByName(IItem item, string childName)
        {
            if (item == null)
                item = dummyRootItem;

            var childrenIndex = GetItemChildrenIndex((RuntimeItem)item);
            if (childrenIndex != null)
                return childrenIndex.FindObject(childName);
            return null;
        }

        /// <summary>
        /// Looked up by the source item the RuntimeItem was copied from, so only items present in
        /// the extracted map return a value; anything else yields null.
        /// </summary>
        public string FindPropertyValue(IItem property)
        {
            var item = (RuntimeItem)property;
            return item != null ? propertyValues.FindObject(item.Source) : null;
        }

        /// <summary>
        /// Takes over the property values of a config of the same structure, pairing items by
        /// position in the tree walk; false when the item counts differ.
        /// </summary>
        public bool TryUpdatePropertyValues(IRuntimeConfig newConfig)
        {
            // Walking the tree through GetItemChildren also creates and caches wrappers for every
            // item; both trees are walked the same way so positions pair up, e.g. the property at
            // index 1 of this walk takes the value found at index 1 of the new one.
            var items = GetItemChildren(null).EnumerateTree(item => GetItemChildren(item)).ToArray();
            var newItems = newConfig.GetItemChildren(null).EnumerateTree(item => newConfig.GetItemChildren(item)).ToArray();
            if (items.Length != newItems.Length)
                return false;
            // Filled on a copy and swapped in with one assignment, so a false return or a reader
            // during the loop sees the old map unchanged.
            var values = new Dictionary<Item, string>(propertyValues);
            for (int i = 0; i < items.Length; i++)
                if (items[i].Kind == ItemKind.property)
                    values[((RuntimeItem)items[i]).Source] = newConfig.FindPropertyValue(newItems[i]);
            propertyValues = values;
            return true;
        }

        private IDictionary<string, RuntimeItem> GetItemChildrenIndex(RuntimeItem item)
        {
            lock (configLocker)
            {
                Dictionary<string, RuntimeItem> childrenIndex = itemByNameIndex.FindObject(item);
                if (childrenIndex == null)
                {
                    childrenIndex = new Dictionary<string, RuntimeItem>();
                    foreach (Item child in item.Children)
                    {
                        var childName = child.Name;
                        var runtimeItem = new RuntimeItem(child);
                        // With duplicate child names the later child replaces the earlier in the
                        // index, though both wrappers are registered as valid.
                        childrenIndex[childName] = runtimeItem;
                        validItems[runtimeItem] = true;
                    }
                    itemByNameIndex[item] = childrenIndex;
                }
                return childrenIndex;
            }
        }
    }

    class RuntimeItem : Item, IItem
    {
        /// <summary>
        /// The config Item this wrapper mirrors; propertyValues is keyed by it.
        /// </summary>
        internal readonly Item Source;

        public RuntimeItem(Item item)
        {
            Source = item;
            Name = item.Name;
            Id = item.Id;
            Kind = item.Kind;
            IsWritable = item.IsWritable;
            MeasuringUnit = item.MeasuringUnit;
            Description = item.Description;
            EnumStates = item.EnumStates;
            OpcPropertyId = item.OpcPropertyId;
            Operations = item.Operations;
            ValueType = item.ValueType;
            Value = item.Value;
            Children = item.Children;
        }
    }
}
