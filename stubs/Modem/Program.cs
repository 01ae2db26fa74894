// Stand-in for a GSM modem behind the serial-port service (not the real service or modem).
// It listens where Modems.config's <Server port> points and speaks the framing of 001's
// UnetClient/RemoteSerialPort: int32 LE length (= payload + 5), command byte, int32 LE connection
// id, payload; 1 = connect "serial:{port}:{baud}:8:N:1", 2 = data, 3 = disconnect, 4 = control.
// Every opened port name is one modem (ModemLine.cs); ATD numbers come from a phone book.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Dormevan.Stubs.Modem
{
	public static class Program
	{
		internal static readonly Dictionary<string, string> PhoneBook = new Dictionary<string, string>();
		static readonly Dictionary<string, ModemLine> lines = new Dictionary<string, ModemLine>();
		static IPAddress bind = IPAddress.Loopback;

		const string Usage = @"Modem [--port 9000] [--bind 127.0.0.1] [--phone NUMBER=HOST:PORT|busy]... [--phonebook FILE]
      [--ring-listen PORTNAME=TCPPORT]...
Phone book file (default phonebook.txt beside the program): lines NUMBER=HOST:PORT or NUMBER=busy;
--phone entries win over the file's.
--ring-listen: a TCP connection to TCPPORT rings modem PORTNAME; ATA joins it to the serial session.
Console: ring PORTNAME HOST:PORT | hangup PORTNAME | list | quit";

		public static int Main(string[] args)
		{
			int port = 9000;
			string book = Path.Combine(AppContext.BaseDirectory, "phonebook.txt");
			var ringListen = new List<string>();
			try
			{
				for (int i = 0; i < args.Length; i++)
				{
					string v = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException(args[i]);
					switch (args[i])
					{
						case "--port": port = int.Parse(v); break;
						case "--bind": bind = IPAddress.Parse(v); break;
						case "--phone": AddPhone(v); break;
						case "--phonebook": book = v; break;
						case "--ring-listen": ringListen.Add(v); break;
						default: throw new ArgumentException(args[i]);
					}
					i++;
				}
				if (File.Exists(book))
					foreach (var l in File.ReadAllLines(book).Select(l => l.Trim()).Where(l => l != "" && !l.StartsWith("#")))
						AddPhone(l, false);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message + Environment.NewLine + Usage);
				return 2;
			}

			Start(bind, port);
			foreach (var r in ringListen)
			{
				var kv = r.Split('=');
				RingListen(kv[0], int.Parse(kv[1]));
			}

			string cmd;
			while ((cmd = Console.ReadLine()) != null)
			{
				var w = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				try
				{
					if (w.Length == 3 && w[0] == "ring")
						GetLine(w[1]).Ring(Connect(w[2]));
					else if (w.Length == 2 && w[0] == "hangup")
						GetLine(w[1]).NetworkHangUp();
					else if (w.Length == 1 && w[0] == "list")
						lock (lines)
							foreach (var l in lines.Values)
								Console.WriteLine(l);
					else if (w.Length == 1 && w[0] == "quit")
						return 0;
					else if (w.Length > 0)
						Console.WriteLine(Usage);
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message);
				}
			}
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}

		/// <summary>Starts the serial-port service on bindAddress:port (0 - any free port) and returns its port.</summary>
		public static int Start(IPAddress bindAddress, int port, params string[] phones)
		{
			bind = bindAddress;
			foreach (var p in phones)
				AddPhone(p);
			var listener = new TcpListener(bind, port);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			Log($"serial-port service on {bind}:{port}; phone book: {string.Join(", ", PhoneBook.Select(p => p.Key + "=" + p.Value))}");
			Background(() => { while (true) { var c = listener.AcceptTcpClient(); Background(() => Serve(c)); } });
			return port;
		}

		/// <summary>A TCP connection to bind:tcpPort (0 - any free port) rings modem portName; returns the port.</summary>
		public static int RingListen(string portName, int tcpPort)
		{
			var line = GetLine(portName);
			var l2 = new TcpListener(bind, tcpPort);
			l2.Start();
			tcpPort = ((IPEndPoint)l2.LocalEndpoint).Port;
			Log($"calls to {bind}:{tcpPort} ring {portName}");
			Background(() => { while (true) line.Ring(l2.AcceptTcpClient()); });
			return tcpPort;
		}

		static void AddPhone(string entry, bool replace = true)
		{
			var k = entry.IndexOf('=');
			if (k <= 0)
				throw new ArgumentException("phone book entry: " + entry);
			var number = ModemLine.Number(entry.Substring(0, k));
			if (replace || !PhoneBook.ContainsKey(number))
				PhoneBook[number] = entry.Substring(k + 1).Trim();
		}

		internal static void Log(string s) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {s}");

		internal static void Background(ThreadStart f) => new Thread(f) { IsBackground = true }.Start();

		internal static ModemLine GetLine(string name)
		{
			lock (lines)
			{
				if (!lines.TryGetValue(name, out var l))
					lines[name] = l = new ModemLine(name);
				return l;
			}
		}

		internal static TcpClient Connect(string hostPort)
		{
			var k = hostPort.LastIndexOf(':');
			var c = new TcpClient { NoDelay = true };
			if (!c.ConnectAsync(hostPort.Substring(0, k), int.Parse(hostPort.Substring(k + 1))).Wait(TimeSpan.FromSeconds(20)))
			{
				c.Dispose();
				throw new TimeoutException("connect " + hostPort);
			}
			return c;
		}

		/// <summary>One client of the serial-port service; it may open one port at a time.</summary>
		static void Serve(TcpClient c)
		{
			var session = new Session(c);
			ModemLine line = null;
			Log($"service client {c.Client.RemoteEndPoint}");
			try
			{
				var s = c.GetStream();
				var hdr = new byte[4];
				while (ReadFull(s, hdr))
				{
					int len = BinaryPrimitives.ReadInt32LittleEndian(hdr);
					if (len < 5 || len > 1 << 20)
						break;
					var pkt = new byte[len];
					if (!ReadFull(s, pkt))
						break;
					session.ConnId = BinaryPrimitives.ReadInt32LittleEndian(pkt.AsSpan(1, 4));
					var data = pkt.AsSpan(5).ToArray();
					switch (pkt[0])
					{
						case 1:
							var parts = Encoding.UTF8.GetString(data).Split(':');
							if (parts.Length < 2 || parts[0] != "serial" || parts[1] == "")
							{
								session.Send(3, new byte[0]);
								break;
							}
							var next = GetLine(parts[1]);
							if (line != null && line != next)
								line.Detach(session);
							line = next;
							session.Send(1, new byte[0]);
							line.Attach(session);
							break;
						case 2:
							line?.FromDte(data);
							break;
						case 3:
							line?.Detach(session);
							line = null;
							break;
						case 4:
							if (data.Length >= 4)
								line?.Control(BinaryPrimitives.ReadInt32LittleEndian(data));
							break;
					}
				}
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
			{
			}
			finally
			{
				line?.Detach(session);
				session.Close();
				Log("service client gone");
			}
		}

		static bool ReadFull(Stream s, byte[] buf)
		{
			for (int n = 0, r; n < buf.Length; n += r)
				if ((r = s.Read(buf, n, buf.Length - n)) <= 0)
					return false;
			return true;
		}
	}

	/// <summary>Writes frames to one service client.</summary>
	internal class Session
	{
		private readonly TcpClient client;
		public int ConnId = 42;

		public Session(TcpClient client) => this.client = client;

		public void Send(byte cmd, byte[] payload)
		{
			var frame = new byte[payload.Length + 9];
			BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length + 5);
			frame[4] = cmd;
			BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(5), ConnId);
			payload.CopyTo(frame, 9);
			try
			{
				lock (this)
					client.GetStream().Write(frame, 0, frame.Length);
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
			{
			}
		}

		public void Close() => client.Close();
	}
}
