/*
 * Converts between element paths (object arrays) and colon-separated full names, finds children,
 * collects properties and escapes names. A full name is built by asking the source for the name of
 * each path prefix. Resolving a full name splits it and walks down one child at a time through
 * FindChildElementPath, which uses the source's own FindChild when one is available and otherwise
 * scans children by name. Property browsing recurses through children, with a cap on how many
 * children it visits at each level. EscapeName and UnescapeName are inverses, so names that
 * contain the separator survive a round trip.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TorteBex.Library;

namespace Dormevan.Opc
{
	public static class DataSourceHlp
	{
		/// <summary>
		/// Разделитель пути в полном имени элемента.
		/// Для жесткого ограничения разделителя используйте метод <see cref="GetFullName_WithEscape"/>.
		/// Для преодоления ограничения на разделитель используйте методы <see cref="GetFullName_WithEscape"/>, <see cref="FindPath_WithUnescape"/>, <see cref="EscapeName"/>, <see cref="UnescapeName"/>.
		/// </summary>
		public const char PathSeparator = ':';
		/// <summary>
		/// Символ, используемый для замены <see cref="PathSeparator"/> в полном имени элемента.
		/// Используется в <see cref="GetFullName_WithEscape"/> и <see cref="UnescapeName"/>.
		/// </summary>
		public const char PathSeparatorSubstitutionChar = ';';
		/// <summary>
		/// The escape character that EscapeName inserts and UnescapeName strips.
		/// </summary>
		public const char PathSeparatorEscapeChar = '\\';

		public static string GetFullName_WithEscape(IOpcDataSource dataSource, object[] path, char pathSeparator, Getter<string, string> escaper)
		{
			var elementNames = new string[path.Length];
			for (int i = 0; i < path.Length; i++)
			{
				// Each prefix is asked for separately: for the path [a,b,c] the queries are [a],
				// [a,b] and [a,b,c].
				var elementName = dataSource.GetElementName(GetRange(path, 0, i + 1)); // path[0..i]
				elementNames[i] = escaper(elementName);
			}
			return string.Join(pathSeparator.ToString(), elementNames);

		}
		public static object[] FindChildElementPath(IOpcDataSource dataSource, object[] path, string childName)
		{
			var findChild = ServiceProviderHlp.GetService<IOpcDataSource_FindChild>(dataSource);
			if (findChild != null)
				return findChild.FindChild(path, childName);
			// Linear scan; the first child whose name matches is returned.
			foreach (var childPath in dataSource.GetElementChilds(path))
			{
				var childNodePath = PathHlp.AddChild(path, childPath);
				if (dataSource.GetElementName(childNodePath) == childName)
					return childNodePath;
			}
			return null;
		}
		public static object[] FindPath_WithUnescape(IOpcDataSource dataSource, string fullName, char pathSeparator, Getter<string, string> unescaper)
		{
			object[] path = Array<object>.Empty;
			// A null or empty name resolves to the root, which is an empty path, not to null.
			if (string.IsNullOrEmpty(fullName))
				return path;
			// Example: "A:B" resolves A under the root and then B under A; if any piece is not
			// found, the whole result is null.
			foreach (var escapedPiece in fullName.Split(pathSeparator))
			{
				var piece = unescaper(escapedPiece);
				object[] newPath = FindChildElementPath(dataSource, path, piece);
				if (newPath == null)
					return null;
				path = newPath;
			}
			return path;
		}
		public static object[] AddToPath(object[] path, object child)
		{
			return PathHlp.AddChild(path, child);
		}
		public static object[] GetParentPath(object[] path)
		{
			// The parent of the root is the root itself.
			if (path.Length == 0)
				return path;
			return GetRange(path, 0, path.Length - 1);
		}
		private static object[] GetRange(object[] array, int startIndex, int count)
		{
			var result = new object[count];
			Array.Copy(array, startIndex, result, 0, count);
			return result;
		}
		public static Dictionary<int, ItemProperty> BrowseAllProperties(IOpcDataSource dataSource, object[] path)
		{
			var result = new Dictionary<int, ItemProperty>();
			BrowsePropertiesRecursive(dataSource, path, result);
			return result;
		}
		private static void BrowsePropertiesRecursive(IOpcDataSource dataSource, object[] path, IDictionary<int, ItemProperty> propertyIndex)
		{
			int count = 0;
			foreach (var childPath in dataSource.GetElementChilds(path))
			{
				// count++ compares the old value, so at most 11 children are processed at each
				// level; depth is not limited.
				if (count++ > 10)
					return;
				var childNodePath = PathHlp.AddChild(path, childPath);
				// Descendants are processed first, so when a property id repeats, the child's own
				// property overwrites values from deeper nodes.
				BrowsePropertiesRecursive(dataSource, childNodePath, propertyIndex);
				var properties = dataSource.GetItemProperties(childNodePath);
				foreach (var property in properties)
					propertyIndex[property.PropertyId] = property;
			}
		}

		public static Dictionary<int, ItemProperty> BrowseAllProperties(IOpcBrowser browser, object node)
		{
			var result = new Dictionary<int, ItemProperty>();
			BrowsePropertiesRecursive(browser, node, result);
			return result;
		}
		private static void BrowsePropertiesRecursive(IOpcBrowser browser, object node, IDictionary<int, ItemProperty> propertyIndex)
		{
			int count = 0;
			foreach (var childNode in browser.GetNodeChildren(node))
			{
				if (count++ > 10)
					return;
				BrowsePropertiesRecursive(browser, childNode, propertyIndex);
				// Non-item nodes add no properties but their subtrees are still searched.
				if (!browser.IsItem(childNode))
					continue;
				var properties = browser.GetItemProperties(childNode);
				foreach (var property in properties)
					propertyIndex[property.PropertyId] = property;
			}
		}

		/// <summary>
		/// Заменяет в имени элемента разделитель и символ-заменитель разделителя
		/// </summary>
		/// <param name="name">Имя элемента</param>
		/// <param name="separatorChar">Символ-разделитель, заменяемый в экранированном имени элемента</param>
		/// <param name="separatorSubstitutionChar">Символ-заменитель разделителя</param>
		/// <param name="escapeChar">Символ для экранирования символов разделителя и символа-заменителя разделителя</param>
		public static string EscapeName(string name, char separatorChar, char separatorSubstitutionChar, char escapeChar)
		{
			// The escape character is escaped first so the escapes added next are not doubled.
			// Example with ':', ';' and '\': "a;b:c" becomes "a\;b:c", then "a\;b;c".
			return
				EscapeChar(EscapeChar(name, escapeChar, escapeChar), separatorSubstitutionChar, escapeChar)
				.Replace(separatorChar, separatorSubstitutionChar)
				;
		}

		private static string EscapeChar(string str, char c, char escapeChar)
		{
			return str.Replace(c.ToString(), escapeChar.ToString() + c);
		}

		public static string UnescapeName(string name, char separatorChar, char separatorSubstitutionChar, char escapeChar)
		{
			StringBuilder result = new StringBuilder(name);
			// Removing an escape character shifts the next character to position i, and i++ then
			// skips it, so that character is kept literally. Example: "a\;b;c" becomes "a;b:c".
			for (int i = 0; i < result.Length; i++)
				if (result[i] == escapeChar)
					result.Remove(i, 1);
				else if (result[i] == separatorSubstitutionChar)
					result[i] = separatorChar;
			return result.ToString();
		}
	}
}
