/*
 * Puts one source under a single root node named groupName. Paths start with the group name, which
 * is stripped before the call is forwarded to the inner source. FindChild adds it back in front,
 * so the two path forms round-trip.
 */
using System;
using System.Collections.Generic;
using TorteBex.Library;
using System.Collections;

namespace Dormevan.Opc
{
	public class GroupDataSource : IOpcDataSource, IOpcDataSource_FindChild
	{
		private string groupName;
		private IOpcDataSource subDataSource;

		public GroupDataSource(string groupName, IOpcDataSource subDataSource)
		{
			this.groupName = groupName;
			this.subDataSource = subDataSource;
		}

		#region IOpcDataSource Members

		void IOpcDataSource.AsyncRead(object[] path, AsyncReadCallback callback)
		{
			// A path of length 1 is the group node itself, which is not readable.
			if (path.Length <= 1)
				throw new InvalidOperationException();
			subDataSource.AsyncRead(PathHlp.GetSubPath(path), callback);
		}

		void IOpcDataSource.AsyncReadHistory(object[] path, DateTime startTime, DateTime endTime, AsyncReadHistoryCallback callback)
		{
			if (path.Length <= 1)
				throw new InvalidOperationException();
			subDataSource.AsyncReadHistory(PathHlp.GetSubPath(path), startTime, endTime, callback);
		}

		ICollection IOpcDataSource.GetElementChilds(object[] path)
		{
			if (path.Length == 0)
				return new object[] { groupName };
			// The first element is not checked against groupName; any one-element path lists the
			// inner source's root children.
			return subDataSource.GetElementChilds(PathHlp.GetSubPath(path));
		}

		string IOpcDataSource.GetElementName(object[] path)
		{
			if (path.Length == 0)
				return null;
			if (path.Length == 1)
				return groupName;
			return subDataSource.GetElementName(PathHlp.GetSubPath(path));
		}

		ItemProperty[] IOpcDataSource.GetItemProperties(object[] path)
		{
			if (path.Length <= 1)
				return Array<ItemProperty>.Empty;
			return subDataSource.GetItemProperties(PathHlp.GetSubPath(path));
		}

		bool IOpcDataSource.IsItem(object[] path)
		{
			if (path.Length <= 1)
				return false;
			return subDataSource.IsItem(PathHlp.GetSubPath(path));
		}

		#endregion

		#region IOpcDataSource_FindChild Members

		object[] IOpcDataSource_FindChild.FindChild(object[] path, string childName)
		{
			if (path.Length == 0)
			{
				// At the root, only the group name itself matches.
				if (childName == groupName)
					return new object[] { groupName };
			}
			else
			{
				var subChildPath = DataSourceHlp.FindChildElementPath(subDataSource, PathHlp.GetSubPath(path), childName);
				if (subChildPath != null)
					return PathHlp.AddParent(groupName, subChildPath);
			}
			return null;
		}

		#endregion
	}
}
