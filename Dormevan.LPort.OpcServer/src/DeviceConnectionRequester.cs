/*
 * Tracks device connection requests keyed by generated string ids and lets remote callers wait for
 * each device's stream. AddConnectionRequest registers a request and queues a bridge request to
 * the data source. OnConnect later attaches the stream, and GetConnectionStream blocks until that
 * happens. CloseConnection marks the request closed and removes it, waking every waiter, including
 * WaitForConnectionClose. All shared state sits in one dictionary guarded by a single lock, which
 * is also the Monitor used for waiting and pulsing.
 */
using System;
using System.IO;
using TorteBex.Library;
using Dormevan.LPort.OpcServer.Interface;

namespace Dormevan.LPort.OpcServer
{
    class DeviceConnectionRequester : System.MarshalByRefObject, IDeviceConnectionRequester
    {
        class ConnectionRequest
        {
            public Stream ConnectionStream;
            public bool IsClosed;
        }

        private readonly LPortDataSource core;
        private readonly System.Collections.Generic.Dictionary<string, ConnectionRequest> requests = new System.Collections.Generic.Dictionary<string, ConnectionRequest>();
        private readonly object locker = new object();

        public DeviceConnectionRequester(LPortDataSource core)
        {
            this.core = core;
        }

        /// <summary>
        /// The request is stored before it is queued, because OnConnect ignores ids it cannot find.
        /// If queuing throws, the entry is removed so nothing waits on a request that will never
        /// connect.
        /// </summary>
        public string AddConnectionRequest(Guid deviceId)
        {
            var request = new ConnectionRequest();
            var requestId = 
                Guid.NewGuid().ToString();
            var deviceState = core.FindDeviceById(deviceId);
            if (deviceState == null)
                throw new Exception("Не найден прибор с Id = " + deviceId);

            lock (locker)
                requests.Add(requestId, request);
            try
            {
                core.Enqueue(new HttpBridgeRequest(deviceState) { ConnectionRequestId = requestId });
            }
            catch
            {
                lock (locker)
                    requests.Remove(requestId);
                throw;
            }

            return requestId;
        }

        /// <summary>
        /// If the timeout runs out with no stream and no close, the loop exits and null is returned
        /// rather than an exception. A closed request throws even if a stream had been attached.
        /// </summary>
        public Stream GetConnectionStream(string requestId, TimeSpan timeout)
        {
            var startTickCount = Environment.TickCount;
            lock (locker)
            {
                var request = requests.FindObject(requestId);
                if (request == null)
                    throw new Exception("Не найден запрос: " + requestId);
                while (request.ConnectionStream == null && !request.IsClosed)
                {
                    // Remaining time is recomputed after every wake-up, so unrelated pulses do not
                    // stretch the total wait. For example, a 5 s timeout with 2 s already elapsed
                    // waits at most 3 s more.
                    var remainingTimeout = timeout - TimeSpan.FromMilliseconds(Environment.TickCount - startTickCount);
                    if (remainingTimeout < TimeSpan.Zero || !System.Threading.Monitor.Wait(locker, remainingTimeout))
                        break;
                }
                if (request.IsClosed)
                    throw new Exception("Не удалось установить соединение");
                return request.ConnectionStream;
            }
        }

        public void CloseConnection(string requestId)
        {
            lock (locker)
            {
                var request = requests.FindObject(requestId);
                if (request == null)
                    throw new Exception("Не найден запрос: " + requestId);
                request.IsClosed = true;
                requests.Remove(requestId);
                System.Threading.Monitor.PulseAll(locker);
            }
        }

        /// <summary>
        /// Returning null gives this remoting object a lease that never expires.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        internal void OnConnect(string requestId, Stream connectionStream)
        {
            lock (locker)
            {
                var request = requests.FindObject(requestId);
                if (request != null)
                {
                    request.ConnectionStream = connectionStream;
                    System.Threading.Monitor.PulseAll(locker);
                }
            }
        }

        /// <summary>
        /// A missing entry counts as closed, since CloseConnection removes requests. Otherwise this
        /// waits up to the timeout and reports whether the close happened.
        /// </summary>
        internal bool WaitForConnectionClose(string requestId, TimeSpan timeout)
        {
            var startTickCount = Environment.TickCount;
            lock (locker)
            {
                var request = requests.FindObject(requestId);
                if (request == null)
                    return true;
                while (!request.IsClosed)
                {
                    var remainingTimeout = timeout - TimeSpan.FromMilliseconds(Environment.TickCount - startTickCount);
                    if (remainingTimeout < TimeSpan.Zero || !System.Threading.Monitor.Wait(locker, remainingTimeout))
                        break;
                }
                return request.IsClosed;
            }
        }
    }
}
