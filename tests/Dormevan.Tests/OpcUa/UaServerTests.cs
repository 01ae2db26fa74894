using System.Collections;
using Dormevan.Opc;
using Dormevan.LPort.Protocol;
using Dormevan.Opc.Ua;
using Dormevan.Tests.OpcServer;
using Dormevan.LPort.OpcServer;
using Dormevan.LPort.OpcServer.Util.NameEncoders;
using Opc.Ua;
using Opc.Ua.Client;
using Xunit;
using Session = Opc.Ua.Client.Session;

namespace Dormevan.Tests.OpcUa;

// Дерево для UA-сервера: ветка Dev с элементами Dev:T (double, чтение/запись, единицы) и Dev:S (строка).
public class UaTestSource : IOpcBrowser, IOpcDataSource2
{
	/// <summary>
	/// Locked on every access because server threads read and write it while tests change and reset
	/// it.
	/// </summary>
	public readonly Dictionary<string, object> Values = new() { ["Dev:T"] = 42.5, ["Dev:S"] = "abc" };
	/// <summary>
	/// A fixed start, so history values and timestamps never depend on the clock.
	/// </summary>
	public static readonly DateTime HistoryStart = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
	/// <summary>
	/// One branch Dev at the root; a name is an item exactly when it contains ':'.
	/// </summary>
	public ICollection GetNodeChildren(object node) => node == null ? new[] { "Dev" } : (string)node == "Dev" ? new[] { "Dev:T", "Dev:S" } : new string[0];
	public string GetNodeName(object node) => ((string)node).Split(':').Last();
	public bool IsItem(object node) => ((string)node).Contains(':');
	public string GetNodeFullName(object node) => (string)node;
	/// <summary>
	/// Null for anything but the branch and known items, which the server reports as an unknown
	/// node.
	/// </summary>
	public object FindNode(string fullName) => fullName == "Dev" || Values.ContainsKey(fullName) ? fullName : null;
	/// <summary>
	/// Dev:T has type, access and units properties (ids 1, 5, 100); Dev:S has only its type.
	/// </summary>
	public ItemProperty[] GetItemProperties(object item) => (string)item == "Dev:T"
		? new[] { new ItemProperty(1, 0, "Тип", "", (short)5, typeof(short)), new ItemProperty(5, 0, "Доступ", "", 3, typeof(int)), new ItemProperty(100, 0, "Единицы", "", "°C", typeof(string)) }
		: new[] { new ItemProperty(1, 0, "Тип", "", (short)8, typeof(short)) };
	public object GetNodeForProperty(object item, ItemProperty property) => null;
	public object FindItem(string itemId) => itemId;
	public bool CanAdvise => false;
	public void Advise(object item, IOpcDaServerItem serverItem) { }
	public void Unadvise(object item) { }
	public void AsyncRead(object item, AsyncReadCallback callback)
	{
		object v;
		lock (Values) v = Values[(string)item];
		callback(new OpcValue(DateTime.UtcNow, v, OpcQuality.GoodHigh), null);
	}
	public void AsyncWrite(object item, object value, AsyncWriteCallback callback)
	{
		lock (Values) Values[(string)item] = value;
		callback(null);
	}
	/// <summary>
	/// Always three values, hourly from HistoryStart (10.0, 11.0, 12.0), whatever range is asked.
	/// </summary>
	public void AsyncReadHistory(object item, DateTime startTime, DateTime endTime, AsyncReadHistoryCallback callback) =>
		callback(Enumerable.Range(0, 3).Select(i => new OpcValue(HistoryStart.AddHours(i), 10.0 + i, OpcQuality.Good)).ToArray(), null);
}

public sealed class UaServerFixture : IDisposable
{
	/// <summary>
	/// Port + 1 is also used by a test below, so 18432 must be free too.
	/// </summary>
	public const int Port = 18431;
	public readonly UaTestSource Source = new();
	public readonly UaServer Server;
	public UaServerFixture() => Server = UaServerStarter.StartSimple(Source, null, Source, new OpcPassport { AppName = "Dormevan.Tests.Ua" }, Port);
	public void Dispose() => Server?.Stop();

	public static Session Connect(string clientName = "Dormevan.Tests.Client", int port = Port)
	{
		var config = new ApplicationConfiguration { ApplicationName = clientName };
		var endpoint = CoreClientUtils.SelectEndpoint(config, $"opc.tcp://127.0.0.1:{port}", false);
		// Tests find server states by ClientName equal to clientName, which here is passed only as
		// ApplicationName; the session name is always "test".
		return Session.Create(config, new ConfiguredEndpoint(null, endpoint, null), false, false, "test", 60000, new UserIdentity(), null).Result;
	}
}

public class UaServerTests : IClassFixture<UaServerFixture>
{
	readonly UaServerFixture fixture;
	public UaServerTests(UaServerFixture fixture) => this.fixture = fixture;

	static NodeId Id(string name) => new NodeId(name, 2);
	/// <summary>
	/// The filter is wrapped in an ExtensionObject only when one is given.
	/// </summary>
	static MonitoredItemCreateRequest Request(string name, uint handle, MonitoringFilter filter = null) => new()
	{
		ItemToMonitor = new ReadValueId { NodeId = Id(name) },
		RequestedParameters = new MonitoringParameters { ClientHandle = handle, SamplingInterval = 1000, QueueSize = 10, Filter = filter == null ? null : new ExtensionObject(filter) },
	};

	/// <summary>
	/// Returns what arrived within 10 s even if that is fewer than count, so callers check the
	/// count themselves.
	/// </summary>
	static List<MonitoredItemNotification> PublishUntil(Session session, uint subscription, int count)
	{
		var all = new List<MonitoredItemNotification>();
		for (var end = DateTime.UtcNow.AddSeconds(10); all.Count < count && DateTime.UtcNow < end;)
			all.AddRange(session.Publish(subscription, 1000));
		return all;
	}

	[Fact]
	public void BrowseShowsRootBranchItemsAndProperties()
	{
		using var session = UaServerFixture.Connect();
		var root = Assert.Single(new Browser(session).Browse(ObjectIds.ObjectsFolder));
		Assert.Equal("Root", root.DisplayName.Text);
		// The root's node id carries a '$' prefix.
		Assert.Equal("ns=2;s=$Root", root.NodeId.ToString());
		var dev = Assert.Single(new Browser(session).Browse(root.NodeId.ToNodeId(session.NamespaceUris)));
		var items = new Browser(session).Browse(dev.NodeId.ToNodeId(session.NamespaceUris));
		Assert.Equal(new[] { "T", "S" }, items.Select(r => r.DisplayName.Text));
		Assert.All(items, r => Assert.Equal(NodeClass.Variable, r.NodeClass));
		// Единицы измерения делают элемент аналоговым и дают ему UA-свойство EngineeringUnits.
		Assert.Equal(VariableTypeIds.AnalogItemType, items[0].TypeDefinition.ToNodeId(session.NamespaceUris));
		var props = new Browser(session).Browse(Id("Dev:T"));
		// Property node ids are the item id plus the DA property id; the UA-only property takes
		// the 'u' prefix.
		Assert.Equal(new[] { "ns=2;s=Dev:T:1", "ns=2;s=Dev:T:5", "ns=2;s=Dev:T:100", "ns=2;s=Dev:T:uEngineeringUnits" }, props.Select(r => r.NodeId.ToString()));
	}

	[Fact]
	public void ReadItemValueWithLimitBitsBranchAndUnknownNodesFail()
	{
		using var session = UaServerFixture.Connect();
		// A branch, an unknown property and a UA-only property in one call; each gets its own
		// status.
		session.ReadValues(new[] { Id("Dev:S"), Id("Dev"), Id("Dev:T:999"), Id("Dev:T:uEngineeringUnits") }, out var values, out _);
		Assert.Equal("abc", values[0].Value);
		// Качество DA GoodHigh переходит в Good с битами предела High.
		Assert.True(StatusCode.IsGood(values[0].StatusCode));
		Assert.Equal(LimitBits.High, values[0].StatusCode.LimitBits);
		Assert.Equal(StatusCodes.BadNotReadable, values[1].StatusCode.Code);
		Assert.Equal(StatusCodes.BadNodeIdUnknown, values[2].StatusCode.Code);
		Assert.Equal("°C", Assert.IsType<EUInformation>(values[3].Value).DisplayName.Text);
	}

	[Fact]
	public void WriteItemGoesToSourceBranchIsNotWritable()
	{
		using var session = UaServerFixture.Connect();
		var results = session.Write(new[]
		{
			new WriteValue { NodeId = Id("Dev:S"), Value = new DataValue { Value = "xyz" } },
			new WriteValue { NodeId = Id("Dev"), Value = new DataValue { Value = "xyz" } },
		});
		Assert.True(StatusCode.IsGood(results[0]));
		Assert.Equal(StatusCodes.BadNotWritable, results[1].Code);
		lock (fixture.Source.Values) Assert.Equal("xyz", fixture.Source.Values["Dev:S"]);
		// Restored because the source is shared by all tests of the class.
		lock (fixture.Source.Values) fixture.Source.Values["Dev:S"] = "abc";
	}

	[Fact]
	public void DaMonitoredItemDeliversDataChange()
	{
		using var session = UaServerFixture.Connect();
		var subscription = session.CreateSubscription(500);
		var created = session.CreateMonitoredItems(subscription, TimestampsToReturn.Both, new[] { Request("Dev:T", 7) });
		Assert.True(StatusCode.IsGood(created[0].StatusCode));
		var n = PublishUntil(session, subscription, 1).First();
		Assert.Equal(7u, n.ClientHandle);
		Assert.Equal(42.5, n.Value.Value);
		Assert.True(StatusCode.IsGood(session.DeleteMonitoredItems(subscription, new[] { created[0].MonitoredItemId })[0]));
	}

	[Fact]
	public void AggregateFilterMakesHistorySubscriptionFedByAdvise()
	{
		using var session = UaServerFixture.Connect("Dormevan.Tests.Hda");
		var subscription = session.CreateSubscription(500);
		var filter = new AggregateFilter { StartTime = UaTestSource.HistoryStart };
		// StartTime in an AggregateFilter turns the monitored item into a history subscription.
		Assert.True(StatusCode.IsGood(session.CreateMonitoredItems(subscription, TimestampsToReturn.Both, new[] { Request("Dev:T", 9, filter) })[0].StatusCode));
		// Источник данных LPort сам передает новые архивные значения подпискам сессий с advise.
		var pushed = new[] { new OpcValue(UaTestSource.HistoryStart.AddMinutes(1), 1.0, OpcQuality.Good), new OpcValue(UaTestSource.HistoryStart.AddMinutes(2), 2.0, OpcQuality.Good) };
		// Only the advisings of this session are fed, so other sessions see nothing.
		foreach (var state in HdaServerState.AllServerStates.Where(s => s.ClientName == "Dormevan.Tests.Hda"))
			foreach (var advising in state.Advisings.Where(a => a.Item.ItemId == "Dev:T"))
				advising.OnDataChange(pushed, null);
		var got = PublishUntil(session, subscription, 2);
		Assert.Equal(new object[] { 1.0, 2.0 }, got.Where(x => x.ClientHandle == 9).Select(x => x.Value.Value));
		// The source timestamp is that of the pushed value, not the time of delivery.
		Assert.Equal(UaTestSource.HistoryStart.AddMinutes(1), got[0].Value.SourceTimestamp);
	}

	[Fact]
	public void HistoryReadRawReturnsSourceValuesReadModifiedFailsWholeCall()
	{
		using var session = UaServerFixture.Connect();
		HistoryReadResultCollection Read(bool modified)
		{
			var details = new ReadRawModifiedDetails { StartTime = UaTestSource.HistoryStart, EndTime = UaTestSource.HistoryStart.AddHours(3), IsReadModified = modified };
			session.HistoryRead(null, new ExtensionObject(details), TimestampsToReturn.Both, false,
				new HistoryReadValueIdCollection { new HistoryReadValueId { NodeId = Id("Dev:T") } }, out var results, out _);
			return results;
		}
		var data = Assert.IsType<HistoryData>(Read(false)[0].HistoryData.Body);
		Assert.Equal(new object[] { 10.0, 11.0, 12.0 }, data.DataValues.Select(v => v.Value));
		// Read-modified makes the whole call throw rather than fail one result.
		Assert.Throws<ServiceResultException>(() => Read(true));
	}

	// Группа DA своей частоты живет в состоянии своей сессии: закрытие другой сессии с той же частотой ее не трогает,
	// удаление элемента снимает группу у владельца, частота меньше секунды не ведет к перегруппировке.
	[Fact]
	public void DaGroupsBelongToTheirOwnSession()
	{
		// Not disposed by using, as it is closed on purpose below.
		var other = UaServerFixture.Connect("Dormevan.Tests.Other");
		using var session = UaServerFixture.Connect("Dormevan.Tests.Own");
		other.CreateMonitoredItems(other.CreateSubscription(500), TimestampsToReturn.Both, new[] { Request("Dev:T", 1) });
		var subscription = session.CreateSubscription(500);
		var id = session.CreateMonitoredItems(subscription, TimestampsToReturn.Both, new[] { Request("Dev:S", 2) })[0].MonitoredItemId;
		Assert.Equal("abc", PublishUntil(session, subscription, 1)[0].Value.Value);
		other.Close();
		// Waits until the other session's states are gone before checking this session still gets
		// data.
		for (var end = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < end && DaServerState.AllServerStates.Any(s => s.ClientName == "Dormevan.Tests.Other"); Thread.Sleep(100)) { }
		lock (fixture.Source.Values) fixture.Source.Values["Dev:S"] = "def";
		Assert.Equal("def", PublishUntil(session, subscription, 1).Single().Value.Value);
		lock (fixture.Source.Values) fixture.Source.Values["Dev:S"] = "abc";
		Assert.True(StatusCode.IsGood(session.DeleteMonitoredItems(subscription, new[] { id })[0]));

		var fast = Request("Dev:S", 3);
		// 250 ms, below one second.
		fast.RequestedParameters.SamplingInterval = 250;
		id = session.CreateMonitoredItems(subscription, TimestampsToReturn.Both, new[] { fast })[0].MonitoredItemId;
		Assert.True(StatusCode.IsGood(session.SetMonitoringMode(subscription, MonitoringMode.Reporting, new[] { id })[0]));
		// Exactly one notification with handle 3: nothing earlier is sent again.
		Assert.Equal(3u, PublishUntil(session, subscription, 1).Single().ClientHandle);
	}

	// Прибор opc.tcp:// - этот UA-сервер: его дерево, значения и архив через TrfOpcUaClient доходят до источника данных LPort,
	// а дерево прибора видно клиенту UA сервера над этим источником (переменные неподдерживаемых типов - не элементы).
	[Fact]
	public void OpcTcpDeviceBringsTreeValuesAndHistoryOfAnotherUaServer()
	{
		// The device URL points at this fixture's UA server, so the world reads the UaTestSource
		// tree.
		using var world = new ServerWorld($"opc.tcp://127.0.0.1:{UaServerFixture.Port}", null);
		world.StartPollingThread();
		ServerWorld.WaitFor(() => world.Device?.Config != null);
		IItem Find(IItem parent, string name) => world.Device.GetItemChildren(parent).Single(i => i.Name == name);
		var t = Find(Find(Find(null, "Root"), "Dev"), "T");
		Assert.Equal(("ns=2;s=Dev:T", ItemKind.Da, "double"), (t.Id, t.Kind, t.ValueType));
		T Wait<T>(Action<TaskCompletionSource<T>> start)
		{
			var result = new TaskCompletionSource<T>();
			start(result);
			Assert.True(result.Task.Wait(TimeSpan.FromSeconds(20)));
			return result.Task.Result;
		}
		Assert.Equal(42.5, Wait<OpcValue>(r => world.Core.AsyncRead(world.Device, t, (v, e) => r.SetResult(v))).Value);
		var history = Wait<OpcValue[]>(r => world.Core.AsyncReadHistory(world.Device, t, UaTestSource.HistoryStart, UaTestSource.HistoryStart.AddHours(3), (v, e) => r.SetResult(v)));
		// Правая граница, для которой у сервера нет значения, остается плохой.
		Assert.Equal(new object[] { 10.0, 11.0, 12.0, null }, history.Select(v => v.Value));
		Assert.Equal(OpcQuality.Bad, history[3].Quality);

		// Remote ids such as "ns=2;s=Dev:T" contain ':', which is also the separator here, hence
		// the escaper.
		var source = new LPortDataSource2(world.Core, ':', NameSeparatorEscaper.ColonSeparatorEscaper);
		// A second server on Port + 1, stopped in finally.
		var server = UaServerStarter.StartSimple(source, null, source, new OpcPassport { AppName = "Dormevan.Tests.UaOpcTcp" }, UaServerFixture.Port + 1);
		try
		{
			using var session = UaServerFixture.Connect("Dormevan.Tests.OpcTcpBrowse", UaServerFixture.Port + 1);
			var browser = new Browser(session);
			NodeId Child(NodeId parent, string text) => browser.Browse(parent).Single(r => r.DisplayName.Text == text).NodeId.ToNodeId(session.NamespaceUris);
			// Path: Root, the device named "Fake " + DeviceId, then the remote tree's own Root.
			var node = Child(Child(Child(Child(Child(ObjectIds.ObjectsFolder, "Root"), "Fake " + world.DeviceId), "Root"), "Dev"), "T");
			Assert.Contains(browser.Browse(node), r => r.DisplayName.Text == "EngineeringUnits" && r.NodeClass == NodeClass.Object);
		}
		finally
		{
			server.Stop();
		}
	}

	[Fact]
	public void ClosingSessionStopsItsDaAndHdaStates()
	{
		const string name = "Dormevan.Tests.Closing";
		// Covers both DA and HDA states, since closing must stop both.
		bool Alive() => DaServerState.AllServerStates.Any(s => s.ClientName == name) || HdaServerState.AllServerStates.Any(s => s.ClientName == name);
		var session = UaServerFixture.Connect(name);
		var subscription = session.CreateSubscription(500);
		session.CreateMonitoredItems(subscription, TimestampsToReturn.Both, new[] { Request("Dev:S", 1) });
		Assert.True(Alive());
		session.Close();
		for (var end = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < end && Alive(); Thread.Sleep(100)) { }
		Assert.False(Alive());
	}
}
