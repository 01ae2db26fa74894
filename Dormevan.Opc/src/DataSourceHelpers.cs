/*
 * Builds a browsable OPC tree from a flat item list, in which FullNameGetter splits each item's
 * name into parts that become nested groups. The root Group is held in rootGroupCache, built by
 * BuildTree from ItemsCache.Result, with ItemsCache.ChangeTick supplied as its tick. Browsing
 * hands out Group objects and boxed name/item pairs as path elements, and later calls inspect only
 * a path's last element to tell a group from an item. PathHlp holds the array helpers the data
 * sources use to shorten and extend paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorteBex.Library;
using System.Text.RegularExpressions;

namespace Dormevan.Opc
{
	public class ItemsDataSource<T> : IOpcDataSource
	{
		#region Cache & Defaults
		
		readonly ICache<Group> rootGroupCache;
		
		private ICache<T[]> itemsCache;
		/// <summary>
		/// Shared fallback used when no ItemsCache is assigned; its factory always yields an empty
		/// array, so the tree is then an empty root.
		/// </summary>
		private static readonly ICache<T[]> defaultCache = new RawCache<T[]>(a => Array<T>.Empty);
		
		#endregion
		
		public ItemsDataSource()
		{
			// The factory ignores the tick it receives and reads ItemsCache.Result directly, so a
			// replaced ItemsCache is picked up through the ChangeTick getter.
			rootGroupCache = Cache.NewCache((long changeTick) => BuildTree(ItemsCache.Result), () => ItemsCache.ChangeTick);
		}
		
		#region BuildTree
		
		/// <summary>
		/// Name is this level's name part (empty for the root); each entry in Items pairs an item
		/// with the last part of its full name.
		/// </summary>
		private class Group
		{
			public string Name;
			public Group[] SubGroups;
			public KeyValuePair<string, T>[] Items;
		}
		
		Group BuildTree(T[] items)
		{
			var itemsWithFullNames = items.Select(item => new KeyValuePair<string[], T>(FullNameGetter(item), item)).ToArray();
			return BuildTree("", itemsWithFullNames, 0);
		}
		
		/// <summary>
		/// At each level, entries with more parts still to come are grouped by their part at that
		/// level into sub-groups, and entries whose last part is at that level become items. For
		/// example, names [A, x], [A, y] and [z] at level 0 give sub-group A holding items x and y,
		/// plus item z. An empty name array has no part at level 0 and appears nowhere; equal full
		/// names give duplicate items.
		/// </summary>
		static Group BuildTree(string groupName, IEnumerable<KeyValuePair<string[], T>> itemsWithFullNames, int level)
		{
			var subGroups = itemsWithFullNames.Where(p => (p.Key.Length - level) > 1)
				.GroupBy(p => p.Key[level]).Select(group => BuildTree(group.Key, group, level + 1)).ToArray();

			var subItems = itemsWithFullNames.Where(p => (p.Key.Length - level) == 1)
				.Select(p => new KeyValuePair<string, T>(p.Key[level], p.Value)).ToArray();
			
			return new Group { Name = groupName, SubGroups = subGroups, Items = subItems };
		}
		
		#endregion
		#region ItemsCache

		public ICache<T[]> ItemsCache
		{
			get { return itemsCache ?? defaultCache; }
			set { itemsCache = value; }
		}
		
		#endregion
		#region FullName/Getter

		Getter<string[], T> fullNameGetter;
		
		public Getter<string[], T> FullNameGetter
		{
			get { return fullNameGetter ?? FullNameGetter_Default; }
			set { fullNameGetter = value; }
		}
		
		/// <summary>
		/// A one-part name from Convert.ToString, so by default every item sits directly under the
		/// root.
		/// </summary>
		static string[] FullNameGetter_Default(T item)
		{ return new string[] { Convert.ToString(item) }; }
		
		#endregion
		#region PropertyGetter

		Getter<ItemProperty[], T> propertyGetter;
		
		public Getter<ItemProperty[], T> PropertyGetter
		{
			get { return propertyGetter ?? PropertyGetter_Default; }
			set { propertyGetter = value; }
		}
		
		static ItemProperty[] PropertyGetter_Default(T element)
		{ return Array<ItemProperty>.Empty; }
		
		#endregion
		#region DaReader
		
		public delegate void DaReaderDelegate(T item, AsyncReadCallback callback);
		DaReaderDelegate daReader;
		
		public DaReaderDelegate DaReader
		{
			get { return daReader ?? DaReader_Default; }
			set { daReader = value; }
		}
		
		static void DaReader_Default(T element, AsyncReadCallback callback)
		{ throw new NotImplementedException(); }
		
		#endregion
		#region HdaReader
		
		public delegate void HdaReaderDelegate(T item, DateTime startTime, DateTime endTime, AsyncReadHistoryCallback callback);
		HdaReaderDelegate hdaReader;
		
		public HdaReaderDelegate HdaReader
		{
			get { return hdaReader ?? HdaReader_Default; }
			set { hdaReader = value; }
		}
		
		static void HdaReader_Default(T element, DateTime startTime, DateTime endTime, AsyncReadHistoryCallback callback)
		{ throw new NotImplementedException(); }
		
		#endregion
		
		/// <summary>
		/// Only a path ending in an item pair can be read, and DaReader receives the item value,
		/// not its name.
		/// </summary>
		void IOpcDataSource.AsyncRead(object[] path, AsyncReadCallback callback)
		{
			if (IsItem(path))
				DaReader(GetItem(path).Value, callback);
			else throw new Exception("Путь к итему неправильный");
		}

		void IOpcDataSource.AsyncReadHistory(object[] path, DateTime startTime, DateTime endTime, AsyncReadHistoryCallback callback)
		{
			if (IsItem(path))
				HdaReader(GetItem(path).Value, startTime, endTime, callback);
			else throw new Exception("Путь к итему неправильный");
		}
		
		System.Collections.ICollection IOpcDataSource.GetElementChilds(object[] path)
		{
			// The root returns its subgroups followed by its items, so items with one-part names
			// are listed at the top level.
			if (path.Length == 0)
			{
				Group root = rootGroupCache.Result;
				return root.SubGroups.Cast<object>().Concat(root.Items.Cast<object>()).ToArray();
			}
			
			// Item
			if (IsItem(path))
				return Array<object>.Empty;

			// Group's items and sub-groups
			else if (IsGroup(path))
			{
				Group group = GetGroup(path);
				return group.SubGroups.Cast<object>().Concat(group.Items.Cast<object>()).ToArray();
			}
			
			else throw new Exception("Путь к элементу неправильный");
		}
		
		string IOpcDataSource.GetElementName(object[] path)
		{
			if (path.Length == 0)
				return null;
			
			// Item
			if (IsItem(path))
				return GetItem(path).Key;

			// Group
			else if (IsGroup(path))
				return GetGroup(path).Name;
			
			else throw new Exception("Путь к элементу неправильный");
		}
		
		/// <summary>
		/// Groups and the empty path get an empty property list instead of an error.
		/// </summary>
		ItemProperty[] IOpcDataSource.GetItemProperties(object[] path)
		{
			if (IsItem(path))
				return PropertyGetter(GetItem(path).Value);
			else return Array<ItemProperty>.Empty;
		}
		
		bool IOpcDataSource.IsItem(object[] path)
		{ return IsItem(path); }
		
		/// <summary>
		/// An empty path gives null from LastOrDefault, which fails the type test, so the root is
		/// neither an item nor a group. Item elements are boxed KeyValuePair values and are matched
		/// by their exact type.
		/// </summary>
		static bool IsItem(object[] path)
		{ return path.LastOrDefault() is KeyValuePair<string, T>; }
		
		static bool IsGroup(object[] path)
		{ return path.LastOrDefault() is Group; }
		
		static KeyValuePair<string, T> GetItem(object[] path)
		{
			if (IsItem(path))
				return (KeyValuePair<string, T>) path.Last();
			else throw new Exception("Путь к итему неправильный");
		}
		
		static Group GetGroup(object[] path)
		{
			if (IsGroup(path))
				return (Group)path.Last();
			else throw new Exception("Путь к группе неправильный");
		}
	}
	
	/// <summary>
	/// Paths are plain object arrays; AddParent and AddChild each build a new array and leave their
	/// input unchanged.
	/// </summary>
	internal static class PathHlp
	{
		/// <summary>
		/// Takes Length - 1 elements starting at index 1, which is the path without its head, as
		/// the flat source's routing to a sub-source expects.
		/// </summary>
		public static object[] GetSubPath(object[] path)
		{ return ArrayHlp2.GetRange(path, 1, path.Length - 1); }
		
		/// <summary>
		/// Example: parent p and path [a, b] give [p, a, b].
		/// </summary>
		public static object[] AddParent(object parent, object[] path)
		{
			object[] result = new object[path.Length + 1];
			result[0] = parent;
			Array.Copy(path, 0, result, 1, path.Length);
			return result;
		}
		
		/// <summary>
		/// Example: path [a, b] and child c give [a, b, c]; an empty path gives [c].
		/// </summary>
		public static object[] AddChild(object[] path, object child)
		{
			object[] result = new object[path.Length + 1];
			Array.Copy(path, 0, result, 0, path.Length);
			result[path.Length] = child;
			return result;
		}
	}
}
