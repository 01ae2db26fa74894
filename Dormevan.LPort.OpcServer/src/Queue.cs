/*
 * Runs one named request queue for LPort devices. Requests are grouped per device in a
 * weighted-priority grouping queue, and background workers, one per channel in the pool or none
 * without a valid license, take a device group, capture a channel, connect, and serve that
 * device's queued requests in one session. Callers keep the queue in step with the wanted requests
 * through SynchronizeRequestsWithQueue, which keeps each request's token under requestsLocker so
 * stale requests can be withdrawn and finished ones forgotten. In a session, config, DA and HDA
 * reads, subscriptions, writes and clock adjustment run in a fixed order. When the pool is an AT
 * modem pool used for calls, workers instead answer incoming rings and parse SOS packets pushed by
 * devices over LAPB.
 */
using C5;
using Dormevan.LPort.OpcServer.Diagnostics;
using TorteBex.Library;
using Dormevan.LPort.OpcServer.Util;
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using Dormevan.LPort.Remote;
using Dormevan.LPort.Trf;
using Dormevan.Opc.Util;
using Dormevan.LPort.Channels;
using Dormevan.Opc;
using Dormevan.AtModem;
using Dormevan.IO.Lapb;
using Dormevan.LPort.Protocol;
using System.Net.Sockets;
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;
using Dormevan.ModemManagement.Interface;

using ConfigReadRequest = Dormevan.LPort.OpcServer.ConfigReadRequest;
using ModemUsageKind = Dormevan.LPort.OpcServer.Interface.ModemUsageKind;

namespace Dormevan.LPort.OpcServer
{
	using IGroupCapture = Dormevan.LPort.OpcServer.Util.IGroupCapture<LPortDeviceState, Request>;

	class Queue
	{
		/// <summary>
		/// Used in the worker thread names and in the queue.{name}.log dump path, so two queues
		/// with the same name would write the same dump file.
		/// </summary>
		public readonly string QueueName;
		public readonly IChannelPool ChannelPool;
        private LPortDataSource core;

		private GroupingQueue<Request, LPortDeviceState, Priority> groupingQueue;

		/// <summary>
		/// While device.ConnectCancelCount_InARow is below this, a ChannelProblemException is
		/// treated as a passing channel fault; from this count on it becomes a session error
		/// reported on the device, its requests and its subscriptions. Example: a count of 29 still
		/// counts as a channel fault, a count of 30 does not.
		/// </summary>
		private const int MaxChannelProblemsErrorsPerDevice = 30;

		/// <summary>
		/// HRESULT put into the COMException given to HDA read and DA write requests whose item the
		/// device rejects; unchecked is needed because the hex literal is above int.MaxValue.
		/// </summary>
		internal const int InvalidItemIdErrorCode = unchecked((int)0xC0040010);

		public Queue(LPortDataSource core, string queueName, IChannelPool channelPool)
		{
			this.core = core;
			this.QueueName = queueName;
			this.ChannelPool = channelPool;
			InitializeQueue();
		}

        private void InitializeQueue()
		{
            // Every user, DA and HDA priority gets weight 5 and Config gets weight 1, a fifth of
            // each other priority; how the weights turn into dequeue order is decided by
            // WeighingBalancer.
            var priorityWeights = new[]
			{
				new{ Priority = Priority.User, Weight = 5 },
				new{ Priority = Priority.DaRequest, Weight = 5 },
				new{ Priority = Priority.DaAdvise, Weight = 5 },
				new{ Priority = Priority.HdaRequest, Weight = 5 },
				new{ Priority = Priority.HdaAdvise, Weight = 5 },
				new{ Priority = Priority.Config, Weight = 1 },
			};
			// The anonymous pairs above only make the table readable; the balancer takes them as a
			// KeyValuePair array.
			var balancer = new WeighingBalancer<Priority>(
				priorityWeights.Select(pair => new KeyValuePair<Priority, int>(pair.Priority, pair.Weight)).ToArray()
			);
			groupingQueue = new GroupingQueue<Request, LPortDeviceState, Priority>(balancer);
		}

		/// <summary>
		/// Guards both token maps below; the grouping queue itself is never called while this lock
		/// is held.
		/// </summary>
		private object requestsLocker = new object();
		/// <summary>
		/// Tokens of requests added through the overload that takes no device, keyed by the request
		/// itself, so Request equality decides what counts as the same request.
		/// </summary>
		private Dictionary<Request, IRequestToken> requestTokens = new Dictionary<Request, IRequestToken>();
		/// <summary>
		/// Tokens of requests added through the per-device overload, keyed by device Id and then by
		/// request; a device entry is dropped once it holds no tokens.
		/// </summary>
		private Dictionary<Guid, Dictionary<Request, IRequestToken>> requestTokens_ByDevice = new Dictionary<Guid, Dictionary<Request, IRequestToken>>();

		/// <summary>
		/// Groups the request under its device with its own priority; the returned token is what
		/// RemoveRequests takes to withdraw it later. Requests enqueued here directly, such as the
		/// user config read after a write, get no token entry.
		/// </summary>
		public IRequestToken Enqueue(Request request)
		{
			return groupingQueue.Enqueue(request.Device, request, request.Priority);
		}

		public int? GetQueuePosition(LPortDeviceState device)
		{
			return groupingQueue.GetQueuePosition(device);
		}

		public Dictionary<LPortDeviceState, int> GetAllQueuePositions()
		{
			return groupingQueue.GetAllQueuePositions();
		}

		/// <summary>
		/// Makes the tracked set equal to the given requests. Example: tracked {A, B}, given {B,
		/// C}: the copy starts as {A, B}, B is struck from it as still wanted, C is new; A is left
		/// stale, so it leaves requestTokens and its token goes to RemoveRequests, then C is
		/// enqueued and its token stored.
		/// </summary>
		public void SynchronizeRequestsWithQueue(IEnumerable<Request> requests)
		{
			var newRequests = new List<Request>();
			var removedTokens = new List<IRequestToken>();

			lock (requestsLocker)
			{
				// Works on a copy so that striking still-wanted requests does not touch the
				// tracked map; only the leftovers are removed from it.
				var staleTokens = new Dictionary<Request, IRequestToken>(requestTokens);
				foreach (var request in requests)
					if (!staleTokens.ContainsKey(request))
						newRequests.Add(request);
					else
						staleTokens.Remove(request);

				foreach (var pair in staleTokens)
				{
					requestTokens.Remove(pair.Key);
					removedTokens.Add(pair.Value);
				}
			}

			// Withdrawal and enqueueing happen outside requestsLocker, and the lock is taken again
			// to store the new tokens.
			groupingQueue.RemoveRequests(removedTokens.ToArray());

			var enqueuedRequests = newRequests.Select(request => new { Request = request, Token = Enqueue(request) }).ToArray();

			lock (requestsLocker)
			{
				foreach (var data in enqueuedRequests)
					requestTokens.Add(data.Request, data.Token);
			}
		}

		/// <summary>
		/// Same matching as the overload above, but limited to one device's tokens, so requests of
		/// other devices are neither withdrawn nor re-added.
		/// </summary>
		public void SynchronizeRequestsWithQueue(LPortDeviceState device, IEnumerable<Request> requests)
		{
			var newRequests = new List<Request>();
			var removedTokens = new List<IRequestToken>();

			lock (requestsLocker)
			{
				var existed = requestTokens_ByDevice.FindObject(device.Id).OrEmpty();
				var staleTokens = new Dictionary<Request, IRequestToken>(existed);
				foreach (var request in requests)
					if (!staleTokens.ContainsKey(request))
						newRequests.Add(request);
					else
						staleTokens.Remove(request);

				foreach (var pair in staleTokens)
				{
					existed.Remove(pair.Key);
					removedTokens.Add(pair.Value);
				}
                
                // Removing the device entry here keeps the map free of devices with no tracked
                // requests; the entry is built again below when new requests arrive.
                if (existed.Count == 0)
                    requestTokens_ByDevice.Remove(device.Id);
			}

			groupingQueue.RemoveRequests(removedTokens.ToArray());

			var enqueuedRequests = newRequests.Select(request => new { Request = request, Token = Enqueue(request) }).ToArray();

			// The lock is taken again only when something was enqueued, and the entry is looked up
			// afresh because it may have been removed above or never existed.
			if (enqueuedRequests.Length > 0)
				lock (requestsLocker)
				{
					var existed = requestTokens_ByDevice.FindObject(device.Id);
					if (existed == null)
					{
						existed = new Dictionary<Request, IRequestToken>();
						requestTokens_ByDevice.Add(device.Id, existed);
					}
					foreach (var data in enqueuedRequests)
						existed.Add(data.Request, data.Token);
				}
		}

		private DateTime lastLogQueueTime = DateTime.MinValue;

		/// <summary>
		/// Dumps the queue text to a file at most once per two seconds. The time is stored before
		/// writing, so a failed write also counts, and write errors are traced instead of thrown.
		/// </summary>
		public void LogQueue()
		{
			if (lastLogQueueTime.AddSeconds(2) > DateTime.UtcNow)
				return;

			lastLogQueueTime = DateTime.UtcNow;

			try
			{
				File.WriteAllText(ApplicationHlp.MapPath(string.Format("queue.{0}.log", QueueName), false), groupingQueue.ConvertToText());
			}
			catch (Exception e)
			{
				TraceHlp2.WriteException(e);
			}
		}

		/// <summary>
		/// One state per running worker, newest last; shrinking always cancels from the end.
		/// </summary>
		private List<QueueProcessingThreadState> threadStates = new List<QueueProcessingThreadState>();

		/// <summary>
		/// Per-worker cancel flag. It is volatile because RefreshProcessingThreads sets it from
		/// another thread while the worker's loops poll it.
		/// </summary>
		class QueueProcessingThreadState
		{
			public readonly Queue Queue;
			public volatile bool IsMustCancel;

			public QueueProcessingThreadState(Queue queue)
			{
				this.Queue = queue;
			}
		}

		/// <summary>
		/// Brings the worker count to the channel count, or to zero without a valid license.
		/// Example: three workers and a pool now holding one channel means the last two states are
		/// flagged and dropped from the list; those threads stop only when their loops next check
		/// the flag. Thread numbers in names are 1-based, taken before the state is added.
		/// </summary>
		public void RefreshProcessingThreads()
		{
			var threadCount = ChannelPool.ChannelCount;
			if (!core.IsLicenseValid)
				threadCount = 0;
			if (threadCount != threadStates.Count)
				TraceHlp2.Write("({0}): количество потоков - {1}, количество каналов - {2}", QueueName, threadStates.Count, threadCount);

			while (threadStates.Count < threadCount)
			{
				var threadState = new QueueProcessingThreadState(this);
				var thread = new Thread(QueueProcessingThread)
				{
					Name = string.Format("Разбор запросов {0}:{1}", QueueName, (threadStates.Count + 1)),
					IsBackground = true,
				};
				thread.Start(threadState);
				threadStates.Add(threadState);
			}
			while (threadStates.Count > threadCount)
			{
				threadStates.Last().IsMustCancel = true;
				threadStates.RemoveAt(threadStates.Count - 1);
			}
		}

		/// <summary>
		/// Picks the loop once per thread: listening for calls when the pool is an AT pool whose
		/// usage kind includes Call, polling otherwise. Any exception that escapes the loop is
		/// traced and ends the thread.
		/// </summary>
		private void QueueProcessingThread(object state)
		{
			TraceHlp2.Write("Запущен");
			try
			{
				var threadState = (QueueProcessingThreadState)state;
				if (ChannelPool is AtChannelPool &&
					(((AtChannelPool)ChannelPool).ModemUsageKind & ModemUsageKind.Call) != 0)
					RunListening(threadState);
				else
					RunPolling(threadState);
			}
			catch (Exception e)
			{
				TraceHlp2.WriteException(e);
			}
			finally
			{
				TraceHlp2.Write("Остановлен");
			}
		}

		/// <summary>
		/// Takes one device group at a time and serves it over a captured channel until the state
		/// is cancelled.
		/// </summary>
		private void RunPolling(QueueProcessingThreadState threadState)
		{

			var channelPool = ChannelPool;

			while (!threadState.IsMustCancel)
			{
				TraceHlp2.Write("Ожидаем запрос...");
				// Waits in one-second slices until a group is captured or cancellation is
				// requested, so a null capture here means the worker was cancelled.
				using (var groupCapture = GetWhen(
					() => this.DequeueGroupCaptureOrWait(TimeSpan.FromSeconds(1)),
					capture => capture != null || threadState.IsMustCancel
				))
				{
					if (groupCapture == null)
						break;

					var device = groupCapture.GroupKey;
					TraceHlp2.Write("Захвачен прибор {0}", device);
					// One flag shared by every worker of this queue, set while a device is being
					// served.
					isLoaded = true;
					try
					{
						// An empty group still goes through the finally block and the using, so
						// the capture is released.
						if (groupCapture.RequestCount == 0)
						{
							TraceHlp2.Write("'{0}' - !!! Нет запросов !!!", device);
							continue;
						}
						CaptureChannel_Connect_Communicate(groupCapture, channelPool);
					}
					catch (Exception e)
					{
						TraceHlp2.WriteException(e);
					}
					finally
					{
						TraceHlp2.Write("Отпускаем прибор {0} ...", groupCapture.GroupKey);
						isLoaded = false;
					}
				}
			}
		}

		/// <summary>
		/// Calls getter until condition accepts its result, with no retry limit; callers include
		/// the cancel flag in the condition so the loop can end.
		/// </summary>
		private static T GetWhen<T>(Getter<T> getter, Getter<bool, T> condition)
		{
			T result;
			do
			{
				result = getter();
			} while (!condition(result));
			return result;
		}

		private IGroupCapture DequeueGroupCaptureOrWait(TimeSpan timeout)
		{
			return groupingQueue.DequeueGroupCaptureOrWait(timeout);
		}

		/// <summary>
		/// Used both as the session deadline, checked before each batch, and as the wait for an
		/// HTTP bridge connection to close.
		/// </summary>
		private static readonly TimeSpan deviceCommunicationTimeLimit = TimeSpan.FromMinutes(5);

		/// <summary>
		/// Owns a device link and the channel capture it runs on. Dispose closes the link first,
		/// measured as a disconnection, and then releases the channel; each step traces its own
		/// exception so a failing link still lets the channel go.
		/// </summary>
		class LPortDeviceConnection : IDisposable
		{
			private Queue queue;
			private IChannelCapture channelCapture;
			public readonly LPortDevice LPort;

			public LPortDeviceConnection(Queue queue, LPortDevice lport, IChannelCapture channelCapture)
			{
				this.queue = queue;
				this.LPort = lport;
				this.channelCapture = channelCapture;
			}

			public void Dispose()
			{
				try
				{
					using (var measurer = queue.MeasureDiagnostics(ActivityKind.Disconnections))
					{
						LPort.Dispose();
						measurer.SetGood();
					}
				}
				catch (Exception e)
				{
					TraceHlp2.WriteException(e);
				}
				if (channelCapture != null)
				{
					try
					{
						TraceHlp2.Write("Отпускаем канал {0} ...", channelCapture.Channel);
						channelCapture.Dispose();
					}
					catch (Exception e)
					{
						TraceHlp2.WriteException(e);
					}
					// Clearing the field makes a second Dispose skip the channel release.
					channelCapture = null;
				}
			}

		}

		/// <summary>
		/// Captures a channel with a one-second wait and runs the device session on it. With no
		/// channel it returns at once; a ChannelProblemException from the session is reported to
		/// the pool as a bad channel, while other exceptions reach RunPolling.
		/// </summary>
		private void CaptureChannel_Connect_Communicate(IGroupCapture groupCapture, IChannelPool channelPool)
		{
			var device = groupCapture.GroupKey;
			TraceHlp2.Write("Захватываем канал...");

			using (var channelCaptureHolder = DisposeWrapper.Wrap(SafeCaptureChannel(channelPool)))
			{
				var channelCapture = channelCaptureHolder.Value;
				if (channelCapture == null)
				{
					TraceHlp2.Write("Нет доступных каналов");
					return;
				}
				var channel = channelCapture.Channel;

				TraceHlp2.Write("Захвачен канал {0}", channel);
				try
				{
					Connect_Communicate(groupCapture, device, channel, channelCapture);
				}
				catch (ChannelProblemException e)
				{
					TraceHlp2.WriteException(e);
					channelPool.ReportBadChannel(channelCapture, new ChannelProblemInfo { Error = e });
				}
				finally
				{
					TraceHlp2.Write("Отпускаем канал {0} ...", channel);
				}
			}
		}

		/// <summary>
		/// Turns any capture failure into null, so callers treat a failing pool the same as one
		/// with no free channel.
		/// </summary>
		private static IChannelCapture SafeCaptureChannel(IChannelPool channelPool)
		{
			try
			{
				return channelPool.CaptureChannel(TimeSpan.FromSeconds(1));
			}
			catch (Exception e)
			{
				TraceHlp2.WriteException(e);
				return null;
			}
		}

		/// <summary>
		/// Per-session state: the device link, the log, the best clock estimate found so far, and
		/// flags that let subscription reads run once per session.
		/// </summary>
		private class LPortDeviceSessionContext
		{
			public LPortDevice DeviceLink;
			public LPortDeviceState DeviceState;
			public ITextLog Log;

			/// <summary>
			/// Sends one request and estimates the device clock offset from the reply timestamp.
			/// Example: sent at 10:00:00.0, logical reply at 10:00:00.4, device stamp 10:00:03.7:
			/// the round trip is 0.4 s and the delta 3.7 s, passed through AlignLow with a
			/// one-second step. The delta of the reply with the shortest round trip seen in the
			/// session is kept.
			/// </summary>
			internal Response SendDeviceRequest(Protocol.Request lportRequest)
			{
				Log.WriteToLog("Request", lportRequest);

				// Cleared before sending so the link callback records the first logical reply of
				// this request only; if it never fires, the time after GetResponse returns is
				// used.
				LogicalLevelResponseTime = null;
				var requestTime = DateTime.UtcNow;
				var response = DeviceLink.GetResponse(lportRequest);
				var responseTime = LogicalLevelResponseTime ?? DateTime.UtcNow;
				Log.WriteToLog("Response", response);

				if (response.TimeStamp.HasValue)
				{
					var roundTripDelay = responseTime - requestTime;
					var predictedDeviceTimeDelta = response.TimeStamp.Value - requestTime;
					TraceHlp2.Write("'{0}' - requestTime = {1}, responseTime = {2}, response.TimeStamp = {3}, delta = {4}",
						DeviceState, requestTime, responseTime, response.TimeStamp, predictedDeviceTimeDelta);

					if (RoundTripDelay == null || roundTripDelay < RoundTripDelay)
					{
						RoundTripDelay = roundTripDelay;
						DeviceTimeDelta = predictedDeviceTimeDelta.AlignLow(TimeSpan.FromSeconds(1));
					}
				}
				return response;
			}

			public TimeSpan? RoundTripDelay;
			public TimeSpan? DeviceTimeDelta;
			// запоминаем последнее время UTC-ответа на логическом уровне, чтобы за этим знанием не лезть в DeviceLink, опасно ведь
			private volatile object _LogicalLevelResponseTime;
			public DateTime? LogicalLevelResponseTime
			{
				get { return _LogicalLevelResponseTime as DateTime?; }
				set { _LogicalLevelResponseTime = value; }
			}

			/// <summary>
			/// Make the subscription reads in ProcessRequests run only for the first batch of a
			/// session.
			/// </summary>
			public bool DaAdviseProcessed;
			public bool HdaAdviseProcessed;

		}

		/// <summary>
		/// Runs one device session: connect, serve batches, then report the outcome. Unless the
		/// failure is a passing channel fault, the finally block records the call result, keeps the
		/// clock estimate, notifies remaining subscriptions and marks every dequeued request
		/// executed with the session error.
		/// </summary>
		private void Connect_Communicate(IGroupCapture groupCapture, LPortDeviceState device, IChannel channel, IChannelCapture channelCaptureToRelease)
		{
			using (var log = device.OpenLPortLog())
			{
				TraceHlp2.Write("'{0}' - Устанавливаем связь...", device);

				var sessionError = default(Exception);
				var isChannelProblems = false;

				device.OnCallStarted();

				var allDequeuedRequests = new List<Request>();
				// Collected before connecting so that, if the connection fails, the finally block
				// can still notify these subscriptions of the error; ProcessRequests replaces both
				// lists through ref.
				var daAdvisings = core.FindReadyDaAdvisings(device, DateTime.UtcNow, daState => daState.GetNextReadTime()).ToList();
				var hdaAdvisings = core.FindReadyHdaAdvisings(device, DateTime.UtcNow, hdaState => hdaState.GetNextReadTime()).ToList();

				var sessionContext = new LPortDeviceSessionContext
				{
					DeviceState = device,
					Log = log,
				};
				try
				{
					using (var connection = ConnectToDevice(sessionContext, channel, channelCaptureToRelease))
					{
						sessionContext.DeviceLink = connection.LPort;
						TraceHlp2.Write("'{0}' - Связь установлена", device);

						device.OnConnected();

						CommunicateToDevice(sessionContext, groupCapture, device, allDequeuedRequests, ref daAdvisings, ref hdaAdvisings);
					}
				}
				catch (ChannelProblemException ex)
				{
					// Under the limit the session counts as cancelled: OnCallFinished is not
					// called and the dequeued requests are not marked executed here. The exception
					// is rethrown either way so the caller reports the channel.
					if (device.ConnectCancelCount_InARow < MaxChannelProblemsErrorsPerDevice)
					{
						isChannelProblems = true;
						TraceHlp2.Write("'{0}' - Связь не установлена по вине канала", device);
						device.OnConnectCancelled();
					}
					else
						sessionError = ex;
					throw;
				}
				catch (Exception e)
				{
					TraceHlp2.WriteException(e);
					sessionError = e;
				}
				finally
				{
					// если прибор на время отвалился, то не считаем это ошибкой
					if (!isChannelProblems)
					{
						try
						{
							TraceHlp2.Write("'{0}' - Связь завершена {1}", device, sessionError == null ? "успешно" : string.Format("неуспешно ({0})", sessionError.Message));

							device.OnCallFinished(sessionError);

							if (sessionContext.DeviceTimeDelta != null)
							{
								device.RoundTripDelay = sessionContext.RoundTripDelay;
								device.DeviceTimeDelta = sessionContext.DeviceTimeDelta;
							}

							// A null link means the connection was never made, so the group's
							// remaining requests are drained here to be completed with the error.
							if (sessionContext.DeviceLink == null) // почему-то LPortDevice не отлавливает свои ошибки и не бросает исключение, что устройство выключено
								allDequeuedRequests.AddRange(groupCapture.DequeueRequests());
							// Subscriptions that were served during the session have already been
							// removed from these lists, so only unserved ones are notified here,
							// with the session error or null.
							foreach (var advising in daAdvisings)
								advising.OnData(null, sessionError);
							foreach (var advising in hdaAdvisings)
								advising.OnData(DateTime.MaxValue, Array<OpcValue>.Empty, false, sessionError);
						}
						catch (Exception e)
						{
							TraceHlp2.WriteException(e);
						}

						// Runs after the notifications and outside their try block, so an
						// exception here leaves the finally block.
						RemoveAsExecuted(device, allDequeuedRequests, sessionError);

						core.OnDeviceCallFinished(device);
					}
				}
			}
		}

		/// <summary>
		/// Builds the device link over the channel with logging flags taken from the device and
		/// byte counters added to the device state. SetGood is skipped when CreateDevice throws,
		/// and the returned connection owns both the link and the channel capture.
		/// </summary>
		private LPortDeviceConnection ConnectToDevice(LPortDeviceSessionContext sessionContext, IChannel channel, IChannelCapture channelCaptureToRelease)
		{
			var device = sessionContext.DeviceState;
			using (var measurer = MeasureDiagnostics(ActivityKind.Connections))
			{
				var lportDevice = new LPortDeviceChannelBuilder
				{
					DriverProvider = core.DriverProvider,
					DeviceName = device.Name,
					IsLogicalLogging = device.IsLogEnabled,
					IsTransportLogging = device.IsLogEnabled,
					IsChannelLogging = device.IsLogEnabled,
					UseHttpCompression = core.IsHttpCompressionEnabled,
					UdpChannelManagerProvider = core.udpChannelManagerProvider,

					OnBytesSent = bytesSent => device.sentBytes += bytesSent,
					OnBytesReceived = bytesReceived => device.receivedBytes += bytesReceived,
					OnLogicalResponseReceived = () =>
						// выделяем элемент данных из channel.Bridge.ResponseReceived в отдельную сущность - которая будет
						// содержать только чистое время получения, которое нас интересует
						{ if (!sessionContext.LogicalLevelResponseTime.HasValue) sessionContext.LogicalLevelResponseTime = DateTime.UtcNow; },

					CaptureManager = core.DeviceCaptureManager,
				}.CreateDevice(channel, device.RealUrl, device);

				measurer.SetGood();
				return new LPortDeviceConnection(this, lportDevice, channelCaptureToRelease);
			}
		}

		/// <summary>
		/// Dequeues batches until the group is empty. Each batch is added to allDequeuedRequests
		/// before it is handled, so it is completed at session end even if handling throws.
		/// </summary>
		private void CommunicateToDevice(
			LPortDeviceSessionContext sessionContext,
			IGroupCapture groupCapture,
			LPortDeviceState device,
			List<Request> allDequeuedRequests,
			ref List<DaItemAdvisingState> daAdvisings,
			ref List<HdaAdvisingState> hdaAdvisings)
		{
			using (var measurer = MeasureDiagnostics(ActivityKind.Communications))
			{
				var communicationStartTime = DateTime.UtcNow;

				while (true)
				{
					var requests = groupCapture.DequeueRequests();
					if (requests.Length == 0)
						break;

					allDequeuedRequests.AddRange(requests);

					// Only the first bridge request of a batch is served and the rest of that
					// batch is skipped, though still completed at session end.
					var httpBridgeRequest = requests.FirstOrDefault(r => r is HttpBridgeRequest) as HttpBridgeRequest;
					if (httpBridgeRequest != null)
					{
						var httpProtocol = FindHttpProtocol(sessionContext.DeviceLink);
						if (httpProtocol == null)
							throw new Exception("Веб-интерфейс работает только для http-соединений");

						// Opens a fresh TCP connection to the HTTP host and port of the device
						// channel, hands its stream to the connection requester and blocks until
						// that connection closes or the time limit passes.
						using (var deviceClient = new TcpClient(httpProtocol.Host, httpProtocol.Port))
						{
							var stream = deviceClient.GetStream();
							core.DeviceConnectionRequester.OnConnect(httpBridgeRequest.ConnectionRequestId, stream);
							core.DeviceConnectionRequester.WaitForConnectionClose(httpBridgeRequest.ConnectionRequestId, deviceCommunicationTimeLimit);
						}
						continue;
					}

					// The deadline is checked only between batches, so one long batch can run past
					// it; passing it ends the session with an error.
					if (communicationStartTime + deviceCommunicationTimeLimit < DateTime.UtcNow)
					{
						TraceHlp2.Write("'{0}' - Превышен лимит времени связи с прибором ({1})", device, deviceCommunicationTimeLimit);
						throw new Exception("Превышен лимит времени связи с прибором");
					}

					ProcessRequests(sessionContext, requests, ref daAdvisings, ref hdaAdvisings);
				}

				measurer.SetGood();
			}
		}

		/// <summary>
		/// Returns the HTTP protocol only for a TRF channel whose protocol is HTTP, and null for
		/// any other channel.
		/// </summary>
		private static HttpTrfProtocol FindHttpProtocol(LPortDevice lPortDevice)
		{
			var trfChannel = lPortDevice.LPortChannel as LPortChannelTrf;
			if (trfChannel != null)
				return trfChannel.LPortTrfBridge.TrfProtocol as HttpTrfProtocol;
			return null;
		}

		/// <summary>
		/// Splits a batch by request type and serves the types in a fixed order; config is read
		/// first, so every later step of the same batch runs after device.Config has been replaced.
		/// Requests of other types are only completed at session end.
		/// </summary>
		private void ProcessRequests(LPortDeviceSessionContext sessionContext, ICollection<Request> requests,
			ref List<DaItemAdvisingState> daAdvisings,
			ref List<HdaAdvisingState> hdaAdvisings)
		{
			// Both kinds of config request trigger one config read per batch; the requests
			// themselves are completed at session end.
			var configRequests = requests.Where(request => request is ConfigReadRequest || request is UserConfigReadRequest).ToList();
			var daReadRequests = requests.Select(request => request as DaReadRequest).Where(request => request != null).ToList();
			var daAdviseRequests = requests.Select(request => request as DaAdvisingRequest).Where(request => request != null).ToList();
			var hdaReadRequests = requests.Select(request => request as HdaReadRequest).Where(request => request != null).ToList();
			var hdaAdviseRequests = requests.Select(request => request as HdaAdvisingRequest).Where(request => request != null).ToList();
			var daWriteRequests = requests.Select(request => request as DaWriteRequest).Where(request => request != null).ToList();
			var adjustTimeRequests = requests.Select(request => request as AdjustTimeRequest).Where(request => request != null).ToList();

			var device = sessionContext.DeviceState;
			TraceHlp2.Write("'{0}' - Обрабатываем запросы (всего: {1}, config: {2}, daRead: {3}, daAdvise: {4}, hdaRead: {5}, hdaAdvise: {6}, daWrite: {7}, adjustTime: {8})...",
				device, requests.Count, configRequests.Count, daReadRequests.Count, daAdviseRequests.Count, hdaReadRequests.Count, hdaAdviseRequests.Count, daWriteRequests.Count, adjustTimeRequests.Count);

			if (configRequests.Count > 0)
				using (var measurer = MeasureDiagnostics(ActivityKind.ConfigReads))
				{
					TraceHlp2.Write("'{0}' - Читаем конфигурацию...", device);
					var lportResponse = sessionContext.SendDeviceRequest(new Protocol.Request
					{
						ConfigRequest = new ConfigRequest(),
					});
					// A runtime config from the config manager wins over the reply; ConfigResponse
					// is needed only when there is none.
					var runtimeConfig = device.ConfigManager.GetRuntimeConfig();
					if (runtimeConfig != null)
						device.Config = runtimeConfig;
					else
					{
                        if (lportResponse.ConfigResponse == null)
							throw new Exception("Не найден ConfigResponse");
						device.Config = new RuntimeConfig(lportResponse.ConfigResponse);
					}
					TraceHlp2.Write("'{0}' - Конфигурация прочитана", device);
					measurer.SetGood();
				}

			// если есть запросы на чтение данных, то читаем данные
			if (daReadRequests.Count > 0)
			{
				// Requests for items the device rejects are answered at once with
				// BadConfigurationError quality and dropped from the list before the device is
				// asked.
				var removedCount = daReadRequests.RemoveAll(
					request =>
					{
						if (!device.IsItemValid(request.ItemRequest.Item))
						{
							request.Executed(new OpcValue(DateTime.UtcNow, null, OpcQuality.BadConfigurationError), null);
							return true;
						}
						return false;
					}
				);
				if (removedCount > 0)
					TraceHlp2.Write("'{0}' - Удалено {1} Da запросов на чтение по невалидным итемам", device, removedCount);

				if (daReadRequests.Count > 0) // после удаления запросов по невалидным итемам, их количество могло стать нулевым
					using (var measurer = MeasureDiagnostics(ActivityKind.DaReadReads))
					{
						TraceHlp2.Write("'{0}' - Читаем Da данные...", device);
						ProcessDaReadRequests(sessionContext, daReadRequests);
						TraceHlp2.Write("'{0}' - Da данные прочитаны", device);
						measurer.SetGood();
					}
			}

			if (!sessionContext.DaAdviseProcessed)
			{
				sessionContext.DaAdviseProcessed = true;

				// Fetched again for the first batch because the config may have just changed;
				// assigning through ref also changes the list the session's finally block
				// notifies, so subscriptions dropped here as invalid are not notified there.
				daAdvisings = core.FindReadyDaAdvisings(device, DateTime.UtcNow, daState => daState.GetNextReadTime()).ToList();

				// убираем запросы по невалидным именам
				var removedCount = daAdvisings.RemoveAll(advising => !device.IsItemValid(advising.Item));
				if (removedCount > 0)
					TraceHlp2.Write("'{0}' - Удалено {1} Da запросов по подписке по невалидным итемам", device, removedCount);

				if (daAdvisings.Count > 0)
					using (var measurer = MeasureDiagnostics(ActivityKind.DaAdviseReads))
					{
						TraceHlp2.Write("'{0}' - Читаем Da данные по подписке...", device);
						ProcessDaAdviseRequests(sessionContext, daAdvisings);
						TraceHlp2.Write("'{0}' - Da данные по подписке прочитаны", device);
						measurer.SetGood();
					}
			}

			// если есть запросы на чтение журналов, то читаем журналы
			if (hdaReadRequests.Count > 0)
			{
				var removedCount = hdaReadRequests.RemoveAll(
					request =>
					{
						if (!device.IsItemValid(request.ItemRequest.Item))
						{
							request.Executed(Array<OpcValue>.Empty, new COMException("", InvalidItemIdErrorCode));
							return true;
						}
						return false;
					}
				);
				if (removedCount > 0)
					TraceHlp2.Write("'{0}' - Удалено {1} Hda запросов по невалидным итемам", device, removedCount);

				if (hdaReadRequests.Count > 0) // после удаления запросов по невалидным итемам, их количество могло стать нулевым
					using (var measurer = MeasureDiagnostics(ActivityKind.HdaReadReads))
					{
						TraceHlp2.Write("'{0}' - Читаем Hda данные...", device);
						ProcessHdaReadRequests(sessionContext, hdaReadRequests);
						TraceHlp2.Write("'{0}' - Hda данные прочитаны", device);
						measurer.SetGood();
					}
			}

			if (!sessionContext.HdaAdviseProcessed)
			{
				sessionContext.HdaAdviseProcessed = true;

				hdaAdvisings = core.FindReadyHdaAdvisings(device, DateTime.UtcNow, hdaState => hdaState.GetNextReadTime()).ToList();

				// убираем запросы по невалидным именам
				var removedCount = hdaAdvisings.RemoveAll(advising => !device.IsItemValid(advising.Item));
				if (removedCount > 0)
					TraceHlp2.Write("'{0}' - Удалено {1} Hda запросов по подписке по невалидным итемам", device, removedCount);

				if (hdaAdvisings.Count > 0)
				{
					// Records which HDA subscriptions are about to be read, with their item, last
					// start time and interval.
					LPortDataSource.Log(device, "processing: {0}", JoinToString(hdaAdvisings));
					using (var measurer = MeasureDiagnostics(ActivityKind.HdaAdviseReads))
					{
						TraceHlp2.Write("'{0}' - Читаем Hda данные по подписке...", device);
						ProcessHdaAdviseRequests(sessionContext, hdaAdvisings);
						TraceHlp2.Write("'{0}' - Hda данные по подписке прочитаны", device);
						measurer.SetGood();
					}
				}
			}

			// если есть запросы на запись данных, то пишем данные
			if (daWriteRequests.Count > 0)
			{
				// Writes for rejected items fail at once with InvalidItemIdErrorCode and are not
				// sent.
				var removedCount = daWriteRequests.RemoveAll(
					request =>
					{
						if (!device.IsItemValid(request.ItemRequest.Item))
						{
							request.Executed(new COMException("", InvalidItemIdErrorCode));
							return true;
						}
						return false;
					}
				);
				if (removedCount > 0)
					TraceHlp2.Write("'{0}' - Удалено {1} Da запросов на запись по невалидным итемам", device, removedCount);

				if (daWriteRequests.Count > 0)
				{
					using (var measurer = MeasureDiagnostics(ActivityKind.DaWrites))
					{
						TraceHlp2.Write("'{0}' - Пишем Da данные...", device);
						ProcessDaWriteRequests(sessionContext, daWriteRequests);
						TraceHlp2.Write("'{0}' - Da данные записаны", device);
						measurer.SetGood();
					}

					// устанавливаем, что значения для чтения сразу после записи не свежие - любой следующий запрос будет только после
					// этой операции записи или после чтения конфигурации пользователя
					Interlocked.Increment(ref device.ChangeTick);

					// отправляем запрос для чтения пользовательской конфигурации
					Enqueue(new UserConfigReadRequest(device, device.ChangeTick));
				}
			}

			// Runs for an explicit request, or when adjustment is enabled, needed for the current
			// estimate and due now; && binds tighter than ||, so the three device checks belong
			// together.
			if (adjustTimeRequests.Count > 0 ||
				device.IsAdjustTimeEnabled &&
				device.IsAdjustTimeNeeded(sessionContext.RoundTripDelay, sessionContext.DeviceTimeDelta) &&
				device.IsAdjustTimeNow(DateTime.UtcNow))
			{
				using (var measurer = MeasureDiagnostics(ActivityKind.TimeAdjustments))
				{
					// Without an estimate yet, a time query is sent only so SendDeviceRequest can
					// measure the offset from its reply timestamp.
					if (sessionContext.DeviceTimeDelta == null)
					{
						TraceHlp2.Write("'{0}' - Шлем команду для проверки времени прибора", device);
						sessionContext.SendDeviceRequest(new Protocol.Request
						{
							GetTimeRequest = new GetTimeRequest()
						});
					}

					// The same three checks are repeated, so an explicit request alone never sends
					// an adjustment; it only measures the clock. Example: an estimated delta of +3
					// s is sent as Delta −3 s.
					if (device.IsAdjustTimeEnabled &&
						device.IsAdjustTimeNeeded(sessionContext.RoundTripDelay, sessionContext.DeviceTimeDelta) &&
						device.IsAdjustTimeNow(DateTime.UtcNow))
					{
						TraceHlp2.Write("'{0}' - Шлем команду на подстройку времени прибора на ({1})", device, -sessionContext.DeviceTimeDelta);
						sessionContext.SendDeviceRequest(new Protocol.Request
						{
							AdjustTimeRequest = new Protocol.AdjustTimeRequest
							{
								Delta = -sessionContext.DeviceTimeDelta.Value,
								TransmitTimestamp = DateTime.UtcNow,
							}
						});

						TraceHlp2.Write("'{0}' - Команда подстройки времени выполена успешно", device);
					}

					// Сохраняем момент, когда была выполнена подстройка времени прибора, вне зависимости, была ли она действительно проведена
					// или нет на самом деле. При этом если подстройка на самом деле не нужна, команд подстройки со стороны программы
					// выполняться не будет.
					device.LastTimeSyncTime = DateTime.UtcNow;
					measurer.SetGood();
				}
			}
		}

		/// <summary>
		/// Formats each subscription as (id, name, last start, interval), joined by commas, for the
		/// device log.
		/// </summary>
		private String JoinToString(List<HdaAdvisingState> hdaAdvisings)
		{
			var retStr = new StringBuilder();
			foreach (var hdaAdv in hdaAdvisings)
			{
				if (retStr.Length > 0)
					retStr.Append(", ");
				retStr.AppendFormat("({0}, {1}, {2}, {3})", hdaAdv.Item.Id, hdaAdv.Item.Name, hdaAdv.Advising.LastStartTime, hdaAdv.Advising.UpdateInterval);
			}
			return retStr.ToString();
		}

		/// <summary>
		/// Each measurer records one activity; callers call SetGood as their last step, so a thrown
		/// exception leaves the activity unmarked.
		/// </summary>
		private LPortDiagnosticsMeasurer MeasureDiagnostics(ActivityKind activity)
		{
			return new LPortDiagnosticsMeasurer(core.DiagnosticsCollector, activity);
		}

		/// <summary>
		/// Completes each request once even if it was listed twice, tracing any failure so the
		/// others still complete, then forgets their tokens and empties the list. A later
		/// synchronization that still lists a forgotten request treats it as new and enqueues it
		/// again.
		/// </summary>
		private void RemoveAsExecuted(LPortDeviceState device, List<Request> requests, Exception error)
		{
			foreach (var request in requests.Distinct())
			{
				try
				{
					request.Executed(error);
				}
				catch (Exception ex)
				{
					TraceHlp2.WriteException(ex);
				}
			}

			lock (requestsLocker)
			{
				foreach (var request in requests)
					requestTokens.Remove(request);
				var existed = requestTokens_ByDevice.FindObject(device.Id);
				if (existed != null)
					foreach (var request in requests)
						existed.Remove(request);
			}
			requests.Clear();
		}

		/// <summary>
		/// Sends each item id once, keeping the first request per id, then answers every request
		/// from the reply by id, so several requests for one item share the same value. An item
		/// missing from the reply fails only its own requests, and a missing quality counts as
		/// Good.
		/// </summary>
		private static void ProcessDaReadRequests(LPortDeviceSessionContext sessionContext, IEnumerable<DaReadRequest> requests)
		{
			var uniqueItems = requests.GroupBy(
                    request => request.ItemRequest.Item.Id,
					(key, group) => group.First()
            ).Select(
                    request => new Item { Id = request.ItemRequest.Item.Id, }
            ).ToArray();

			var lportRequest = new Protocol.Request
			{
				DaRequest = new DaRequest { Items = uniqueItems }
			};

			var lportResponse = sessionContext.SendDeviceRequest(lportRequest).DaResponse;

			if (lportResponse == null)
				throw new Exception("Не найден DaResponse");

			var responseDictById = lportResponse.ItemValues.ToDictionary(item => item.Id);
			foreach (var request in requests)
			{
				var responseItem = responseDictById.FindObject(request.ItemRequest.Item.Id);
				if (responseItem != null)
                {
					var opcValue = new OpcValue(lportResponse.TimeStamp, ItemHlp.ParseValue(responseItem.Value, request.ItemRequest.Item.ValueType),
                        (OpcQuality)responseItem.ValueQuality.OrDefault((int)OpcQuality.Good));
					request.Executed(opcValue, null);
                }
                else
					request.Executed(null, new Exception(string.Format("В ответе прибора {0} на Da запрос нет итема {1}", sessionContext.DeviceState, request.ItemRequest.Item)));
			}
		}

		/// <summary>
		/// Sends one item per request, without removing duplicates, and matches results by position
		/// in Errors. Example: three requests and Errors [null, error] give success, failure,
		/// failure, since a missing entry also fails with E_FAIL. Returned item values are merged
		/// into a DynamicConfig when there are any.
		/// </summary>
		private static void ProcessDaWriteRequests(LPortDeviceSessionContext sessionContext, IEnumerable<DaWriteRequest> requests)
		{
			TraceHlp2.AddMessage("ProcessDaWriteRequests: {0} requests", requests.Count());

            var itemRequests = requests.Select(
                    request => new Item { Id = request.ItemRequest.Item.Id, Value = request.ItemRequest.Value }
            ).ToArray();

			var lportRequest = new Protocol.Request
			{
				WriteRequest = new WriteRequest { Items = itemRequests, }
			};

			var lportResponse = sessionContext.SendDeviceRequest(lportRequest);

			if (lportResponse.WriteResponse == null)
				throw new Exception("Не найден WriteResponse");

			var writeResultIndex = 0;
			var dynamicOldConfig = sessionContext.DeviceState.Config as DynamicConfig;
			if (dynamicOldConfig != null && lportResponse.WriteResponse.Items.Length > 0)
				dynamicOldConfig.UpdateValues(lportResponse.WriteResponse.Items);
			foreach (var request in requests)
			{
                if (writeResultIndex < lportResponse.WriteResponse.Errors.Length &&
                    lportResponse.WriteResponse.Errors[writeResultIndex] == null)
                {
                    request.Executed(null);
                }
                else
                {
					request.Executed(new COMException("", HResults.E_FAIL));
                }
				writeResultIndex++;
			}
		}

		/// <summary>
		/// Reads each subscribed item once and hands the reply to SendDaAdviseData.
		/// </summary>
		private static void ProcessDaAdviseRequests(LPortDeviceSessionContext sessionContext, List<DaItemAdvisingState> advisings)
		{
            var uniqueAdvisings = advisings.GroupBy(
                    request => request.Item.Id,
                    (key, group) => group.First()
            ).Select(
                    request => new Item { Id = request.Item.Id, }
            ).ToArray();

			var lportRequest = new Protocol.Request
			{
				DaRequest = new DaRequest { Items = uniqueAdvisings }
			};

			var lportResponse = sessionContext.SendDeviceRequest(lportRequest).DaResponse;

			if (lportResponse == null)
				throw new Exception("Не найден DaResponse");

			SendDaAdviseData(sessionContext.DeviceState, advisings, lportResponse);
		}

		/// <summary>
		/// Gives every subscription its value from the reply, or an error when its item is missing,
		/// and removes it from the list, so the list ends empty and the session end does not notify
		/// these subscriptions again.
		/// </summary>
		internal static void SendDaAdviseData(LPortDeviceState device, List<DaItemAdvisingState> advisings, DaResponse response)
		{
			var responseItemsById = response.ItemValues.ToDictionary(item => item.Id);
			advisings.RemoveAll(advising =>
			{
				var responseItem = responseItemsById.FindObject(advising.Item.Id);
				if (responseItem != null)
					advising.OnData(new OpcValue(response.TimeStamp, ItemHlp.ParseValue(responseItem.Value, advising.Item.ValueType), (OpcQuality)responseItem.ValueQuality.OrDefault((int)OpcQuality.Good)), null);
				else
					advising.OnData(null, new Exception(string.Format("В ответе прибора {0} на Da запрос нет итема {1}", device, advising.Item)));

				return true; // все DaAdvising запросы выполняются всегда
			});
        }

		/// <summary>
		/// Tags each item request with its index as RequestId and groups the reply records by that
		/// id. A request with no matching records gets an empty array and no error; a parse failure
		/// fails only that request. A PartialAnswer error is thrown after every request has been
		/// answered, ending the session with an error.
		/// </summary>
		private static void ProcessHdaReadRequests(LPortDeviceSessionContext sessionContext, IEnumerable<HdaReadRequest> requests)
		{
			var lportRequests = requests.Select((request, i) => new HdaItemRequest(
				request.ItemRequest.Item.Id, request.ItemRequest.StartTime, request.ItemRequest.EndTime)
			{
				RequestId = i.ToString()
			}).ToArray();

			var lportResponse = sessionContext.SendDeviceRequest(new Protocol.Request { HdaItemRequests = lportRequests }).HdaResponse;

			if (lportResponse == null)
				throw new Exception("Не найден HdaResponse");

			// приводим распарсенное из протокола событие в формат события OPC
			var journalDict = lportResponse.Records
				.GroupBy(record => record.RequestId)
				.ToDictionary(group => group.Key);

            foreach (var entry in requests.Select((request, i) => new { request, i }))
			{
				var request = entry.request;
				var i = entry.i;

				var itemValues = Array<OpcValue>.Empty;
				Exception exception = null;
				try
				{
					var journal = journalDict.FindObject(i.ToString());
					if (journal != null)
						itemValues = GetOpcValuesForItem(journal, request.ItemRequest.Item);
				}
				catch (Exception e)
				{
                    exception = new Exception(string.Format("Ошибка при разборе Hda ответа прибора {0} для итема {1}", sessionContext.DeviceState, request.ItemRequest.Item), e);
					TraceHlp2.WriteException(exception);
				}

				try { request.Executed(itemValues, exception); }
				catch (Exception e) { TraceHlp2.WriteException(e); }
			}

			var executionError = lportResponse.Errors.FirstOrDefault(e => e.Code == ErrorResult.PartialAnswer.Code);

			if (executionError != null)
				throw new Exception(executionError.Text);
        }

        /// <summary>
        /// Reads each subscription from its last start time with no end time and passes the
        /// partial-answer flag to every subscription. The list is cleared before any PartialAnswer
        /// error is thrown, so the session end does not notify these subscriptions a second time.
        /// </summary>
        private static void ProcessHdaAdviseRequests(LPortDeviceSessionContext sessionContext, List<HdaAdvisingState> advisings)
		{
			var endTime = DateTime.MaxValue;

			var lportRequests = advisings.Select((advising, i) => new HdaItemRequest(
				advising.Item.Id,
				advising.Advising.LastStartTime,
				endTime)
			{
				RequestId = i.ToString()
			}).ToArray();

			var lportResponse = sessionContext.SendDeviceRequest(new Protocol.Request { HdaItemRequests = lportRequests }).HdaResponse;

			if (lportResponse == null)
				throw new Exception("Не найден HdaResponse");

			// приводим распарсенное из протокола событие в формат события OPC
			var journalDict = lportResponse.Records
				.GroupBy(record => record.RequestId)
				.ToDictionary(group => group.Key);

			var executionError = lportResponse.Errors.FirstOrDefault(e => e.Code == ErrorResult.PartialAnswer.Code);

			foreach (var dataWithIndex in advisings.Select((advising, i) => new { advising, i }))
			{
                var advising = dataWithIndex.advising;
				var i = dataWithIndex.i;

				var itemValues = Array<OpcValue>.Empty;
				Exception exception = null;
				try
				{
					var journal = journalDict.FindObject(i.ToString());
					if (journal != null)
						itemValues = GetOpcValuesForItem(journal, advising.Item);
				}
				catch (Exception e)
				{
                    exception = new Exception(string.Format("Ошибка при разборе Hda ответа прибора {0} для итема {1}", sessionContext.DeviceState, advising.Item), e);
					TraceHlp2.WriteException(exception);
                }

				advising.OnData(endTime, itemValues, executionError != null, exception);
			}

			advisings.Clear();

			if (executionError != null)
				throw new Exception(executionError.Text);
		}


        /// <summary>
        /// Parses values with the item's value type and keeps the record order.
        /// </summary>
        private static OpcValue[] GetOpcValuesForItem(IEnumerable<HdaRecord> records, Protocol.IItem item)
        {
           
            // Records without a timestamp are dropped. A missing quality becomes OpcQuality.Good (192).
            var opcValues = records.Where(record => record.TimeStamp != null).Select(record =>
			{
				var timeStamp = record.TimeStamp.Value;
				var value = ItemHlp.ParseValue(record.Value, item.ValueType);
				var quality = ((OpcQuality)record.Quality.GetValueOrDefault((int)OpcQuality.Good));

				return new OpcValue(timeStamp, value, quality);
			});
            
            return opcValues.ToArray();
        }
		/// <summary>
		/// Spreads values that fall in the same whole second by adding milliseconds. Example: three
		/// values at 10:00:00.000 become .000, .001 and .002; each is compared with the previous
		/// adjusted value, and a value in a new second resets the counter to 1.
		/// </summary>
		private static IEnumerable<OpcValue> SeparateCoincidentValues(IEnumerable<OpcValue> opcValues)
		{
			OpcValue prevValue = null;

			var inSecondCount = 0;
			foreach (var value in opcValues)
			{
				var newValue = value;

				if (prevValue != null && IsTimeEqualInSeconds(prevValue.TimeStamp, value.TimeStamp))
				{
					newValue = new OpcValue(value.TimeStamp.AddMilliseconds(inSecondCount++), value.Value, value.Quality);
				}
				else
					inSecondCount = 1;

				yield return newValue;
				prevValue = newValue;
			}
		}

		private static readonly DateTime baseTime = new DateTime(2000, 1, 1);
		/// <summary>
		/// Compares whole seconds counted from 2000-01-01. Example: 12:00:05.9 and 12:00:06.1 fall
		/// in different seconds even though they are 0.2 s apart.
		/// </summary>
		private static bool IsTimeEqualInSeconds(DateTime time1, DateTime time2)
		{
			return Math.Floor((time1 - baseTime).TotalSeconds) == Math.Floor((time2 - baseTime).TotalSeconds);
		}

		/// <summary>
		/// Keeps a channel captured and waits for calls. Each pass initialises the modem and waits
		/// one second for a ring; without one it asks the modem manager whether another consumer
		/// wants the modem and releases the channel if so. A ring is answered only when SOS is
		/// accepted. Any failure releases the channel and waits three seconds before capturing
		/// again.
		/// </summary>
		private void RunListening(QueueProcessingThreadState threadState)
		{
			while (!threadState.IsMustCancel)
			{
				try
				{
					TraceHlp2.Write("Захватываем канал...");
					using (var channelCapture = GetWhen(
						() => ChannelPool.CaptureChannel(TimeSpan.FromSeconds(1)),
						capture => capture != null || threadState.IsMustCancel
					))
					{
						if (channelCapture == null)
							break;
						TraceHlp2.Write("Захвачен канал {0}", channelCapture.Channel);

						// подключаем логи канала
						var log = core.GetChannelLog(ChannelPool, channelCapture);
						var modemStatusCallback = core.GetModemStatusCallback(ChannelPool, channelCapture);
						try
						{
							// The cast relies on QueueProcessingThread choosing this loop only for
							// an AtChannelPool.
							var atChannel = ((AtChannel)channelCapture.Channel);
							var modemSettings = atChannel.ModemSettings;
							atChannel.SerialPort.BaudRate = modemSettings.BaudRate;
							atChannel.SerialPort.Open();
							using (var modem = new Dormevan.AtModem.Modem(atChannel.SerialPort, modemSettings, LPortDeviceChannelBuilder.GetChannelLogSource(log), modemStatusCallback))
							{
								while (!threadState.IsMustCancel)
								{
									modem.Init();

									if (!modem.WaitForRing(TimeSpan.FromSeconds(1)))
									{
										var atChannelPool = (AtChannelPool)ChannelPool;
										try
										{
											var modemId = atChannel.ModemInfo.ModemId;
											var isCaptureRequested = atChannelPool.ModemManager.GetModemInfos(new[] { modemId }).First().IsCaptureRequested;
											if (isCaptureRequested)
											{
												TraceHlp2.Write(" Канал {0} затребован другим потребителем. Освобождаем канал", channelCapture.Channel);
												break;
											}
										}
										catch (Exception e)
										{
											TraceHlp2.WriteException(e);
										}
										// The modem is initialised again on the next pass even
										// when the manager query failed.
										continue;
									}

									if (core.IsSosAccepted)
									{
										// в ProcessSos передается ThreadSafeStreamHolder, потому что в нём как раз реализовано лочение
										// обёрткой является GsmSocket.SynchronizedStream, т.к. LapbConnectionStream внутри ProcessSos должен быть уже создан здесь, на текущем канале
										// параллельные потоки должны использовать не GsmSocket-стрим текущего канала, а ThreadSafeStreamHolder
										try
										{
											modem.Answer();
											try
											{	// GsmSocket.SynchronizedStream при закрытии закрывает нижележащий поток, т.е. modem.SerialPort.BaseStream
												using (var stream = new GsmSocket.SynchronizedStream(modem.SerialPort.BaseStream, false))
												{
													ProcessSos(core, new ThreadSafeStreamHolder(stream), useBitStuffing: true);
												}
											}
											catch (Exception e)
											{
												TraceHlp2.WriteException(e);
											}
											finally
											{
												// The modem hangs up after every answered call,
												// whether SOS processing ended normally or failed.
												modem.Disconnect();
											}
										}
										catch (Exception e)
										{
											TraceHlp2.WriteException(e);
										}
									}
								}
							}
						}
						finally
						{
							TraceHlp2.Write("Отпускаем канал {0} ...", channelCapture.Channel);
						}
					}
				}
				catch (Exception e)
				{
					TraceHlp2.WriteException(e);
				}

				Thread.Sleep(TimeSpan.FromSeconds(3));
			}
		}

		/// <summary>
		/// Wraps the channel stream in a LAPB connection, with or without bit stuffing, and reads
		/// SOS packets from it.
		/// </summary>
		internal static void ProcessSos(LPortDataSource core, ThreadSafeStreamHolder channelStreamHolder, bool useBitStuffing)
		{
			using (var stream = new LapbConnectionStream(0, channelStreamHolder, useBitStuffing, LapbSettings.Default))
				ProcessSos(core, stream);
		}

		private volatile bool isLoaded;
		public bool IsLoaded
		{
			get { return isLoaded; }
		}

		/// <summary>
		/// Reads and handles packets until a read reports an error; the packet from the failing
		/// read is not parsed. A PDU whose device ids match no device or several devices throws and
		/// ends the call. Only devices with a dynamic runtime config are handled: DA replies go to
		/// device.OnSos, and event or raw journal records go to ready HDA subscriptions.
		/// </summary>
		internal static void ProcessSos(LPortDataSource core, Stream lapbStream)
		{
			bool prevBitStuffingState = false;
			var packet = LPortTrfParser.ReadPacket(lapbStream, out prevBitStuffingState);
			Exception readException = null;
			do
			{
				foreach (var pdu in LPortTrfParser.ParseResponse(packet))
				{
					TraceHlp2.Write("Пришел SOS-пакет: {0}", pdu);

					var devices = core.FindDevices(pdu.DeviceId, pdu.ConfigId);
					if (devices.Length == 0)
						throw new Exception(string.Format("Не найдено устройство с deviceId = {0} и configId = {1}", pdu.DeviceId, pdu.ConfigId));
					if (devices.Length > 1)
					{
						TraceHlp2.Write("Найдено более одного устройства с deviceId = {0} и configId = {1}:\r\n{2}",
							pdu.DeviceId, pdu.ConfigId,
							devices.Select(d => string.Format("  {0}", d)).JoinToString("\r\n")
						);
						throw new Exception(string.Format("Найдено более одного устройства с deviceId = {0} и configId = {1}", pdu.DeviceId, pdu.ConfigId));
					}

					var device = devices[0];
					TraceHlp2.Write("Пришел SOS от {0}, код команды {1}", device, pdu.CommandId);

					var config = device.ConfigManager.GetRuntimeConfig();
					if (config is DynamicConfig)
					{
						var deviceConfig = ((DynamicConfig)config).DeviceConfig;

						if (pdu.CommandId == CommandId.DaSosResponseV1 || pdu.CommandId == CommandId.DaSosResponseV2)
						{
							var response = LPortTrfParser.ParseDaResponse(packet, deviceConfig, core.TrfBlockTemplates);
							device.OnSos(new Response { DaResponse = response });
						}
						else if (pdu.CommandId == CommandId.HdaAdvJournalV2)
						{
							TraceHlp2.Write("Пришел журнал в SOS-пакете ({0} байт)", pdu.Data.Length);

							// Both enum values are cast to int because StandardAggregate and
							// Trf.Aggregate are separate enum types.
							var journalEvents = LPortTrfParser.ParseHdaJournalResponse(packet, deviceConfig)
								.Where(j => (int)ParseHdaItemAggregate(j.ItemId) == (int)StandardAggregate.Gw2Event || ParseHdaItemAggregate(j.ItemId) == Trf.Aggregate.Raw)
								.ToArray();

							// после парсинга кодируем записи, используя шаблоны событий и определяем уровень важности записи
							foreach (var p in journalEvents)
							{
								// OpcQuality.Good (192) is the base. Important or alarm events get 195,
								// all others get 194, so clients can tell how serious a journal
								// record is.
								p.Quality = (int)OpcQuality.Good + (isSos(device, p) ? 3 : 2);
							};
							
							foreach (var record in journalEvents) TraceHlp2.Write ("Запись: id={0} quality={1} {2} value={3}", record.ItemId, record.Quality.ToString(), record.TimeStamp.ToString(), record.Value);

							// после вычисления сигнальности записи отправляем события
							// получаем только готовые для обновления события по подписке
							var advisings = core.FindReadyHdaAdvisings(device, DateTime.UtcNow, hdaState => hdaState.GetNextReadTime()).ToList();
							// Tracks whether any subscription got records, so the device is queued
							// for recalculation only when data was delivered.
							var written = false;
							foreach (var advising in advisings)
							{
								var itemValues = GetOpcValuesForItem(journalEvents.Where(j => j.ItemId == advising.Item.Id), advising.Item);
								if (itemValues.Length > 0)
								{
									written = true;
									TraceHlp2.Write("Отправляем SOS-журнал по итему {0} ({1}), число записей {2}", advising.Item.Name, advising.Item.Id, itemValues.Length);
									advising.OnData(DateTime.MaxValue, itemValues, false, null);
									// Set only on subscriptions that received records from this
									// packet.
									advising.InstaSubscription = true; 
								}
							}
							// полочка в сервере должна быть пересчитана, если свойства задвоенных записей изменились
							if (written) core.EnqueueDeviceRecalc(device);
						}
					}
				}

				packet = LPortTrfParser.ReadPacket(lapbStream, out readException, ref prevBitStuffingState);
			} while (readException == null);
		}


		/// <summary>
		/// Splits the journal item id to find the event block item, uses the record value as an
		/// event index and checks that event's level. Example: value 4 with three event infos is
		/// out of range and returns true, as does any device whose config is not dynamic.
		/// </summary>
		private static bool isSos(LPortDeviceState device, HdaRecord journal)
		{
			var config = device.Config as DynamicConfig;
			if (config != null)
			{
				int index = 0; Trf.Aggregate aggregate = 0;
				LPortTrfConfigTreeGenerator.ParseHdaItemId(journal.ItemId, out index, out aggregate);
				var gw2EventItem = config.DeviceConfig.Items.Find(index);  // известно, что это дискретный параметр - блок событий
				var eventIndex = System.Convert.ToInt32(journal.Value);
				if (eventIndex < gw2EventItem.EventInfos.Length)
					return gw2EventItem.EventInfos[eventIndex].Level >= EventLevel.Sos;  // 6 - Важные события; 7 - Аварийные события
            }
			return true;  // мероприятие на будущее - обработка старых конфигураций, когда можно хранить конфигурацию без блоков событий, то все будет помечаться аварийным уровнем сигнальности
		}

        /// <summary>
        /// Returns only the aggregate part of an HDA item id; the index is discarded.
        /// </summary>
        private static Trf.Aggregate ParseHdaItemAggregate(string id)
		{
			int index = 0; Trf.Aggregate aggregate = 0;
			LPortTrfConfigTreeGenerator.ParseHdaItemId(id, out index, out aggregate);
			return aggregate;
		}
    }
}
