/*
 * Builds LPort devices from connection URLs by mapping the URL scheme to a channel implementation,
 * after first offering the scheme to an optional driver provider. Binary TRF schemes are layered
 * bottom-up: a modem, UDP or TCP transport, then for modem and UDP a LAPB link, with stream
 * wrappers between layers that trace traffic to per-device log files and report byte counts
 * through the builder's callbacks. Public fields configure logging, callbacks and shared services,
 * and must be set before CreateDevice is called. A shared CaptureManager, when set, lets only one
 * channel at a time use a given modem address or UDP endpoint.
 */
namespace Dormevan.LPort.OpcServer
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using GsmSocket;
    using Dormevan.AtModem;
    using Dormevan.IO.Lapb;
    using Dormevan.LPort.Channels;
    using Dormevan.LPort.Remote;
    using Dormevan.LPort.Trf;
    using Dormevan.LPort.Trf.Protocols;
    using TorteBex.Library;
    using System.Diagnostics;

    public class LPortDeviceChannelBuilder
    {
        //Получаем путь для размещения логов логического и транспортного уровней связи
        private static readonly string LogsDir = ApplicationHlp.MapPath("DeviceLogs", false);

        /// <summary>
        /// Console-only source returned by GetChannelLogSource when there are no file logs, so that
        /// case never creates a new TraceSource.
        /// </summary>
        private static readonly TraceSource defaultChannelTraceSource = new TraceSource(channelTraceSourceName, channelDefaultSourceLevel)
        {
            Listeners =
            {
                new SimpleConsoleTraceListener()
            }
        };

        /// <summary>
        /// Encoded and used as the base name of every log file this builder creates.
        /// </summary>
        public string DeviceName;

        //Пишем ли лог логического уровня связи
        public bool IsLogicalLogging;
        //Пишем ли лог транспортного уровня связи
        public bool IsTransportLogging;
        //Пишем ли лог канального уровня связи
        public bool IsChannelLogging;

        /// <summary>
        /// Required for udp-lapb-trf URLs; Create_UdpLapbChannel throws when it is null.
        /// </summary>
        public UdpChannelManagerProvider UdpChannelManagerProvider;

        /// <summary>
        /// Each stream built with the Channel level calls this with the count of bytes written, and
        /// OnBytesReceived with the bytes actually read; they are attached only if set when the
        /// stream is built.
        /// </summary>
        public Executter<int> OnBytesSent;
        public Executter<int> OnBytesReceived;
        /// <summary>
        /// Raised on every read from a Logical-level stream, that is, from data coming out of the
        /// LAPB link.
        /// </summary>
        public Executter OnLogicalResponseReceived;

        //Указывает, использовать ли сжатие данных при обмене по протоколу HTTP.
        public bool UseHttpCompression;

        /// <summary>
        /// Consulted before the built-in schemes; a driver found for the scheme takes over creation
        /// entirely.
        /// </summary>
        public LPortDriverProvider DriverProvider;

        /// <summary>
        /// Shared between builders so that channels to the same address wait for each other; when
        /// null no locking takes place.
        /// </summary>
        public CaptureManager CaptureManager;
        public IModemStatusCallback ModemStatusCallback;

        /// <summary>
        /// Extra log that receives channel-level trace messages in addition to the per-device
        /// channel log.
        /// </summary>
        public Dormevan.LPort.Channels.BinaryFileLog ChannelLog;

        private const string channelTraceSourceName = "LPort.ChannelLevel";
        private const SourceLevels channelDefaultSourceLevel = SourceLevels.Information;

        /// <summary>
        /// Flags for CreateStreamWrapper and may be combined; Channel adds byte counting and
        /// Logical adds the response callback.
        /// </summary>
        [Flags]
        public enum Level : int
        {
            None = 0,
            Channel = 1,
            Logical = 2
        }

        public LPortDeviceChannelBuilder()
        {
        }

        public LPortDevice CreateDevice(string urlString)
        {
            // Passes no channel and no service provider, so schemes that need an AtChannel throw
            // through this overload.
            return CreateDevice(null, urlString, null);
        }

        public LPortDevice CreateDevice(IChannel channel, string urlString, IServiceProvider serviceProvider)
        {
            return new LPortDevice(CreateLPortChannel(channel, urlString, serviceProvider));
        }

        // Создает LPort-канал, через который затем идет dms-общение
        private ILPort CreateLPortChannel(IChannel channel, string urlString, IServiceProvider serviceProvider)
        {
            TraceHlp2.AddMessage("CreateLPortChannel({0})", urlString);

            Uri requestUri = new Uri(urlString);
            // A driver registered for the scheme wins even over the built-in schemes handled
            // below.
            ILPortDriver driver = DriverProvider != null ? DriverProvider.FindDriver(requestUri.Scheme) : null;
            if (driver != null)
            {
                return driver.CreateLPortLink(channel, urlString, serviceProvider, this);
            }

            switch (requestUri.Scheme)
            {
                case "dll":
                    // Drops the leading slash so the path is mapped relative to the application,
                    // e.g. "/Plugins/Drv.dll" becomes "Plugins/Drv.dll".
                    string dllRelativePath = requestUri.AbsolutePath.Substring(1);

                    // The query minus its leading '?' is the full type name, so the URL must carry
                    // a query.
                    string dllTypeName = requestUri.Query.Substring(1);

                    Assembly assembly = Assembly.LoadFrom(ApplicationHlp.MapPath(dllRelativePath, false));

                    return (ILPort)assembly.CreateInstance(dllTypeName);

                case "tcp":
                    return new LPortChannelTcp(urlString);

                case "gsm-lapb-trf":
                case "tapi-lapb-trf":
                case "gsm-lapb-lapb-trf":
                case "serial-lapb-trf":
                case "at-lapb-trf":
                case "udp-lapb-trf":
                case "tcp-trf":
                    // These schemes all go through a binary channel wrapped in the TRF protocol;
                    // CreateBinaryChannel picks the transport.
                    return CreateChannelTrf(channel, urlString, serviceProvider);

                case "file-trf":
                    // Reads TRF data from a file rather than a live connection, so no binary
                    // channel or transport logs are created.
                    return CreateChannelFileTrf(urlString, serviceProvider);

                case "http-trf":
                case "https-trf":
                    // Default ports 80 and 443.
                    bool isHttps = requestUri.Scheme == "https-trf";
                    return new LPortChannelTrf(null, new LPortTrfBridge(new HttpTrfProtocol(requestUri.Host,
                        requestUri.IsDefaultPort ? (isHttps ? 443 : 80) : requestUri.Port, UseHttpCompression, isHttps, null), serviceProvider));

                case "opc.tcp":
                    // Port 4840 is used when the URL gives none.
                    return new TrfOpcUaClient(requestUri.Host, requestUri.IsDefaultPort ? 4840 : requestUri.Port)
                    {
                        OnBytesSent = v =>
                        {
                            if (OnBytesSent != null)
                            {
                                OnBytesSent(v);
                            }
                        },

                        OnBytesReceived = v =>
                        {
                            if (OnBytesReceived != null)
                            {
                                OnBytesReceived(v);
                            }
                        }
                    };

                default:
                    throw new Exception("Неподдерживаемая схема URL: " + urlString);
            }
        }

        /// <summary>
        /// True for every scheme that talks to the device through a binary TRF protocol, including
        /// the gsm, gsm-(lapb-)http and at-lapb-http(s) schemes that CreateLPortChannel itself rejects. Returns false for
        /// unparsable or relative strings instead of throwing.
        /// </summary>
        public static bool IsBinaryConfigNeeded(string urlString)
        {
            Uri requestUri = UriHlp.TryParse(urlString, UriKind.Absolute);
            if (requestUri == null)
            {
                return false;
            }

            switch (requestUri.Scheme)
            {
                case "gsm":
                case "gsm-http-trf":
                case "gsm-lapb-http-trf":
                case "at-lapb-http-trf":
                case "at-lapb-https-trf":
                case "http-trf":
                case "https-trf":
                case "gsm-lapb-trf":
                case "tapi-lapb-trf":
                case "gsm-lapb-lapb-trf":
                case "serial-lapb-trf":
                case "at-lapb-trf":
                case "udp-lapb-trf":
                case "tcp-trf":
                case "file-trf":
                case "opc.tcp":
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Uses IsChannelLogging and the ".channel.log" suffix, giving a file named after the
        /// encoded DeviceName.
        /// </summary>
        public BinaryFileLog CreateChannelLogIfNeeded()
        {
            return CreateLogIfNeeded(IsChannelLogging, ".channel.log");
        }

        public BinaryFileLog CreateTransportLogIfNeeded()
        {
            return CreateLogIfNeeded(IsTransportLogging, ".transport.log");
        }

        /// <summary>
        /// Also keyed on IsTransportLogging, so turning on transport logging produces both the
        /// .transport.log and the .lapb.log files.
        /// </summary>
        private BinaryFileLog CreateLapbLogIfNeeded()
        {
            return CreateLogIfNeeded(IsTransportLogging, ".lapb.log");
        }

        private BinaryFileLog CreateLogicalLogIfNeeded()
        {
            return CreateLogIfNeeded(IsLogicalLogging, ".logical.log");
        }

        public BinaryFileLog CreateLogIfNeeded(bool isNeeded, string extension)
        {
            return CreateLogIfNeeded(isNeeded, LogsDir, DeviceName, extension);
        }

        /// <summary>
        /// Returns null when logging is off or the file cannot be created. Callers treat null as
        /// "no log", so a log failure never stops the connection. Each file is capped at
        /// BinaryFileLog.DefaultMaxLogSize bytes (10 MiB).
        /// </summary>
        internal static BinaryFileLog CreateLogIfNeeded(bool isNeeded, string dir, string logName, string extension)
        {
            if (isNeeded)
            {
                try
                {
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    return new BinaryFileLog(Path.Combine(dir, string.Format("{0}{1}", FileHlp2.EncodeForFileName(logName), extension)), BinaryFileLog.DefaultMaxLogSize);
                }
                catch (Exception e)
                {
                    TraceHlp2.WriteException(e);
                }
            }

            return null;
        }

        /// <summary>
        /// Wraps the stream without changing data; handlers are attached in order: file tracing,
        /// then byte counting for Channel, then the response callback for Logical.
        /// </summary>
        public Stream CreateStreamWrapper(Stream stream, string targetName, BinaryFileLog fileLog, Level level)
        {
            var streamWrapper = new StreamWrapper(stream);
            if (fileLog != null)
            {
                StreamWrapperHlp.AddTracing(streamWrapper, targetName, fileLog);
            }

            if ((level & Level.Channel) != 0)
            {
                AddTrafficCounting(streamWrapper);
            }

            if ((level & Level.Logical) != 0 && OnLogicalResponseReceived != null)
            {
                // Fires even when the read returns zero bytes.
                streamWrapper.OnRead += (buffer, offset, count, bytesRead) => OnLogicalResponseReceived();
            }

            return streamWrapper;
        }

        /// <summary>
        /// Checks each callback only once here, so a callback set later has no effect on this
        /// wrapper.
        /// </summary>
        private void AddTrafficCounting(StreamWrapper wrapper)
        {
            if (OnBytesReceived != null)
            {
                wrapper.OnRead += (buffer, offset, count, bytesRead) => OnBytesReceived(bytesRead);
            }

            if (OnBytesSent != null)
            {
                wrapper.OnWrite += (buffer, offset, count) => OnBytesSent(count);
            }
        }

        private LPortChannelTrf CreateChannelTrf(IChannel channel, string urlString, IServiceProvider serviceProvider)
        {
            // If building the protocol or bridge throws, the using block disposes the binary
            // channel; Release hands it over to LPortChannelTrf once construction succeeds.
            using (var binaryChannel = DisposeWrapper.Wrap(CreateBinaryChannel(channel, urlString)))
            {
                var lPortTrfBridge = new LPortTrfBridge(new BinaryTrfProtocol(binaryChannel.Value), serviceProvider);

                return new LPortChannelTrf(
                    binaryChannel.Release(),
                    lPortTrfBridge);
            }
        }

        private IBinaryChannel CreateBinaryChannel(IChannel channel, string urlString)
        {
            Uri requestUri = new Uri(urlString);

            AtChannel modemChannel;
            switch (requestUri.Scheme)
            {
                case "gsm-lapb-trf":
                case "at-lapb-trf":
                    // Modem schemes dial over a channel supplied by the caller; the URL host is
                    // the number dialed.
                    modemChannel = channel as AtChannel;
                    if (modemChannel == null)
                    {
                        throw new Exception(String.Format("Требуется AtChannel, а задан {0}", channel ?? (object)"<null>"));
                    }

                    // LAPB port 0 is used when the URL has no port.
                    return Create_AtLapbChannel(modemChannel.SerialPort, requestUri.Host,
                        !requestUri.IsDefaultPort ? requestUri.Port : 0, modemChannel.ModemSettings);

                case "udp-lapb-trf":
                    // Splits the path into at most three parts, e.g. "/7/bitstuffing" gives "",
                    // "7" and "bitstuffing": LAPB address 7 with bit stuffing on; "/7" gives
                    // address 7 without it.
                    string[] addressAndBitStuffing = requestUri.AbsolutePath.Split(new[] { '/', '\\' }, 3);
                    int lapbAddressFromUri = addressAndBitStuffing.Length >= 2 ? addressAndBitStuffing[1].ToTypeOrDefault<int>() : 0;
                    // The comparison ignores case, so "BitStuffing" also enables it.
                    bool useBitStuffingFromUri = addressAndBitStuffing.Length >= 3 && string.Compare(addressAndBitStuffing[2], "bitstuffing", true) == 0;
                    // UDP defaults to port 5557.
                    return Create_UdpLapbChannel(requestUri.Host, requestUri.IsDefaultPort ? 5557 : requestUri.Port, lapbAddressFromUri, useBitStuffingFromUri);

                case "tcp-trf":
                    string tcpHost = requestUri.Host;
                    // TCP defaults to port 5558 and carries TRF directly, without a LAPB layer.
                    int tcpPort = requestUri.IsDefaultPort ? 5558 : requestUri.Port;
                    return new TcpChannel(tcpHost, tcpPort);

                default:
                    throw new Exception("Неподдерживаемая схема URL: " + urlString);
            }
        }

        /// <summary>
        /// Создает канал для связи через модем.
        /// </summary>
        private LapbBinaryChannel Create_AtLapbChannel(ISerialPort serialPort, string gsmAddress, int lapbPort, ModemSettings modemSettings)
        {
            // Blocks while another channel holds the same modem address, and keeps it held for the
            // lifetime of the returned channel. Each resource is wrapped so that a failure at any
            // later step disposes everything acquired so far, while on success every one is
            // released into the Disposer that the returned channel owns. The stack from bottom to
            // top is the modem data stream, a synchronized stream, a channel-level tracing and
            // counting wrapper, the LAPB link, and a logical-level wrapper.
            using (var atChannelCapture = DisposeWrapper.Wrap(Capture(string.Format("at:{0}", gsmAddress))))
            {
                using (var channelLog = DisposeWrapper.Wrap(CreateChannelLogIfNeeded()))
                {
                    // The channel trace source also receives dialing messages from the AT
                    // connection, not only traffic.
                    var channelLogSource = GetChannelLogSource(channelLog.Value, ChannelLog);
                    using (var transportLog = DisposeWrapper.Wrap(CreateTransportLogIfNeeded()))
                    {
                        using (var atConnection = DisposeWrapper.Wrap(EstablishAtConnection(serialPort, gsmAddress, modemSettings, channelLogSource)))
                        {
                            string serialPortName = serialPort.PortName;
                            // Written to the port's diagnostics so the connection state is visible
                            // outside this builder.
                            serialPort.Diagnostics.ModemDeviceInfo = string.Format("Дозвонились до {0}. Передача данных...", gsmAddress); // чтобы отображалось в диагностике
                            channelLogSource.TraceInformation("{0}: Дозвонились до {1}. Передача данных...", serialPortName, gsmAddress);
                            using (var syncStream = DisposeWrapper.Wrap(new SynchronizedStream(atConnection.Value.DataStream, false)))
                            {
                                using (var lapbLog = DisposeWrapper.Wrap(CreateLapbLogIfNeeded()))
                                {
                                    var lapbLogSource = GetLapbTraceSource(lapbLog.Value);
                                    // Bit stuffing is always on for modem links, and the
                                    // connection is named "address#port" in LAPB traces.
                                    using (var lapb = DisposeWrapper.Wrap(new LapbConnectionStream(lapbPort, new ThreadSafeStreamHolder(
                                        CreateStreamWrapper(syncStream.Value, serialPortName, channelLog.Value, Level.Channel)), true, LapbSettings.Default, lapbLogSource, string.Format("{0}#{1}", gsmAddress, lapbPort))))
                                    {
                                        // transportLog.Value is null when logging is off.
                                        transportLog.Value?.Trace(string.Format("LAPB: Установлено соединение с портом {0}", lapbPort));

                                        var logicalStream = CreateStreamWrapper(lapb.Value, string.Format("LAPB({0})", lapbPort), transportLog.Value, Level.Logical);
                                        // The capture is handed to the Disposer as well, so the
                                        // address stays taken until the channel is disposed.
                                        return new LapbBinaryChannel(new Disposer(lapb.Release(), lapbLog.Release(), syncStream.Release(), atConnection.Release(), transportLog.Release(), channelLog.Release(), atChannelCapture.Release()), logicalStream);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private AtConnection EstablishAtConnection(ISerialPort serialPort, string phone, ModemSettings modemSettings, TraceSource channelLogSource)
        {
            try
            {
                // RemoteModemProblemException passes through unchanged, while every other failure
                // is wrapped in ChannelProblemException with the same message, so callers can tell
                // a problem at the remote modem from a local channel failure.
                return RetryHlp.RetryOnException(1, () => new AtConnection(serialPort, phone, modemSettings, channelLogSource, ModemStatusCallback), TimeSpan.FromSeconds(1));
            }
            catch (RemoteModemProblemException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new ChannelProblemException(e.Message, e);
            }
        }

        public static TraceSource GetChannelLogSource(params BinaryFileLog[] logs)
        {
            // A null array or an array holding only nulls falls back to the shared console-only
            // source.
            if (!logs.OrEmpty().Any(log => log != null))
            {
                return defaultChannelTraceSource;
            }

            // Otherwise a new source is built with the console listener plus one file listener per
            // entry, e.g. both the device channel log and ChannelLog.
            var source = new TraceSource(channelTraceSourceName, SourceLevels.Information)
            {
                Listeners =
                {
                    new SimpleConsoleTraceListener()
                }
            };

            foreach (var log in logs)
            {
                source.Listeners.Add(new BinaryFileLogTraceListener(log));
            }

            return source;
        }

        private static TraceSource GetLapbTraceSource(BinaryFileLog log)
        {
            // With no LAPB log, the LAPB stream is given a null trace source.
            if (log == null)
            {
                return null;
            }

            return new TraceSource("LPort.Lapb", SourceLevels.Information)
            {
                Listeners =
                {
                    new BinaryFileLogTraceListener(log)
                }
            };
        }

        /// <summary>
        /// Создает канал для связи через UDP.
        /// </summary>
        private IBinaryChannel Create_UdpLapbChannel(string host, int port, int lapbAddress, bool useBitStuffing)
        {
            return Create_UdpLapbChannel(host, port, lapbAddress, useBitStuffing, null);
        }

        /// <summary>
        /// Создает новое подключение UDP с уже существующим udpStream (нужно для аварийного подключения SOS)
        /// </summary>
        internal IBinaryChannel Create_UdpLapbChannel(UdpStream udpStream, int lapbAddress, bool useBitStuffing)
        {
            // Takes host and port from the existing stream's remote endpoint so the capture key
            // and log names match those of a normal UDP connection to the same peer.
            return Create_UdpLapbChannel(udpStream.RemoteEndPoint.Address.ToString(), udpStream.RemoteEndPoint.Port, lapbAddress, useBitStuffing, udpStream);
        }

        private IBinaryChannel Create_UdpLapbChannel(string host, int port, int lapbAddress, bool useBitStuffing, UdpStream udpStream)
        {
            // Checked before anything is captured or opened.
            if (UdpChannelManagerProvider == null)
            {
                throw new Exception("Для связи по UDP требуется UdpChannelManagerProvider");
            }
            var udpChannelManager = UdpChannelManagerProvider.GetUdpChannelManager();

            // An existing stream marks an SOS connection; it is used instead of opening a new one
            // and is labeled " SOS" in traffic traces.
            bool isSos = udpStream != null;

            // The key is built from the host text, so the same endpoint written as a name and as
            // an address gets separate keys.
            using (var udpChannelCapture = DisposeWrapper.Wrap(Capture(string.Format("udp:{0}:{1}", host, port))))
            {
                using (var channelLog = DisposeWrapper.Wrap(CreateChannelLogIfNeeded()))
                {
                    var channelLogSource = GetChannelLogSource(channelLog.Value, ChannelLog);

                    using (var transportLog = DisposeWrapper.Wrap(CreateTransportLogIfNeeded()))
                    {
                        // From here on the stream, whether passed in or newly connected, is owned
                        // by the wrapper and disposed if a later step fails.
                        using (var udpStreamHolder = DisposeWrapper.Wrap(udpStream ?? udpChannelManager.Connect(host, port)))
                        {
                            using (var lapbLog = DisposeWrapper.Wrap(CreateLapbLogIfNeeded()))
                            {
                                var lapbLogSource = GetLapbTraceSource(lapbLog.Value);
                                var connectionId = string.Format("{0}:{1}#{2}", host, port, lapbAddress);
                                using (var lapb = DisposeWrapper.Wrap(new LapbConnectionStream(lapbAddress, new ThreadSafeStreamHolder(
                                    CreateStreamWrapper(udpStreamHolder.Value, string.Format("UDP({0}:{1}){2}", host, port, isSos ? " SOS" : ""), channelLog.Value, Level.Channel)), useBitStuffing, LapbSettings.Default, lapbLogSource, connectionId)))
                                {
                                    transportLog.Value?.Trace(string.Format("LAPB: Установлено соединение с портом {0}", lapbAddress));

                                    var logicalStream = CreateStreamWrapper(lapb.Value, string.Format("LAPB({0})", connectionId), transportLog.Value, Level.Logical);
                                    // Same ownership transfer as for the modem channel; there is
                                    // no synchronized stream layer here.
                                    return new LapbBinaryChannel(new Disposer(lapb.Release(), lapbLog.Release(), udpStreamHolder.Release(), transportLog.Release(), channelLog.Release(), udpChannelCapture.Release()), logicalStream);
                                }
                            }
                        }
                    }
                }
            }
        }

        private static string GetFullSerialPortName(string host, int port, string serialPortName)
        {
            if (string.IsNullOrEmpty(host))
            {
                return serialPortName;
            }

            return string.Format("{0}:{1}/{2}", host, port, serialPortName);
        }

        private IDisposable CreateTcpBridge(string remoteHost, int remotePort, out string localHost, out int localPort)
        {
            localHost = "localhost";
            localPort = 8080;
            return null;
        }

        private ILPort CreateChannelFileTrf(string urlString, IServiceProvider serviceProvider)
        {
            var uri = new Uri(urlString);
            // The file path is the URL path with all leading slashes removed.
            string filePath = uri.AbsolutePath.TrimStart('/');
            return new LPortChannelTrf(
                null,
                new LPortTrfBridge(new FlashFileTrfProtocol(filePath), serviceProvider));
        }

        private IDisposable Capture(string id)
        {
            // Returns null when no CaptureManager is set, which the callers' DisposeWrapper holds
            // in place of a capture.
            return this.CaptureManager != null ? this.CaptureManager.Capture(id) : null;
        }
    }
}
