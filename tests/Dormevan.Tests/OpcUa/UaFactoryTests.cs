using Dormevan.LPort.OpcServer;
using Dormevan.LPort.Protocol;
using Dormevan.Opc;
using Dormevan.Opc.Ua;
using Dormevan.Tests.OpcServer;
using Opc.Ua;
using Opc.Ua.Client;
using TorteBex.Library;
using Xunit;
using Dormevan.Stubs.LPortDevice;
using Range = Opc.Ua.Range;
using Session = Opc.Ua.Client.Session;

namespace Dormevan.Tests.OpcUa;

/// <summary>
/// Сервер программы, как его собирает OpcServerStarter.OnStart: Factory.Current и UaServerStarter.StartSimple над его
/// источником данных на порту из Settings.config; "Прибор 1" (DeviceList.config, tcp-trf://127.0.0.1:5558) - заменитель
/// прибора. Лицензии нет, поэтому поток очереди Direct запускается здесь - это код после проверки лицензии.
/// Factory.Current подписан на события всех DaServerState процесса и опрашивает их приборы, поэтому тесты идут отдельно.
/// </summary>
public sealed class UaFactoryFixture : IDisposable
{
	/// <summary>
	/// Item names are device name, branch and item joined by ':'.
	/// </summary>
	public const string DeviceId = "c8fa17b6-7251-41d0-ab79-70f83b39d7ee", T1 = "Прибор 1:Котельная:T1", Pump = "Прибор 1:Котельная:Насос";
	readonly DeviceHost device;
	readonly UaServer server;
	readonly string url;

	public UaFactoryFixture()
	{
		// Конфигурация прибора от прошлого прогона не подходит новому заменителю (он начинает с configId 0).
		var cache = ApplicationHlp.MapPath("DeviceConfigCache");
		// Matches files whose names end in the device id at any depth of the cache.
		foreach (var file in Directory.Exists(cache) ? Directory.GetFiles(cache, "*" + DeviceId, SearchOption.AllDirectories) : [])
			File.Delete(file);
		var factory = Factory.Current;
		// Если в этом процессе сервер уже читал прибор у другого заменителя, новый продолжает его configId.
		var state = factory.DataSource.FindDeviceById(Guid.Parse(DeviceId));
		// Null when the server has not read this device's config in this process yet.
		var configId = state.GetItemChildren(null).Properties().FirstOrDefault(i => i.Name == LPortSpecialPropertyTemplates.ConfigId.Name);
		var model = DeviceModelFile.Load(Path.Combine(AppContext.BaseDirectory, "devices.xml")).Devices[0];
		// For example, if the server last saw configId 3 from an earlier stub, the new stub starts
		// at 3 instead of 0.
		model.ConfigId = configId == null ? 0 : state.GetPropertyValue<int?>(configId) ?? 0;
		Dormevan.Stubs.LPortDevice.Program.Quiet = true;
		// Port 5558 is the one in the device URL in DeviceList.config.
		device = new DeviceHost(new TrfDevice(model), 5558);
		// Without a licence the server polls nothing by itself, so the Direct queue thread is
		// started by hand below.
		Assert.False(factory.DataSource.IsLicenseValid);
		// Чтение по подписке не чаще одного вызова прибора за период (30 с в Settings.config); для теста - 1 с.
		factory.Configurator.ServerSettings.CommonServerSettings.MinDaAdviseReadInterval = TimeSpan.FromSeconds(1);
		var port = factory.Configurator.ServerSettings.ConnectionSettings.Port;
		server = UaServerStarter.StartSimple(factory.DataSourceWrapper, null, factory.DataSourceWrapper, new OpcPassport { AppName = "Dormevan.Tests.UaFactory" }, port);
		url = $"opc.tcp://127.0.0.1:{port}";
		// The stop action is dropped: the background thread runs until the process ends.
		ServerWorld.StartQueueThread(factory.DataSource.GetQueuesByName()["Direct"]);
		// T1 appears only after the device config has been read from the stub; waits up to 30 s.
		for (var end = DateTime.UtcNow.AddSeconds(30); factory.DataSourceWrapper.FindItem(T1) == null; Thread.Sleep(100))
			Assert.True(DateTime.UtcNow < end, "конфигурация прибора не прочитана");
	}

	public Session Connect(string clientName)
	{
		var config = new ApplicationConfiguration { ApplicationName = clientName };
		// The client name is also the session name; tests find the server states by it through
		// ClientName.
		return Session.Create(config, new ConfiguredEndpoint(null, CoreClientUtils.SelectEndpoint(config, url, false), null), false, false, clientName, 60000, new UserIdentity(), null).Result;
	}

	public void Dispose()
	{
		server?.Stop();
		device.Dispose();
	}
}

// Один сервер Factory.Current и один заменитель прибора на 5558 для всех тестов, что идут через них.
[CollectionDefinition(nameof(UaFactoryFixture), DisableParallelization = true)]
public class UaFactoryCollection : ICollectionFixture<UaFactoryFixture>;

[Collection(nameof(UaFactoryFixture))]
public class UaFactoryTests(UaFactoryFixture server)
{
	/// <summary>
	/// Namespace index 2 with the full item name as string id.
	/// </summary>
	static NodeId Id(string name) => new NodeId(name, 2);

	// Клиент UA видит дерево прибора, читает значения и свойства, пишет в прибор, получает изменения с частотой
	// подписки и архивы с журналом за интервал; закрытие сессии снимает ее подписки.
	[Fact]
	public void UaClientBrowsesReadsWritesSubscribesAndReadsHistoryOfTheDevice()
	{
		const string name = "Dormevan.Tests.UaFactoryClient";
		var session = server.Connect(name);
		var browser = new Browser(session);
		NodeId Child(NodeId parent, string text) => browser.Browse(parent).Single(r => r.DisplayName.Text == text).NodeId.ToNodeId(session.NamespaceUris);
		var t1 = Child(Child(Child(Child(ObjectIds.ObjectsFolder, "Root"), "Прибор 1"), "Котельная"), "T1");
		Assert.Equal(Id(UaFactoryFixture.T1), t1);
		Assert.Contains(browser.Browse(t1), r => r.DisplayName.Text == "Максимум");

		session.ReadValues(new[] { t1, Id(UaFactoryFixture.T1 + ":uEURange") }, out var values, out _);
		Assert.InRange(Convert.ToDouble(values[0].Value), 55, 65);
		Assert.Equal((-50.0, 150.0), (Assert.IsType<Range>(values[1].Value).Low, ((Range)values[1].Value).High));
		// Taken a second early because device timestamps are in whole seconds.
		var written = DateTime.UtcNow.AddSeconds(-1);
		Assert.True(StatusCode.IsGood(session.Write(new[] { new WriteValue { NodeId = Id(UaFactoryFixture.Pump), Value = new DataValue { Value = 2 } } })[0]));
		session.ReadValues(new[] { Id(UaFactoryFixture.Pump) }, out values, out _);
		Assert.Equal(2, Convert.ToInt32(values[0].Value));

		var subscription = session.CreateSubscription(500);
		session.CreateMonitoredItems(subscription, TimestampsToReturn.Both, new[] { new MonitoredItemCreateRequest
		{
			ItemToMonitor = new ReadValueId { NodeId = t1 }, RequestedParameters = new MonitoringParameters { ClientHandle = 5, SamplingInterval = 1000, QueueSize = 10 },
		} });
		var got = new List<DataValue>();
		// Waits up to 15 s for three notifications.
		for (var end = DateTime.UtcNow.AddSeconds(15); got.Count < 3 && DateTime.UtcNow < end;)
			got.AddRange(session.Publish(subscription, 1000).Select(n => n.Value));
		Assert.True(got.Count >= 3);
		// Значения прибора с секундной меткой времени: не чаще частоты подписки.
		Assert.True(got[2].SourceTimestamp - got[0].SourceTimestamp >= TimeSpan.FromSeconds(1));

		DataValueCollection History(string item, TimeSpan span)
		{
			var details = new ReadRawModifiedDetails { StartTime = DateTime.UtcNow - span, EndTime = DateTime.UtcNow };
			session.HistoryRead(null, new ExtensionObject(details), TimestampsToReturn.Both, false,
				new HistoryReadValueIdCollection { new HistoryReadValueId { NodeId = Id(item) } }, out var results, out _);
			return Assert.IsType<HistoryData>(results[0].HistoryData.Body).DataValues;
		}
		var maxima = History(UaFactoryFixture.T1 + ":Максимум", TimeSpan.FromHours(3));
		Assert.InRange(maxima.Count, 3, 4);
		Assert.All(maxima, v => Assert.InRange(Convert.ToDouble(v.Value), 55, 65));
		// Последняя запись журнала насоса - записанное состояние.
		var journal = History(UaFactoryFixture.Pump + ":Журнал", TimeSpan.FromHours(1)).Last();
		Assert.Equal(2, Convert.ToInt32(journal.Value));
		Assert.True(journal.SourceTimestamp >= written);

		session.Close();
		// Session states go away asynchronously after Close; polls for up to 5 s.
		for (var end = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < end && DaServerState.AllServerStates.Any(s => s.ClientName == name); Thread.Sleep(100)) { }
		Assert.DoesNotContain(DaServerState.AllServerStates, s => s.ClientName == name);
	}
}
