// Stand-in for TRF field devices (stubs/LPortDevice, not a real device): a console program that plays the devices of
// a model file on 127.0.0.1. Device k of the file (0-based) listens on each base port + k; a base port of 0 leaves
// that transport off. Console commands start SOS packets and move a device clock.
using System.Globalization;

namespace Dormevan.Stubs.LPortDevice
{
	public static class Program
	{
		const string Usage = @"LPortDevice [--model devices.xml] [--tcp-port 5558] [--udp-port 0] [--serial-port 0] [--http-port 0]
  tcp-trf://127.0.0.1:<tcp-port>, udp-lapb-trf://127.0.0.1:<udp-port>/<lapbAddress>, a modem phone book entry
  NUMBER=127.0.0.1:<serial-port> (at-lapb-trf), http-trf://127.0.0.1:<http-port>; device k uses base port + k.
Console: list | sos [N] [journal] (in the next session) | sos udp HOST:PORT [N] [journal] | sos modem HOST:PORT [N] [journal]
  | clock N SECONDS | quit   (N - device number in the file, 0 by default)";

		public static bool Quiet;

		public static void Log(string s)
		{
			if (!Quiet)
				Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {s}");
		}

		/// <summary>Starts every device of the model file; a base port of null (or 0 on the command line) is off.</summary>
		public static DeviceHost[] Start(string modelPath, int? tcpPort, int? udpPort = null, int? serialPort = null, int? httpPort = null)
		{
			int? Port(int? basePort, int k) => basePort == null ? null : basePort == 0 ? 0 : basePort + k;
			return DeviceModelFile.Load(modelPath).Devices
				.Select((model, k) => new DeviceHost(new TrfDevice(model), Port(tcpPort, k), Port(udpPort, k), Port(serialPort, k), Port(httpPort, k))).ToArray();
		}

		public static int Main(string[] args)
		{
			string model = Path.Combine(AppContext.BaseDirectory, "devices.xml");
			var ports = new Dictionary<string, int> { ["--tcp-port"] = 5558, ["--udp-port"] = 0, ["--serial-port"] = 0, ["--http-port"] = 0 };
			DeviceHost[] hosts;
			try
			{
				for (int i = 0; i < args.Length; i += 2)
				{
					string value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException(args[i]);
					if (args[i] == "--model")
						model = value;
					else if (ports.ContainsKey(args[i]))
						ports[args[i]] = int.Parse(value);
					else
						throw new ArgumentException(args[i]);
				}
				int? On(string name) => ports[name] == 0 ? null : ports[name];
				hosts = Start(model, On("--tcp-port"), On("--udp-port"), On("--serial-port"), On("--http-port"));
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message + Environment.NewLine + Usage);
				return 2;
			}
			foreach (var h in hosts)
				Log($"{h.Device}: tcp {h.TcpPort}, udp {h.UdpPort}, модемная линия {h.SerialPort}, http {h.HttpPort}");

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
				try
				{
					if (w.Count == 0)
						continue;
					bool journal = w.Remove("journal");
					int Device(int at) => w.Count > at ? int.Parse(w[at]) : 0;
					if (w[0] == "quit")
						return 0;
					else if (w[0] == "list")
						foreach (var h in hosts)
							Console.WriteLine(h.Device);
					else if (w[0] == "clock" && w.Count == 3)
						hosts[Device(1)].Device.AdjustClock(int.Parse(w[2], CultureInfo.InvariantCulture));
					else if (w[0] == "sos" && w.Count >= 3 && (w[1] == "udp" || w[1] == "modem"))
					{
						var host = hosts[Device(3)];
						var address = w[2].Split(':');
						var udp = w[1] == "udp";
						new Thread(() =>
						{
							try
							{
								if (udp)
									host.CallSosUdp(address[0], int.Parse(address[1]), journal);
								else
									host.CallSosModem(address[0], int.Parse(address[1]), journal);
							}
							catch (Exception e)
							{
								Log("SOS: " + e.Message);
							}
						}) { IsBackground = true }.Start();
					}
					else if (w[0] == "sos")
						hosts[Device(1)].QueueSos(journal);
					else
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
	}
}
