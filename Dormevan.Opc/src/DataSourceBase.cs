/*
 * Exposes user data to OPC browsing and reading through IOpcDataSource in two shapes: a flat list
 * of elements (SimpleDataSource) and a tree walked down from a root (SimpleTreeDataSource). Every
 * behaviour is a delegate property whose getter falls back to a default when nothing is assigned,
 * so callers can invoke the property without a null check. In the flat source, a path's first
 * element must be one of its own elements, and a longer path goes to the sub-source that
 * SubSourceGetter returns for that element, with the first element removed. In the tree source,
 * only the last path element is resolved, and children come from ChildrenGetter.
 */
using System;
using System.Collections.Generic;
using TorteBex.Library;

namespace Dormevan.Opc
{
	public class SimpleDataSource<T> : IOpcDataSource, IOpcDataSource_FindChild
	{
		#region Fields
		
		/// <summary>
		/// Backing fields for the delegate properties below; null means the matching default is
		/// used, so assigning null through a property restores the default behaviour.
		/// </summary>
		private Getter<T[]> elementsGetter;
		private Getter<string, T> nameGetter;
		private Getter<FindResult<T>, string> elementFinder;
		private Getter<ItemProperty[], T> propertyGetter;
		private Getter<IOpcDataSource, T> subSourceGetter;
		private Getter<bool, T> isItem_Getter;
		/// <summary>
		/// daReader and hdaReader are also read directly by IsItem_Getter_Default, which tests
		/// whether they were assigned instead of going through the defaulting properties.
		/// </summary>
		private DaReaderDelegate daReader;
		private HdaReaderDelegate hdaReader;
		
		#endregion
		
		public SimpleDataSource()
		{
		}
		
		/// <summary>
		/// The lambda captures the params array itself, so ElementsGetter returns that same array
		/// on every call; calling with no arguments gives an empty array.
		/// </summary>
		public SimpleDataSource(params T[] elements)
		{
			elementsGetter = new Getter<T[]>(() => elements);
		}
		
		public SimpleDataSource(Getter<T[]> elementsGetter)
		{
			this.elementsGetter = elementsGetter;
		}
		
		#region ElementsGetter
		
		public Getter<T[]> ElementsGetter
		{
			get { return elementsGetter ?? ElementsGetter_Default; }
			set { elementsGetter = value; }
		}
		
		private static T[] ElementsGetter_Default()
		{ return Array<T>.Empty; }
		
		#endregion
		#region NameGetter
		
		public Getter<string, T> NameGetter
		{
			get { return nameGetter ?? NameGetter_Default; }
			set { nameGetter = value; }
		}
		
		static string NameGetter_Default(T element)
		{ return Convert.ToString(element); }
		
		#endregion
		#region ElementFinder
		
		public Getter<FindResult<T>, string> ElementFinder
		{
			get { return elementFinder ?? ElementFinder_Default; }
			set { elementFinder = value; }
		}
		
		/// <summary>
		/// Linear search of ElementsGetter's array for the first element whose NameGetter result
		/// equals childName under string ==, with a null array treated as empty. For example, with
		/// elements named "a" and "b" and childName "b", FindIndex returns 1 and the result is
		/// (true, that element); with "c" it returns -1 and the result is (false, default(T)).
		/// </summary>
		FindResult<T> ElementFinder_Default(string childName)
		{
			T[] elements = ElementsGetter() ?? Array<T>.Empty;
			int index = Array.FindIndex(elements, e => NameGetter(e) == childName);
			
			if (index >= 0)
				return new FindResult<T>(true, elements[index]);
			else
				return new FindResult<T>(false, default(T));
		}
		
		#endregion
		#region PropertyGetter
		
		public Getter<ItemProperty[], T> PropertyGetter
		{
			get { return propertyGetter ?? PropertyGetter_Default; }
			set { propertyGetter = value; }
		}
		
		static ItemProperty[] PropertyGetter_Default(T element)
		{ return Array<ItemProperty>.Empty; }
		
		#endregion
		#region SubSourceGetter
		
		public Getter<IOpcDataSource, T> SubSourceGetter
		{
			get { return subSourceGetter ?? SubSourceGetter_Default; }
			set { subSourceGetter = value; }
		}
		
		static IOpcDataSource SubSourceGetter_Default(T element)
		{ return null; }
		
		#endregion
		#region IsItem_Getter
		
		public Getter<bool, T> IsItem_Getter
		{
			get { return isItem_Getter ?? IsItem_Getter_Default; }
			set { isItem_Getter = value; }
		}
		
		/// <summary>
		/// An element counts as an item only after a DA or HDA reader has been assigned, and then
		/// every element does; with neither assigned, every element is a browse-only node.
		/// </summary>
		bool IsItem_Getter_Default(T element)
		{ return (daReader != null) || (hdaReader != null); }
		
		#endregion
		#region DaReader
		
		public DaReaderDelegate DaReader
		{
			get { return daReader ?? DaReader_Default; }
			set { daReader = value; }
		}
		
		/// <summary>
		/// Reached when no DaReader has been assigned, so any read then fails with
		/// NotImplementedException; HdaReader_Default does the same for history reads.
		/// </summary>
		static void DaReader_Default(T element, AsyncReadCallback callback)
		{ throw new NotImplementedException(); }
		
		#endregion
		#region HdaReader
		
		public HdaReaderDelegate HdaReader
		{
			get { return hdaReader ?? HdaReader_Default; }
			set { hdaReader = value; }
		}
		
		static void HdaReader_Default(T element, DateTime startTime, DateTime endTime, AsyncReadHistoryCallback callback)
		{ throw new NotImplementedException(); }
		
		#endregion
		
		/// <summary>
		/// A one-element path is read here by DaReader. A longer path goes to the first element's
		/// sub-source with that element removed, so [a, b, c] becomes [b, c] on a's sub-source. If
		/// path[0] is not a T, or a has no sub-source, an exception is thrown.
		/// </summary>
		void IOpcDataSource.AsyncRead(object[] path, AsyncReadCallback callback)
		{
			if (path.Length == 0)
				throw new InvalidOperationException();
			else if (path.Length == 1)
			{
				DaReader(GetElement(path), callback);
				return;
			}
			else if (path.Length > 1)
			{
				IOpcDataSource subSource = GetSubSource(path);
				if (subSource != null)
				{
					object[] subPath = PathHlp.GetSubPath(path);
					subSource.AsyncRead(subPath, callback);
					return;
				}
			}
			throw new Exception("Путь к элементу неправильный");
		}
		
		/// <summary>
		/// Uses the same routing as AsyncRead and passes the time range unchanged to HdaReader or
		/// to the sub-source.
		/// </summary>
		void IOpcDataSource.AsyncReadHistory(object[] path, DateTime startTime, DateTime endTime, AsyncReadHistoryCallback callback)
		{
			if (path.Length == 0)
				throw new InvalidOperationException();
			else if (path.Length == 1)
			{
				HdaReader(GetElement(path), startTime, endTime, callback);
				return;
			}
			else if (path.Length > 1)
			{
				IOpcDataSource subSource = GetSubSource(path);
				if (subSource != null)
				{
					object[] subPath = PathHlp.GetSubPath(path);
					subSource.AsyncReadHistory(subPath, startTime, endTime, callback);
					return;
				}
			}
			throw new Exception("Путь к элементу неправильный");
		}
		
		/// <summary>
		/// The empty path lists the top-level elements. Every other path, including a one-element
		/// one, is resolved through the first element's sub-source, so the children of [a] are what
		/// a's sub-source returns for the empty path. An element without a sub-source has no
		/// children.
		/// </summary>
		System.Collections.ICollection IOpcDataSource.GetElementChilds(object[] path)
		{
			if (path.Length == 0)
				return ElementsGetter() ?? Array<T>.Empty;
			else
			{
				IOpcDataSource subSource = GetSubSource(path);
				if (subSource != null)
				{
					object[] subPath = PathHlp.GetSubPath(path);
					return subSource.GetElementChilds(subPath);
				}
			}
			return Array<object>.Empty;
		}
		
		/// <summary>
		/// The root has no name (null), a single element is named by NameGetter, and deeper paths
		/// ask the sub-source.
		/// </summary>
		string IOpcDataSource.GetElementName(object[] path)
		{
			if (path.Length == 0)
				return null;
			else if (path.Length == 1)
				return NameGetter(GetElement(path));
			else if (path.Length > 1)
			{
				IOpcDataSource subSource = GetSubSource(path);
				if (subSource != null)
				{
					object[] subPath = PathHlp.GetSubPath(path);
					return subSource.GetElementName(subPath);
				}
			}
			throw new Exception("Путь к элементу неправильный");
		}
		
		ItemProperty[] IOpcDataSource.GetItemProperties(object[] path)
		{
			if (path.Length == 0)
				return Array<ItemProperty>.Empty;
			else if (path.Length == 1)
				return PropertyGetter(GetElement(path));
			else if (path.Length > 1)
			{
				IOpcDataSource subSource = GetSubSource(path);
				if (subSource != null)
				{
					object[] subPath = PathHlp.GetSubPath(path);
					return subSource.GetItemProperties(subPath);
				}
			}
			throw new Exception("Путь к элементу неправильный");
		}
		
		/// <summary>
		/// The root is never an item; for deeper paths the sub-source's IsItem decides.
		/// </summary>
		bool IOpcDataSource.IsItem(object[] path)
		{
			if (path.Length == 0)
				return false;
			else if (path.Length == 1)
				return IsItem_Getter(GetElement(path));
			else if (path.Length > 1)
			{
				IOpcDataSource subSource = GetSubSource(path);
				if (subSource != null)
				{
					object[] subPath = PathHlp.GetSubPath(path);
					return subSource.IsItem(subPath);
				}
			}
			throw new Exception("Путь к элементу неправильный");
		}
		
		/// <summary>
		/// Only path[0] is checked. A null first element fails the is-T test and throws, so null
		/// elements cannot be addressed.
		/// </summary>
		T GetElement(object[] path)
		{
			if (path.Length != 0 && path[0] is T)
				return (T)path[0];
			else throw new Exception("Путь к элементу неправильный");
		}
		
		/// <summary>
		/// Throws through GetElement when path[0] is not a T. Returns null when SubSourceGetter
		/// gives no sub-source, which the callers above treat as an invalid path or as having no
		/// children.
		/// </summary>
		IOpcDataSource GetSubSource(object[] path)
		{
			T item = GetElement(path);
			return SubSourceGetter(item);
		}
		
		/// <summary>
		/// Returns a full path to the named child, or null. At the root, ElementFinder gives a
		/// one-element path. Below the root, the search runs in the first element's sub-source on
		/// the shortened path, and path[0] is put back in front of whatever path
		/// DataSourceHlp.FindChildElementPath returns.
		/// </summary>
		object[] IOpcDataSource_FindChild.FindChild(object[] path, string childName)
		{
			if (path.Length == 0)
			{
				FindResult<T> result = ElementFinder(childName);
				if (result.IsFound)
					return new object[] { result.Result };
			}
			else
			{
				IOpcDataSource subSource = GetSubSource(path);
				if (subSource != null)
				{
					object[] subPath = PathHlp.GetSubPath(path);
					object[] partialChildPath = DataSourceHlp.FindChildElementPath(subSource, subPath, childName);
					if (partialChildPath != null)
						return PathHlp.AddParent(path[0], partialChildPath);
				}
			}
			
			return null;
		}

		public delegate void DaReaderDelegate(T element, AsyncReadCallback callback);
		public delegate void HdaReaderDelegate(T element, DateTime startTime, DateTime endTime, AsyncReadHistoryCallback callback);
	}
	
	/// <summary>
	/// Result of a name lookup; in the default finders, Result holds default(T) whenever IsFound is
	/// false.
	/// </summary>
	public struct FindResult<T>
	{
		public bool IsFound;
		public T Result;
		
		public FindResult(bool isFound, T result)
		{	this.IsFound = isFound;
			this.Result = result;
		}
	}
	
	/// <summary>
	/// Each node is resolved from the last path element alone, and the empty path stands for the
	/// node that RootGetter returns.
	/// </summary>
	public class SimpleTreeDataSource<T> : IOpcDataSource, IOpcDataSource_FindChild
	{
		#region Fields

		private Getter<T> rootGetter;
		private Getter<T[], T> childrenGetter;
		private Getter<string, T> nameGetter;
		private Getter<FindResult<T>, T, string> childFinder;
		private Getter<ItemProperty[], T> propertyGetter;
		private Getter<IOpcDataSource, T> subSourceGetter;
		private Getter<bool, T> isItem_Getter;
		private DaReaderDelegate daReader;
		private HdaReaderDelegate hdaReader;
		
		#endregion
		#region RootGetter

		public Getter<T> RootGetter
		{
			get { return rootGetter ?? RootGetter_Default; }
			set { rootGetter = value; }
		}
		
		/// <summary>
		/// default(T) as the root is null for reference types, and that value is what
		/// ChildrenGetter receives when the top level is listed.
		/// </summary>
		static T RootGetter_Default()
		{ return default(T); }
		
		#endregion
		#region ChildrenGetter

		public Getter<T[], T> ChildrenGetter
		{
			get { return childrenGetter ?? ChildrenGetter_Default; }
			set { childrenGetter = value; }
		}
		
		static T[] ChildrenGetter_Default(T parent)
		{ return Array<T>.Empty; }
		
		#endregion
		#region NameGetter
		
		public Getter<string, T> NameGetter
		{
			get { return nameGetter ?? NameGetter_Default; }
			set { nameGetter = value; }
		}
		
		static string NameGetter_Default(T element)
		{ return Convert.ToString(element); }
		
		#endregion
		#region ChildFinder
		
		public Getter<FindResult<T>, T, string> ChildFinder
		{
			get { return childFinder ?? ChildFinder_Default; }
			set { childFinder = value; }
		}
		
		/// <summary>
		/// The same linear name search as ElementFinder_Default, but over ChildrenGetter(parent); a
		/// null child array counts as empty.
		/// </summary>
		FindResult<T> ChildFinder_Default(T parent, string childName)
		{
			T[] elements = ChildrenGetter(parent) ?? Array<T>.Empty;
			int index = Array.FindIndex(elements, e => NameGetter(e) == childName);
			
			if (index >= 0)
				return new FindResult<T>(true, elements[index]);
			else
				return new FindResult<T>(false, default(T));
		}
		
		#endregion
		#region PropertyGetter
		
		public Getter<ItemProperty[], T> PropertyGetter
		{
			get { return propertyGetter ?? PropertyGetter_Default; }
			set { propertyGetter = value; }
		}
		
		static ItemProperty[] PropertyGetter_Default(T element)
		{ return Array<ItemProperty>.Empty; }
		
		#endregion
		#region SubSourceGetter
		
		public Getter<IOpcDataSource, T> SubSourceGetter
		{
			get { return subSourceGetter ?? SubSourceGetter_Default; }
			set { subSourceGetter = value; }
		}
		
		static IOpcDataSource SubSourceGetter_Default(T element)
		{ return null; }
		
		#endregion
		#region IsItem_Getter
		
		public Getter<bool, T> IsItem_Getter
		{
			get { return isItem_Getter ?? IsItem_Getter_Default; }
			set { isItem_Getter = value; }
		}
		
		bool IsItem_Getter_Default(T element)
		{ return (daReader != null) || (hdaReader != null); }
		
		#endregion
		#region DaReader
		
		public DaReaderDelegate DaReader
		{
			get { return daReader ?? DaReader_Default; }
			set { daReader = value; }
		}
		
		static void DaReader_Default(T element, AsyncReadCallback callback)
		{ throw new NotImplementedException(); }
		
		#endregion
		#region HdaReader
		
		public HdaReaderDelegate HdaReader
		{
			get { return hdaReader ?? HdaReader_Default; }
			set { hdaReader = value; }
		}
		
		static void HdaReader_Default(T element, DateTime startTime, DateTime endTime, AsyncReadHistoryCallback callback)
		{ throw new NotImplementedException(); }
		
		#endregion
		
		/// <summary>
		/// The empty path (the root) cannot be read. For any other path, only the last node is
		/// passed to DaReader, and the earlier nodes are not checked.
		/// </summary>
		void IOpcDataSource.AsyncRead(object[] path, AsyncReadCallback callback)
		{
			if (path.Length == 0)
				throw new InvalidOperationException();
			
			DaReader(GetElement(path), callback);
		}
		
		void IOpcDataSource.AsyncReadHistory(object[] path, DateTime startTime, DateTime endTime, AsyncReadHistoryCallback callback)
		{
			if (path.Length == 0)
				throw new InvalidOperationException();
			
			HdaReader(GetElement(path), startTime, endTime, callback);
		}
		
		/// <summary>
		/// For the empty path, GetElement returns RootGetter's node, so the top level shown is
		/// ChildrenGetter(root).
		/// </summary>
		System.Collections.ICollection IOpcDataSource.GetElementChilds(object[] path)
		{
			T element = GetElement(path);
			return ChildrenGetter(element) ?? Array<T>.Empty;
		}
		
		string IOpcDataSource.GetElementName(object[] path)
		{
			if (path.Length == 0)
				return null;
			else return NameGetter(GetElement(path));
		}
		
		ItemProperty[] IOpcDataSource.GetItemProperties(object[] path)
		{
			if (path.Length == 0)
				return Array<ItemProperty>.Empty;
			else return PropertyGetter(GetElement(path));
		}
		
		bool IOpcDataSource.IsItem(object[] path)
		{
			if (path.Length == 0)
				return false;
			else return IsItem_Getter(GetElement(path));
		}
		
		/// <summary>
		/// Example: path [r, a, b] resolves to b; if b is not a T, or is null, an exception is
		/// thrown.
		/// </summary>
		T GetElement(object[] path)
		{
			if (path.Length == 0)
				return RootGetter();
			
			object element_ = path[path.Length - 1];
			if (element_ is T)
				return (T)element_;
			else throw new Exception("Путь к элементу неправильный");
		}
		
		/// <summary>
		/// The found child is appended to the given path, so [a] plus child c gives [a, c]. For the
		/// empty path the result is [c], whose last element then resolves to c.
		/// </summary>
		object[] IOpcDataSource_FindChild.FindChild(object[] path, string childName)
		{
			T element = GetElement(path);
			FindResult<T> result = ChildFinder(element, childName);
			if (result.IsFound)
				return PathHlp.AddChild(path, result.Result);
			else return null;
		}
		
		public delegate void DaReaderDelegate(T element, AsyncReadCallback callback);
		public delegate void HdaReaderDelegate(T element, DateTime startTime, DateTime endTime, AsyncReadHistoryCallback callback);
	}
}
