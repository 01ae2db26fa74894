/*
 * Shares one local UDP port among several remote peers. A background thread receives every
 * datagram and puts it into a queue kept per remote endpoint, and streams created by Connect or
 * Accept take frames out with Receive. A datagram from an endpoint with no queue is offered to
 * waiting Accept calls, whose filter decides whether that sender becomes a new peer. The queue
 * table and the pending accepts are guarded by one lock, which is also the monitor for every wait
 * and wakeup.
 */
using System.Net;
using System.Net.Sockets;


using TorteBex.Library;

namespace Dormevan.LPort.Trf;

public class UdpChannelManager
{
    private UdpClient udpClient;
    private Socket clientSocket;
    /// <summary>
    /// Keyed by IPEndPoint, which compares by address and port, so each remote peer has at most one
    /// queue.
    /// </summary>
    private Dictionary<IPEndPoint, Queue<byte[]>> receivedDataQueues = new Dictionary<IPEndPoint, Queue<byte[]>>();
    private object locker = new object();
    /// <summary>
    /// Accept calls still waiting for their first datagram; the receiving thread fills in the
    /// RemoteEndPoint of the one it picks.
    /// </summary>
    private List<AcceptRequest> acceptRequests = new List<AcceptRequest>();

    public UdpChannelManager(int localPort)
    {
        // Binding happens here, so a port already in use makes the constructor throw before the
        // thread starts.
        udpClient = new UdpClient(localPort);
        clientSocket = udpClient.Client;

        // As a background thread, it does not keep the process alive on exit.
        Thread thread = new Thread(new ThreadStart(ReceivingThread))
        {
            Name = $"Слушающий поток UDP({localPort})",
            IsBackground = true
        };

        thread.Start();
    }

    /// <summary>
    /// Resolves the host on each call; nothing is sent here.
    /// </summary>
    public UdpStream Connect(string host, int port)
    {
        return new UdpStream(Resolve(host, port), this, isSos: false);
    }

    /// <summary>
    /// Blocks for up to timeout waiting for a datagram from an unknown endpoint that filter
    /// accepts, and returns null if none arrives.
    /// </summary>
    public UdpStream Accept(TimeSpan timeout, Func<IPEndPoint, byte[], bool> filter)
    {
        IPEndPoint remoteEndPoint;

        if (!this.WaitForSos(out remoteEndPoint, timeout, filter))
            return null;

        return new UdpStream(remoteEndPoint, this, isSos: true);
    }

    private static IPEndPoint Resolve(string host, int port)
    {
        // Uses the first IPv4 address DNS returns, since the socket is IPv4, else the first address.
        IPAddress[] hostAddresses = Dns.GetHostAddresses(host);

        return new IPEndPoint(
            hostAddresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? hostAddresses.First(),
            port);
    }

    /// <summary>
    /// Throws when the endpoint already has a queue, so two streams cannot share one peer.
    /// </summary>
    internal void Register(IPEndPoint remoteEndPoint)
    {
        lock (locker)
        {
            if (receivedDataQueues.ContainsKey(remoteEndPoint))
                throw new Exception("Попытка одновременного соединения с одним и тем же IP-адресом и портом");

            receivedDataQueues.Add(remoteEndPoint, new Queue<byte[]>());
        }
    }

    /// <summary>
    /// With its queue removed, later Receive calls for that endpoint throw, and its datagrams are
    /// offered to pending accepts again.
    /// </summary>
    internal void Unregister(IPEndPoint remoteEndPoint)
    {
        lock (locker)
        {
            receivedDataQueues.Remove(remoteEndPoint);
        }
    }

    /// <summary>
    /// Sends directly on the socket without taking the lock; a partial send is turned into an
    /// exception.
    /// </summary>
    internal void Send(IPEndPoint remoteEndPoint, byte[] buffer, int offset, int count)
    {
        int bytesSent = clientSocket.SendTo(buffer, offset, count, SocketFlags.None, remoteEndPoint);

        if (bytesSent < count)
            throw new Exception($"Отправлено меньше чем ожидалось ({bytesSent} < {count})");
    }

    /// <summary>
    /// Waits up to timeout for the oldest frame from remoteEndPoint and returns null on timeout.
    /// </summary>
    internal byte[] Receive(IPEndPoint remoteEndPoint, TimeSpan timeout)
    {
        var tickCount = Environment.TickCount;
        lock (locker)
        {
            while (true)
            {
                // Looked up again after every wake, because the endpoint may be unregistered while
                // this thread waits; a null result counts as not registered.
                var queue = DictionaryHlp3.FindObject( receivedDataQueues, remoteEndPoint);

                if (queue == null)
                    throw new Exception("Не зарегистрирован адрес: " + remoteEndPoint);
                
                if (queue.Count > 0)
                {
                    Monitor.PulseAll(locker);

                    return queue.Dequeue();
                }

                // The remaining time is recomputed after each wake. For example, a 500 ms timeout
                // woken after 200 ms waits at most 300 ms more, so pulses meant for other
                // endpoints do not extend the total wait.
                TimeSpan timeSpan = timeout - TimeSpan.FromMilliseconds( 
                    Environment.TickCount - tickCount);

                // Wait releases the lock while sleeping and returns false when the time runs out
                // without a pulse.
                if ((timeSpan <= TimeSpan.Zero) || !Monitor.Wait(locker, timeSpan))
                    break; 
            }

            return null;
        }
    }

    /// <summary>
    /// Registers an accept request, then waits on the lock until the receiving thread gives it an
    /// endpoint or time runs out. The finally block removes the request in every case.
    /// </summary>
    private bool WaitForSos(out IPEndPoint remoteEndPoint, TimeSpan timeout, 
        Func<IPEndPoint, byte[], bool> filter)
    {
        int tickCount = Environment.TickCount;
        lock (locker)
        {
            AcceptRequest acceptRequest = new AcceptRequest() {Filter = filter};
            acceptRequests.Add(acceptRequest);
            try
            {
                while (true)
                {
                    if (acceptRequest.RemoteEndPoint != null)
                    {
                        remoteEndPoint = acceptRequest.RemoteEndPoint;
                        return true;
                    }
                    TimeSpan timeSpan = timeout - TimeSpan.FromMilliseconds( 
                        Environment.TickCount - tickCount);
                    if ((timeSpan <= TimeSpan.Zero) || !Monitor.Wait(locker, timeSpan))
                        break;
                }
                // Checked once more after a timed-out wait, because an endpoint set while this
                // thread was reacquiring the lock still counts.
                remoteEndPoint = acceptRequest.RemoteEndPoint;
                return remoteEndPoint != null;
            }
            finally
            {
                acceptRequests.Remove(acceptRequest);
            }
        }
    }

    private void ReceivingThread()
    {
        TraceHlp2.Write( "Запущен");
        try
        {
            while (true)
            {
                try
                {
                    // Placeholder that Receive overwrites with the sender's address and port.
                    IPEndPoint endPoint = new IPEndPoint( IPAddress.Any, 0);
                    
                    // Blocks outside the lock, so streams can read and register while this thread
                    // waits for data.
                    byte[] bytes = udpClient.Receive(ref endPoint);

                    lock (locker)
                    {
                        Queue<byte[]> queue = DictionaryHlp3.FindObject(
                            receivedDataQueues, endPoint);

                        if (queue == null)
                        {
                            // Only requests still without an endpoint are offered the frame, in
                            // the order the Accept calls were made; each filter runs while the
                            // lock is held.
                            AcceptRequest acceptRequest = acceptRequests.FirstOrDefault(
                                request =>
                                    (request.RemoteEndPoint == null) && 
                                    request.Filter(endPoint, bytes));

                            if (acceptRequest == null)
                            {
                                TraceHlp2.Write(
                                    "UDP({0}): Нет подходящего обработчика входящего UDP пакета. Игнорируем пришедшие данные",
                                    endPoint);
                                continue;
                            }
                            // The new peer gets its queue at once and the first datagram is
                            // enqueued below, so the accepted stream can read the very frame that
                            // matched the filter.
                            acceptRequest.RemoteEndPoint = endPoint;
                            queue = new Queue<byte[]>();
                            receivedDataQueues.Add(endPoint, queue);
                            Monitor.PulseAll(locker);
                        }

                        // A queue holds at most 10 frames. At 10, the oldest are dropped down to 9
                        // before the new frame is added, so the newest data wins.
                        if (queue.Count >= 10)
                        {
                            TraceHlp2.Write(
                                "UDP({0}): Очередь входящих данных переполнена ({1} кадров). Выталкиваем старые кадры.",
                                endPoint, queue.Count);
                            while (queue.Count >= 10)
                                queue.Dequeue();
                        }

                        queue.Enqueue(bytes);
                        // Wakes every waiter, because Receive calls for all endpoints and the
                        // Accept calls share one monitor.
                        Monitor.PulseAll(locker);
                    }
                }
                catch (Exception ex)
                {
                    // Any receive or routing error is logged and the loop pauses one second before
                    // continuing, so a single failure does not end the thread.
                    TraceHlp2.WriteException( ex);
                    Thread.Sleep(TimeSpan.FromSeconds(1.0));
                }
            }
        }
        catch (Exception ex)
        {
            TraceHlp2.WriteException(ex);
        }
        finally
        {
            TraceHlp2.Write("Остановлен");
        }
    }

    /// <summary>
    /// A null RemoteEndPoint means the request is still open.
    /// </summary>
    private class AcceptRequest
    {
        public Func<IPEndPoint, byte[], bool> Filter;
        public IPEndPoint RemoteEndPoint;
    }
}
