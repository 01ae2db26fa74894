// Stand-in for a TRF field device (stubs/LPortDevice, not a real device): the transports of one device on 127.0.0.1 -
// tcp-trf (raw TRF on a TCP socket), udp-lapb-trf (LAPB over UDP, one frame per datagram, without bit stuffing), the
// serial line of a modem call (a TCP socket carrying bit-stuffed LAPB frames, as 004's at-lapb-trf path writes them) and
// http-trf (the GETs of 007's HttpTrfProtocol); LAPB is 003's LapbConnectionStream, UDP is 007's UdpChannelManager.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Dormevan.IO.Lapb;
using Dormevan.LPort.Trf;

namespace Dormevan.Stubs.LPortDevice
{
	public class DeviceHost : IDisposable
	{
		const int LapbChunk = 1000; // кадр LAPB по UDP читается в 1024 байта, с битстаффингом - до 1500
		public readonly TrfDevice Device;
		/// <summary>Bound ports; 0 - the transport is off.</summary>
		public readonly int TcpPort, UdpPort, SerialPort, HttpPort;
		readonly TcpListener tcp, serial;
		readonly HttpListener http;
		UdpChannelManager udp;
		readonly ConcurrentQueue<byte[]> pendingSos = new();
		volatile bool stopped;

		/// <summary>Ports: null - off, 0 - any free port.</summary>
		public DeviceHost(TrfDevice device, int? tcpPort, int? udpPort = null, int? serialPort = null, int? httpPort = null)
		{
			Device = device;
			if (tcpPort != null)
				TcpPort = Listen(ref tcp, tcpPort.Value, s => Serve(s, int.MaxValue, "tcp"));
			if (serialPort != null)
				SerialPort = Listen(ref serial, serialPort.Value, s => Lapb(new SerialLineStream(s), true, "модем"));
			if (udpPort != null)
			{
				UdpPort = udpPort.Value != 0 ? udpPort.Value : FreePort(SocketType.Dgram, ProtocolType.Udp);
				udp = new UdpChannelManager(UdpPort);
				Background(() =>
				{
					while (!stopped)
					{
						var stream = udp.Accept(TimeSpan.FromSeconds(1), (endPoint, data) => LapbConnectionStream.IsSabm(data, 0, data.Length));
						if (stream != null)
							Background(() => { using (stream) Lapb(stream, false, "udp " + stream.RemoteEndPoint); });
					}
				});
			}
			if (httpPort != null)
			{
				HttpPort = httpPort.Value != 0 ? httpPort.Value : FreePort(SocketType.Stream, ProtocolType.Tcp);
				http = new HttpListener();
				http.Prefixes.Add($"http://127.0.0.1:{HttpPort}/");
				http.Start();
				Background(() => { while (!stopped) { var context = http.GetContext(); Background(() => ServeHttp(context)); } });
			}
		}

		static void Background(Action action) => new Thread(() =>
		{
			try { action(); }
			catch (Exception e) { Program.Log("ошибка: " + e.Message); }
		}) { IsBackground = true }.Start();

		static int FreePort(SocketType type, ProtocolType protocol)
		{
			using var socket = new Socket(AddressFamily.InterNetwork, type, protocol);
			socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			return ((IPEndPoint)socket.LocalEndPoint).Port;
		}

		int Listen(ref TcpListener listener, int port, Action<Stream> serve)
		{
			var l = listener = new TcpListener(IPAddress.Loopback, port);
			l.Start();
			Background(() =>
			{
				while (!stopped)
				{
					var client = l.AcceptTcpClient();
					Background(() => { using (client) serve(client.GetStream()); });
				}
			});
			return ((IPEndPoint)l.LocalEndpoint).Port;
		}

		void Lapb(Stream line, bool bitStuffing, string name)
		{
			using var lapb = new LapbConnectionStream(Device.Model.LapbAddress, new ThreadSafeStreamHolder(line), bitStuffing, LapbSettings.Default);
			Serve(lapb, LapbChunk, name);
		}

		/// <summary>Reads request packets and writes the device's answers (first any SOS packets waiting) until the peer leaves.</summary>
		void Serve(Stream stream, int chunk, string name)
		{
			Program.Log($"{Device.Model.Id}: сеанс {name} открыт");
			try
			{
				byte[] header;
				while ((header = ReadExact(stream, 14, true)) != null)
				{
					var request = header.Concat(ReadExact(stream, BitConverter.ToUInt16(header, 12), false)).ToArray();
					while (pendingSos.TryDequeue(out var sos))
						Send(stream, sos, chunk);
					var answer = Device.Answer(request);
					Program.Log($"{Device.Model.Id}: {(CommandId)request[10]} -> {(answer == null ? "нет ответа" : answer.Length + " байт")}");
					if (answer != null)
						Send(stream, answer, chunk);
				}
			}
			catch (Exception e)
			{
				Program.Log($"{Device.Model.Id}: сеанс {name}: {e.Message}");
			}
			Program.Log($"{Device.Model.Id}: сеанс {name} закрыт");
		}

		/// <summary>null - the peer has closed before the packet began; a timeout before it begins is waited out.</summary>
		static byte[] ReadExact(Stream stream, int count, bool isStart)
		{
			var buffer = new byte[count];
			for (int done = 0; done < count;)
			{
				int n;
				try
				{
					n = stream.Read(buffer, done, count - done);
				}
				catch (TimeoutException) when (isStart && done == 0)
				{
					continue;
				}
				if (n == 0)
					return done == 0 && isStart ? null : throw new EndOfStreamException();
				done += n;
			}
			return buffer;
		}

		static void Send(Stream stream, byte[] data, int chunk)
		{
			for (int pos = 0; pos < data.Length; pos += chunk)
				stream.Write(data, pos, Math.Min(chunk, data.Length - pos));
			stream.Flush();
		}

		void ServeHttp(HttpListenerContext context)
		{
			var url = context.Request.Url;
			var query = context.Request.QueryString;
			DateTime At(string name) => DateTime.Parse(query[name], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
			byte[] body = null;
			try
			{
				switch (url.AbsolutePath.Trim('/'))
				{
					case "config":
						body = LPortTrfParser.UnparseConfigRequest().SelectMany(Device.Answer).ToArray();
						break;
					case "da":
						body = Device.Answer(LPortTrfParser.UnparseDaRequest(0, 0)[0]);
						break;
					case "hda":
					case "hda_journal":
						body = Device.Answer(LPortTrfParser.UnparseHdaRequest(0, 0, url.AbsolutePath.EndsWith("journal") ? HdaDataKind.Journal : HdaDataKind.Statistics,
							At("from"), At("to"), query["items"].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray())[0]);
						break;
					case "scgi/adjtime":
						Device.AdjustClock(int.Parse(url.Query.TrimStart('?'), CultureInfo.InvariantCulture));
						body = Array.Empty<byte>();
						break;
				}
				Program.Log($"{Device.Model.Id}: http {url.PathAndQuery} -> {(body == null ? "404" : body.Length + " байт")}");
				context.Response.StatusCode = body == null ? 404 : 200;
				context.Response.OutputStream.Write(body ?? Array.Empty<byte>());
			}
			catch (Exception e)
			{
				Program.Log($"{Device.Model.Id}: http {url.PathAndQuery}: {e.Message}");
				context.Response.StatusCode = 400;
			}
			context.Response.Close();
		}

		/// <summary>SOS inside the next session: sent before the answer to the next request.</summary>
		public void QueueSos(bool journal) => pendingSos.Enqueue(Device.SosPacket(journal));

		/// <summary>SOS call to the server's UDP SOS listener: LAPB address 0 without bit stuffing, the packet, then the line is dropped.</summary>
		public void CallSosUdp(string host, int port, bool journal)
		{
			udp ??= new UdpChannelManager(FreePort(SocketType.Dgram, ProtocolType.Udp));
			using var stream = udp.Connect(host, port);
			SendSos(stream, false, journal);
		}

		/// <summary>SOS call through the modem stand-in (a TCP port that rings the server's modem): bit-stuffed LAPB, address 0.</summary>
		public void CallSosModem(string host, int port, bool journal)
		{
			using var client = new TcpClient(host, port);
			SendSos(new SerialLineStream(client.GetStream()), true, journal);
		}

		void SendSos(Stream line, bool bitStuffing, bool journal)
		{
			// сервер может ответить на звонок не сразу: несколько попыток установить LAPB
			LapbConnectionStream lapb = null;
			for (int i = 0; lapb == null; i++)
				try { lapb = new LapbConnectionStream(0, new ThreadSafeStreamHolder(line), bitStuffing, LapbSettings.Default); }
				catch (Exception) when (i < 2) { }
			using var link = lapb;
			Send(lapb, Device.SosPacket(journal), LapbChunk);
			// ждем, пока сервер прочтет пакет и сам разорвет связь (или 5 с)
			lapb.ReadTimeout = 5000;
			try { lapb.Read(new byte[1], 0, 1); }
			catch (Exception) { }
			Program.Log($"{Device.Model.Id}: SOS отправлен");
		}

		public void Dispose()
		{
			stopped = true;
			tcp?.Stop();
			serial?.Stop();
			if (http != null)
				http.Close();
		}
	}

	/// <summary>A socket as a serial line: a read timeout comes out as TimeoutException, which LAPB waits through.</summary>
	public class SerialLineStream : Stream
	{
		readonly Stream inner;
		public SerialLineStream(Stream inner) { this.inner = inner; }

		public override int Read(byte[] buffer, int offset, int count)
		{
			try { return inner.Read(buffer, offset, count); }
			catch (IOException e) when (e.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut }) { throw new TimeoutException(e.Message, e); }
		}

		public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
		public override bool CanTimeout => true;
		public override int ReadTimeout { get => inner.ReadTimeout; set => inner.ReadTimeout = value; }
		public override int WriteTimeout { get => inner.WriteTimeout; set => inner.WriteTimeout = value; }
		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => true;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override void Flush() => inner.Flush();
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
		protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
	}
}
