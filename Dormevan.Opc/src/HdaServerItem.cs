/*
 * Describes an item a client has added to an HDA server: its client and server handles, the data
 * source's item handle, and a validity flag that can be cleared while advises still refer to the
 * item. GetHdaServerItem picks between the two implementations. The choice depends on whether the
 * data source can resolve item ids from handles. When it can, the optimized variant asks the
 * source each time ItemId is read instead of storing the string.
 */
using System;

namespace Dormevan.Opc {
	public abstract class HdaItem {
		public abstract int ClientHandle { get; }
		internal abstract string ClientHandleString { get; }
		/// <summary>
		/// The setter is internal, so the server handle is assigned from inside the assembly after
		/// creation.
		/// </summary>
		public abstract int ServerHandle { get; internal set; }
		public abstract string ItemId { get; }
		public abstract object ItemHandle { get; }
		public abstract bool IsValid { get; set; }
	}

	public class HdaServerItem : HdaItem {
		private readonly int clientHandle;
		private int serverHandle;
		private readonly object itemHandle;
		private readonly string itemId;
		/// <summary>
		/// Volatile so a change made on one thread is seen by advise code that reads it on another.
		/// </summary>
		private volatile bool isValid = true;

		public HdaServerItem(int clientHandle, string itemId, object itemHandle) {
			this.clientHandle = clientHandle;
			this.itemHandle = itemHandle;
			this.itemId = itemId;
		}

		public override int ClientHandle {
			get { return clientHandle; }
		}

		public override int ServerHandle {
			get { return serverHandle; }
			internal set { serverHandle = value; }
		}

		internal override string ClientHandleString {
			get { return clientHandle.ToString(); }
		}

		public override object ItemHandle {
			get { return itemHandle; }
		}

		public override string ItemId {
			get { return itemId; }
		}

		public override bool IsValid {
			get { return isValid; }
			set { isValid = value; }
		}

		/// <summary>
		/// When the data source implements IOpcDataSource2_GetItemId, the itemId argument is
		/// ignored and the id is looked up from itemHandle on every access.
		/// </summary>
		public static HdaItem GetHdaServerItem(int clientHandle, object itemHandle, string itemId, IOpcDataSource2 dataSource) {
			var itemIdGetter = dataSource as IOpcDataSource2_GetItemId;
			return
				itemIdGetter != null
					? (HdaItem)new HdaServerItemOptimized(clientHandle, itemHandle, itemIdGetter)
					: new HdaServerItem(clientHandle, itemId, itemHandle)
					;
		}
	}

	class HdaServerItemOptimized : HdaItem {
		private readonly int clientHandle;
		private int serverHandle;
		private readonly object itemHandle;
		private readonly IOpcDataSource2_GetItemId itemIdGetter;
		private volatile bool isValid = true;


		public HdaServerItemOptimized(int clientHandle, object itemHandle, IOpcDataSource2_GetItemId itemIdGetter) {
			this.clientHandle = clientHandle;
			this.itemHandle = itemHandle;
			this.itemIdGetter = itemIdGetter;
		}

		public override int ClientHandle {
			get { return clientHandle; }
		}

		public override int ServerHandle {
			get { return serverHandle; }
			internal set { serverHandle = value; }
		}

		internal override string ClientHandleString {
			get { return clientHandle.ToString(); }
		}

		public override object ItemHandle {
			get { return itemHandle; }
		}

		public override string ItemId {
			get { return GetItemId(); }
		}

		public override bool IsValid {
			get { return isValid; }
			set { isValid = value; }
		}

		/// <summary>
		/// Does not throw: a missing getter yields "&lt;no info&gt;" and any lookup failure yields
		/// "&lt;error&gt;", so callers such as trace messages get a marker string instead of an
		/// exception.
		/// </summary>
		string GetItemId() {
			if (itemIdGetter == null)
				return "<no info>";
			else
				try {
					return itemIdGetter.GetItemId(itemHandle);
				} catch (Exception) {
					return "<error>";
				}
		}
	}
}
