/*
 * Abstract shape of one item's history-data subscription. It declares client-visible settings such
 * as start time and update interval, delivery counters and queue sizes, OnDataChange for incoming
 * values or an error, and ProcessSend; derived classes supply all of the state.
 */
using System;
using System.Security.Permissions;
using System.Xml.Serialization;
using TorteBex.Library;

namespace Dormevan.Opc
{
	public abstract class HdaItemAdvising
	{
		/// <summary>
		/// Reads through the abstract Item, so it needs Item to be non-null.
		/// </summary>
		public object ItemHandle {
			get { return Item.ItemHandle; }
		}
		
		#region Поля и свойства, видимые клиенту
		
		public abstract int TransactionId { get; }
		public abstract int CancelHandle { get; }
		public abstract HdaItem Item { get; }
		public abstract DateTime StartTime { get; }
		public abstract TimeSpan UpdateInterval { get; }
		
		#region Tag

		public abstract object Tag { get; set; }
		
		#endregion
		
		#endregion
		#region Внутренние поля и свойства
		
		public abstract DateTime CreateTime { get; }
		public abstract DateTime? LastCallbackTime { get; }
		public abstract DateTime LastStartTime { get; }
		public abstract int NumValuesReturned { get; }
		public abstract DateTime? LastReturnedValueTime { get; }
		public abstract OpcValue LastReturnedValue { get; }
		
		public abstract void OnDataChange(OpcValue[] values, Exception error);

		public abstract int QueueMaxSize { get; }
		public abstract int NumValuesInQueue { get; }

		#endregion
		#region Методы
		
		public abstract void ProcessSend();
		
		#endregion
	}
}
