using Dormevan.LPort.OpcServer;
using Dormevan.Opc;
using Dormevan.Opc.Ua;
using Dormevan.Tests.OpcServer;
using Opc.Ua;
using Opc.Ua.Client;
using Xunit;
using Session = Opc.Ua.Client.Session;

namespace Dormevan.Tests.OpcUa;

public class UaOverLPortTests
{
	const int Port = 18432;

	// UA-сервер над источником LPort, как в Factory: прибор из ServerWorld виден клиенту UA,
	// чтение и подписка идут через очередь опроса к прибору (значение T1 другие тесты меняют, проверяется тип).
	[Fact]
	public void UaClient_BrowsesAndReadsDeviceThroughLPortQueue()
	{
		using var world = new ServerWorld();
		// Чтение по подписке не чаще одного вызова прибора за период (30 с по умолчанию); для теста - 1 с.
		world.Core.configurator.ServerSettings.CommonServerSettings.MinDaAdviseReadInterval = TimeSpan.FromSeconds(1);
		var source = new LPortDataSource2(world.Core, ':', Dormevan.LPort.OpcServer.Util.NameEncoders.NameSeparatorEscaper.ColonSeparatorEscaper);
		var server = UaServerStarter.StartSimple(source, null, source, new OpcPassport { AppName = "Dormevan.Tests.UaLPort" }, Port);
		// Подписки DA доходят до прибора через оповещения DaServerState, как их подключает Factory.
		Action<DaServerState, DaItem> onItemAdded = world.Core.OnDaItemAdded, onItemState = world.Core.OnDaItemStateChanged;
		DaServerState.ItemAdded += onItemAdded;
		DaServerState.ItemStateChanged += onItemState;
		try
		{
			world.StartPollingThread();
			ServerWorld.WaitFor(() => world.Device?.Config != null);
			var config = new ApplicationConfiguration { ApplicationName = "Dormevan.Tests.UaLPortClient" };
			using var session = Session.Create(config, new ConfiguredEndpoint(null, CoreClientUtils.SelectEndpoint(config, $"opc.tcp://127.0.0.1:{Port}", false), null),
				false, false, "lport", 60000, new UserIdentity(), null).Result;
			var root = Assert.Single(new Browser(session).Browse(ObjectIds.ObjectsFolder));
			var device = new Browser(session).Browse(root.NodeId.ToNodeId(session.NamespaceUris)).Single(r => r.DisplayName.Text == "Fake " + world.DeviceId);
			var t1 = new Browser(session).Browse(device.NodeId.ToNodeId(session.NamespaceUris)).Single(r => r.DisplayName.Text == "T1");
			Assert.Equal(NodeClass.Variable, t1.NodeClass);
			var t1Id = t1.NodeId.ToNodeId(session.NamespaceUris);

			var subscription = session.CreateSubscription(500);
			session.CreateMonitoredItems(subscription, TimestampsToReturn.Both, new[] { new MonitoredItemCreateRequest
			{
				ItemToMonitor = new ReadValueId { NodeId = t1Id }, RequestedParameters = new MonitoringParameters { ClientHandle = 5, SamplingInterval = 1000 },
			} });
			var got = new List<MonitoredItemNotification>();
			for (var end = DateTime.UtcNow.AddSeconds(20); got.Count == 0 && DateTime.UtcNow < end;)
				got.AddRange(session.Publish(subscription, 1000));
			Assert.Equal(5u, got[0].ClientHandle);
			Assert.IsType<float>(got[0].Value.Value);

			session.ReadValues(new[] { t1Id }, out var values, out _);
			Assert.True(StatusCode.IsGood(values[0].StatusCode));
			Assert.IsType<float>(values[0].Value);
		}
		finally
		{
			DaServerState.ItemAdded -= onItemAdded;
			DaServerState.ItemStateChanged -= onItemState;
			server?.Stop();
		}
	}
}
