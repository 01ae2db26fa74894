using System.Net;
using System.Net.Sockets;
using Dormevan.LPort.OpcServer;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.LPort.Protocol;
using Dormevan.ModemManagement.Interface;
using Dormevan.Opc;
using Dormevan.Tests.OpcServer;
using TorteBex.Library;
using Xunit;
using DeviceStandIn = Dormevan.Stubs.LPortDevice.Program;
using ModemStandIn = Dormevan.Stubs.Modem.Program;

namespace Dormevan.Tests.Modems;

/// <summary>
/// GSM modems and SOS calls through 004's queues, with the device and modem stand-ins as peers. Without a licence the
/// server polls and listens on nothing; the tests start the queue threads themselves (the code after the licence check).
/// The modem server is at 127.0.0.2: 005's ServerInfo.IsLocalHost takes 127.0.0.1 for the machine's own serial ports.
/// </summary>
public sealed class ModemAndSosTests : IDisposable
{
	static readonly string Model = Path.Combine(AppContext.BaseDirectory, "devices.xml");
	static readonly IPAddress ModemHost = IPAddress.Parse("127.0.0.2");
	/// <summary>
	/// The UDP SOS listener is off, so only the modem path can bring an SOS.
	/// </summary>
	const string ModemSettings = "<LPortServerSettings><IsMainServer>true</IsMainServer><ConnectionSettings><EnableUdpSosListener>false</EnableUdpSosListener>"
		+ "<ModemManager><ConsumerName>LPort</ConsumerName></ModemManager></ConnectionSettings></LPortServerSettings>";
	readonly List<Action> cleanup = new();

	public ModemAndSosTests() => DeviceStandIn.Quiet = true;

	ServerWorld World(string url, string settings)
	{
		var world = new ServerWorld(url, settings);
		cleanup.Add(world.Dispose);
		return world;
	}

	/// <summary>The modem joins the server's pool the way the web UI's modem page saves it (UpdateModemInfos).</summary>
	void AddModem(ServerWorld world, int servicePort, string portName, ModemUsageKind kind)
	{
		// Modems.config is rewritten by SetModems, so its text is saved and written back in
		// cleanup.
		var config = ApplicationHlp.MapPath("Modems.config");
		var text = File.ReadAllText(config);
		// The restore is registered before the change, so it also runs when SetModems throws.
		cleanup.Add(() => { world.Core.SetModems(Array.Empty<IModemInfo>()); File.WriteAllText(config, text); });
		// The modems already in the pool are kept and the new one is appended.
		world.Core.SetModems(world.Core.GetModemInfos().Select(m => (IModemInfo)new ModemInfoWrapper(m)).Append(new ModemInfoWrapper(new ModemInfo
			{ ModemId = portName, ServerInfo = new ServerInfo { Host = ModemHost.ToString(), Port = servicePort }, PortName = portName, UsageKind = kind })));
	}

	Action Start(ServerWorld world, string queue)
	{
		// The stop action goes to cleanup, so a queue a test leaves running is still stopped.
		var stop = world.StartPollingThread(queue);
		cleanup.Add(stop);
		return stop;
	}

	IItem T1(ServerWorld world) => world.Device.GetItemChildren(world.Device.GetItemChildren(null).First(i => i.Name == "Котельная")).First(i => i.Name == "T1");

	/// <summary>
	/// Reads the device's configuration through the Direct queue, stops that queue and subscribes to T1 as an OPC
	/// session does (DaServerState over LPortDataSource2); afterwards only an SOS call brings T1 a value.
	/// </summary>
	DaItem SubscribeToT1(ServerWorld world)
	{
		var stop = Start(world, "Direct");
		// The configuration must be read before the queue stops; after that nothing polls T1.
		ServerWorld.WaitFor(() => world.Device.Config != null, 60);
		stop();
		var source = new LPortDataSource2(world.Core, ':', Dormevan.LPort.OpcServer.Util.NameEncoders.NameSeparatorEscaper.ColonSeparatorEscaper);
		// ItemAdded is a static event shared by every session, so the handler is removed in
		// cleanup.
		Action<DaServerState, DaItem> onItemAdded = world.Core.OnDaItemAdded;
		DaServerState.ItemAdded += onItemAdded;
		// The session lives only while this returns true; cleanup ends it by clearing the flag.
		var alive = true;
		cleanup.Add(() => { alive = false; DaServerState.ItemAdded -= onItemAdded; });
		var state = DaServerState.CreateForUa("sos", "тест", () => alive);
		var group = new DaGroupState(state, source, "g", 1000, true, 1, 0, 0, 0);
		state.AddGroup(group);
		var node = (BaseNode)source.FindNode(null);
		foreach (var name in new[] { world.Device.Name, "Котельная", "T1" })
			node = node.GetChildren().First(n => n.Name == name);
		var item = new DaItem(group, 1, source.GetItemId(node), node, null) { IsActive = true };
		group.AddServerItem(item);
		// Waiting for exactly one advising makes sure the core has taken the subscription before
		// the SOS arrives.
		ServerWorld.WaitFor(() => world.Core.FindAllDaAdvisings(world.Device).Length == 1);
		// Polling has stopped, so T1 has no value yet; any later value can only come from the SOS.
		Assert.Null(item.LastValue?.Value);
		return item;
	}

	static void AssertT1(OpcValue value)
	{
		Assert.Equal(OpcQuality.Good, value.Quality);
		Assert.InRange(Convert.ToDouble(value.Value), 55, 65);
	}

	[Fact]
	public void DeviceIsPolledThroughAModemWhichIsThenFree()
	{
		var device = DeviceStandIn.Start(Model, null, serialPort: 0)[0];
		cleanup.Add(device.Dispose);
		var service = ModemStandIn.Start(ModemHost, 0, "7001=127.0.0.1:" + device.SerialPort);
		var world = World("at-lapb-trf://7001", ModemSettings);
		AddModem(world, service, "ttyK0", ModemUsageKind.Polling);
		// at- addresses go to the AT queue, which is the only queue started here.
		Assert.Equal("AT", world.Core.GetQueueNameForDevice(world.Device));
		Start(world, "AT");

		ServerWorld.WaitFor(() => world.Device.Config != null, 60);
		var read = new TaskCompletionSource<OpcValue>();
		world.Core.AsyncRead(world.Device, T1(world), (v, e) => read.SetResult(v));
		Assert.True(read.Task.Wait(TimeSpan.FromSeconds(60)));
		AssertT1(read.Task.Result);
		// After the read the modem must go back to the pool, not stay captured.
		ServerWorld.WaitFor(() => !world.Core.GetModemInfos().Single().IsCaptured, 30);
	}

	/// <summary>The old gsm-* addresses go to the "Old" queue, which does not exist: such devices are not polled.</summary>
	[Fact]
	public void OldGsmAddressGoesToNoQueue()
	{
		var world = World("gsm-lapb-trf://100", ModemSettings);
		Assert.Equal("Old", world.Core.GetQueueNameForDevice(world.Device));
		Assert.DoesNotContain("Old", world.Core.GetQueuesByName().Keys);
	}

	[Fact]
	public void SosCallThroughAModemReachesTheSubscribers()
	{
		var device = DeviceStandIn.Start(Model, 0)[0];
		cleanup.Add(device.Dispose);
		var service = ModemStandIn.Start(ModemHost, 0);
		var ring = ModemStandIn.RingListen("ttyK1", 0);
		var world = World("tcp-trf://127.0.0.1:" + device.TcpPort, ModemSettings);
		AddModem(world, service, "ttyK1", ModemUsageKind.Listening);
		var item = SubscribeToT1(world);

		Start(world, "AT.SOS");
		device.CallSosModem(ModemHost.ToString(), ring, false);
		ServerWorld.WaitFor(() => item.LastValue?.Value != null);
		AssertT1(item.LastValue);
	}

	[Fact]
	public void DeviceIsPolledOverUdpLapbAndItsUdpSosReachesTheSubscribers()
	{
		int sosPort;
		// The probe only finds a free port and releases it at once, so the server can bind that
		// port.
		using (var probe = new UdpClient(0))
			sosPort = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
		var device = DeviceStandIn.Start(Model, null, udpPort: 0)[0];
		cleanup.Add(device.Dispose);
		// The same port serves as the SOS listener port and as the local UDP port.
		var world = World($"udp-lapb-trf://127.0.0.1:{device.UdpPort}", "<LPortServerSettings><IsMainServer>true</IsMainServer><ConnectionSettings><EnableUdpSosListener>true</EnableUdpSosListener>"
			+ $"<UdpSosListenerPort>{sosPort}</UdpSosListenerPort><UdpLocalPort>{sosPort}</UdpLocalPort></ConnectionSettings></LPortServerSettings>");
		var item = SubscribeToT1(world);

		device.CallSosUdp("127.0.0.1", sosPort, false);
		ServerWorld.WaitFor(() => item.LastValue?.Value != null);
		AssertT1(item.LastValue);
	}

	public void Dispose()
	{
		// Cleanup runs in reverse order, so subscriptions and the modem pool are undone before the
		// world they belong to is disposed.
		for (var i = cleanup.Count - 1; i >= 0; i--)
			cleanup[i]();
	}
}
