/*
 * Server-side advise that forwards queued history values to a client through a SendDataDelegate.
 * Values arrive through the base class's OnDataChange. With directSend they are sent at once on
 * the calling thread; otherwise the advise is put on the server state's send queue, and the worker
 * thread later calls ProcessSend. ProcessSend drains the queue and retries failed sends after a
 * delay; once failures have lasted more than five minutes, it lets the exception escape so the
 * server state cancels the advise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorteBex.Library;

namespace Dormevan.Opc {
	class HdaServerItemAdvising : BaseHdaItemAdvising {
		private readonly SendDataDelegate sendData;
		internal bool directSend;
		private readonly int transactionId;
		private readonly int cancelHandle;
		private DateTime lastReadTime = DateTime.MinValue;
		private DateTime nextSendTime = DateTime.MinValue;
		private bool isAnswerWaiting;

		internal HdaServerItemAdvising(HdaServerState server, HdaItem item, SendDataDelegate sendData, int transactionId, int cancelHandle, DateTime startTime, TimeSpan updateInterval, bool directSend)
			: base(server, item, startTime, updateInterval, 0, false) {
			this.sendData = sendData;
			this.transactionId = transactionId;
			this.cancelHandle = cancelHandle;
			this.directSend = directSend;
		}

		public override int TransactionId {
			get { return transactionId; }
		}

		public override int CancelHandle {
			get { return cancelHandle; }
		}

		public override void OnDataQueued() {
			if (directSend) {
				OpcValue[] valuesToSend;
				lock (locker) {
					valuesToSend = values.ToArray();
					values.Clear();
				}
				Send(valuesToSend, null);
			} else
				server.EnqueueSend(this);
			lock (locker)
				isAnswerWaiting = false;
		}

		DateTime? failSend_StartTime;

		/// <summary>
		/// Returns early while a retry delay or invalid-item delay is running. Failure example: a
		/// first failure at 10:00 records the start, puts the values back at the front of the queue
		/// and retries at 10:01. A failure at 10:06 is past 10:00 plus five minutes, so the
		/// exception is rethrown.
		/// </summary>
		public override void ProcessSend() {
			if (DateTime.UtcNow < nextSendTime)
				return;
			OpcValue[] valuesToSend;
			lock (locker) {
				if (isAnswerWaiting)
					return;
				valuesToSend = values.ToArray();
				values.Clear();
			}

			if (valuesToSend.Length > 0)
				try {
					Send(valuesToSend, null);
					failSend_StartTime = null;
				} catch (Exception x) {
					if (failSend_StartTime == null)
						failSend_StartTime = DateTime.UtcNow;
					else if (failSend_StartTime.Value.AddMinutes(5) < DateTime.UtcNow)
						throw;
					lock (locker)
						values.InsertRange(0, valuesToSend);
					nextSendTime = DateTime.UtcNow.AddMinutes(1);
					TraceHlp2.WriteException(new Exception(string.Format("Advise: Клиент {0}: Не получилось по подписке {1} на item '{2}' отправить {3} данных. Следующая попытка в {4:T}", server.DisplayClientName, CancelHandle, Item.ItemId, valuesToSend.Length, nextSendTime.ToLocalTime()), x));
				}
			else if (!Item.IsValid)
				try {
					Send(Array<OpcValue>.Empty, OpcExceptions.InvalidItem(Item.ItemId));
					failSend_StartTime = null;
					nextSendTime = DateTime.UtcNow.AddMinutes(5);
				} catch (Exception x) {
					if (failSend_StartTime == null)
						failSend_StartTime = DateTime.UtcNow;
					else if (failSend_StartTime.Value.AddMinutes(5) < DateTime.UtcNow)
						throw;
					lock (locker)
						values.InsertRange(0, valuesToSend);
					nextSendTime = DateTime.UtcNow.AddMinutes(1);
					TraceHlp2.WriteException(new Exception(string.Format("Advise: Клиент {0}: Не получилось по подписке {1} на item '{2}' уведомить клиента о невалидном item-е. Следующая попытка в {3:T}", server.DisplayClientName, CancelHandle, Item.ItemId, nextSendTime.ToLocalTime()), x));
				}
		}

		/// <summary>
		/// Diagnostics are updated only when the delegate returns without throwing.
		/// </summary>
		private void Send(OpcValue[] valuesToSend, Exception error) {
			sendData(valuesToSend, error);
			UpdateDiagnosticsOnSend(valuesToSend, error);
		}
	}
}
