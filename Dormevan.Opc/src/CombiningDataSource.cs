/*
 * Merges several data sources into one browse tree under a shared root. At the root, each source's
 * top-level nodes are wrapped as KeyValuePair(source, node). In deeper paths that pair is the
 * first element, and it is unwrapped to pick the source and rebuild the path that source
 * understands. The source list comes from a getter that is evaluated on every access, so the set
 * of sources can change between calls. FindChild wraps results the same way, so paths it returns
 * can be passed straight back into the other methods.
 */
using System;
using System.Collections.Generic;
using TorteBex.Library;
using System.Collections;

namespace Dormevan.Opc
{
	public class CombiningDataSource : IOpcDataSource, IOpcDataSource_FindChild
	{
		/// <summary>
		/// Invoked on every access rather than cached, so each call sees the getter's current list
		/// of sources.
		/// </summary>
		private Getter<IOpcDataSource[]> dataSourcesGetter;

		public CombiningDataSource(params IOpcDataSource[] dataSources)
		{
			// Captures the array as given; if it is null, the dataSources property below turns
			// that into an empty list.
			this.dataSourcesGetter = delegate() { return dataSources; };
		}
		public CombiningDataSource(Getter<IOpcDataSource[]> dataSourcesGetter)
		{
			this.dataSourcesGetter = dataSourcesGetter;
		}

		public Getter<IOpcDataSource[]> DataSourcesGetter
		{
			get
			{
				// When no getter is set, hands out a getter that reports no sources rather than
				// null.
				return dataSourcesGetter ?? delegate() { return Array<IOpcDataSource>.Empty; };
			}
			set
			{
				dataSourcesGetter = value;
			}
		}

		private IOpcDataSource[] dataSources
		{
			get
			{
				// A getter that returns null is treated as having no sources.
				return dataSourcesGetter() ?? Array<IOpcDataSource>.Empty;
			}
		}

		#region IOpcDataSource Members

		void IOpcDataSource.AsyncRead(object[] path, AsyncReadCallback callback)
		{
			// The root is only a container with no value, so reads need a path whose first element
			// is a wrapped (source, node) pair.
			if (path.Length == 0)
				throw new InvalidOperationException();
			var dataSource = GetDataSource(path);
			var localPath = GetLocalPath(path);
			dataSource.AsyncRead(localPath, callback);
		}

		void IOpcDataSource.AsyncReadHistory(object[] path, DateTime startTime, DateTime endTime, AsyncReadHistoryCallback callback)
		{
			if (path.Length == 0)
				throw new InvalidOperationException();
			var dataSource = GetDataSource(path);
			var localPath = GetLocalPath(path);
			dataSource.AsyncReadHistory(localPath, startTime, endTime, callback);
		}

		ICollection IOpcDataSource.GetElementChilds(object[] path)
		{
			if (path.Length == 0)
			{
				// Example: source A with nodes a1 and a2, and source B with node b1, give [(A,a1),
				// (A,a2), (B,b1)]; each pair becomes element 0 of deeper paths.
				var result = new ArrayList();
				foreach (var dataSource in dataSources)
					foreach (var node in dataSource.GetElementChilds(Array<object>.Empty))
						result.Add(new KeyValuePair<IOpcDataSource, object>(dataSource, node));
				return result;
			}
			var dataSource2 = GetDataSource(path);
			var localPath = GetLocalPath(path);
			return dataSource2.GetElementChilds(localPath);
		}

		string IOpcDataSource.GetElementName(object[] path)
		{
			// The merged root has no name of its own.
			if (path.Length == 0)
				return null;
			var dataSource = GetDataSource(path);
			var localPath = GetLocalPath(path);
			return dataSource.GetElementName(localPath);
		}

		ItemProperty[] IOpcDataSource.GetItemProperties(object[] path)
		{
			if (path.Length == 0)
				return Array<ItemProperty>.Empty;
			var dataSource = GetDataSource(path);
			var localPath = GetLocalPath(path);
			return dataSource.GetItemProperties(localPath);
		}

		bool IOpcDataSource.IsItem(object[] path)
		{
			if (path.Length == 0)
				return false;
			var dataSource = GetDataSource(path);
			var localPath = GetLocalPath(path);
			return dataSource.IsItem(localPath);
		}

		private static IOpcDataSource GetDataSource(object[] path)
		{
			// path[0] must be a pair produced by GetElementChilds or FindChild; any other object
			// makes the unboxing cast throw InvalidCastException.
			return ((KeyValuePair<IOpcDataSource, object>)path[0]).Key;
		}

		private static object[] GetLocalPath(object[] outerPath)
		{
			var dataSourceAndFirstNode = (KeyValuePair<IOpcDataSource, object>)outerPath[0];
			// Keeps the same length and unwraps only element 0, e.g. [(A,a1), x, y] becomes [a1,
			// x, y].
			object[] localPath = new object[outerPath.Length];
			localPath[0] = dataSourceAndFirstNode.Value;
			Array.Copy(outerPath, 1, localPath, 1, outerPath.Length - 1);
			return localPath;
		}
		private static object[] GetOuterPath(IOpcDataSource dataSource, object[] localPath)
		{
			// Inverse of GetLocalPath: [a1, x] from source A becomes [(A,a1), x]; localPath must
			// be non-empty because element 0 is read.
			object[] outerPath = new object[localPath.Length];
			outerPath[0] = new KeyValuePair<IOpcDataSource, object>(dataSource, localPath[0]);
			Array.Copy(localPath, 1, outerPath, 1, localPath.Length - 1);
			return outerPath;
		}
		#endregion

		#region IOpcDataSource_FindChild Members

		object[] IOpcDataSource_FindChild.FindChild(object[] path, string childName)
		{
			if (path.Length == 0)
			{
				// Sources are tried in list order, so when several sources have a top-level child
				// with this name, the first one wins.
				foreach (var source in dataSources)
				{
					// Uses the source's own FindChild if it provides one; otherwise it scans the
					// source's children by name.
					var childPath = DataSourceHlp.FindChildElementPath(source, Array<object>.Empty, childName);
					if (childPath != null)
						return new object[] { new KeyValuePair<IOpcDataSource, object>(source, childPath[0]) };
				}
				return null;
			}
			else
			{
				var source = GetDataSource(path);
				var localPath = GetLocalPath(path);
				object[] localChildPath = DataSourceHlp.FindChildElementPath(source, localPath, childName);
				if (localChildPath == null)
					return null;
				// Re-wraps the found path so the caller can keep using it against this combined
				// source.
				return GetOuterPath(source, localChildPath);
			}
		}

		#endregion
	}
}
