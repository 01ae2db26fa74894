using Dormevan.IO.Lapb;
using Dormevan.LPort.Protocol;
using Dormevan.LPort.Trf;
using Dormevan.Stubs.LPortDevice;
using Xunit;

namespace Dormevan.Tests.Trf;

/// <summary>
/// 007's TRF session (LPortTrfBridge over BinaryTrfProtocol) against the device stand-in (stubs/LPortDevice) playing
/// the first device of its devices.xml in this process.
/// </summary>
public class TrfSessionTests
{
    static readonly string Model = Path.Combine(AppContext.BaseDirectory, "devices.xml");

    sealed class SosHandler : ILPortSosHandler, IServiceProvider
    {
        public readonly List<Response> Received = new();
        public void OnSos(Response response) => Received.Add(response);
        public object GetService(Type type) => type == typeof(ILPortSosHandler) ? this : null;
    }

    sealed class PersistStorage(IPersistStorage storage) : IServiceProvider
    {
        public object GetService(Type type) => type == typeof(IPersistStorage) ? storage : null;
    }

    static (DeviceHost Host, LPortChannelTrf Link) Open(IServiceProvider services = null)
    {
        Dormevan.Stubs.LPortDevice.Program.Quiet = true;
        var host = Dormevan.Stubs.LPortDevice.Program.Start(Model, 0)[0];
        var channel = new TcpChannel("127.0.0.1", host.TcpPort);
        return (host, new LPortChannelTrf(channel, new LPortTrfBridge(new BinaryTrfProtocol(channel), services)));
    }

    static IEnumerable<Item> All(IEnumerable<Item> items) => items.SelectMany(i => new[] { i }.Concat(All(i.Children ?? Array.Empty<Item>())));

    static Response Da(LPortChannelTrf link, params string[] ids) =>
        link.GetResponse(new Request { DaRequest = new DaRequest { Items = ids.Select(id => new Item { Id = id }).ToArray() } });

    static string Value(Response response, string id) => response.DaResponse.ItemValues.Single(v => v.Id == id).Value;

    static HdaRecord[] Hda(LPortChannelTrf link, DateTime start, params string[] ids) =>
        link.GetResponse(new Request { HdaItemRequests = ids.Select((id, n) => new HdaItemRequest(id, start, DateTime.UtcNow) { RequestId = n.ToString() }).ToArray() })
            .HdaResponse.Records;

    static Response Write(LPortChannelTrf link, string id, string value) =>
        link.GetResponse(new Request { WriteRequest = new WriteRequest { Items = new[] { new Item { Id = id, Value = value } } } });

    [Fact]
    public void ConfigRequestBuildsItemTreeAndGivesDeviceAConfigId()
    {
        var storage = new Dormevan.LPort.OpcServer.DiskStorage(Path.Combine(AppContext.BaseDirectory, "{0}.bin"));
        var (host, link) = Open(new PersistStorage(storage));
        using (link)
        {
            var items = All(link.GetResponse(new Request { ConfigRequest = new ConfigRequest() }).ConfigResponse.Items).ToList();

            Assert.Contains(items, i => i.Id == "11" && i.Name == "T1" && i.Kind == ItemKind.Da);
            Assert.Contains(items, i => i.Id == "11.10" && i.Kind == ItemKind.Hda);
            Assert.Contains(items, i => i.Id == "12.0" && i.Kind == ItemKind.Hda);
            Assert.Equal("150", items.First(i => i.Id == "11.p.102").Value);
            Assert.NotEqual(0, host.Device.ConfigId);
            Assert.Equal(host.Device.ConfigId.ToString(), items.Single(i => i.Name == "CONFID").Value);
            // read back from the store, as after a restart
            Assert.Equal(host.Device.ConfigId, ((DynamicConfig)LPortTrfBridge.GetRuntimeConfig(null, storage, null)).DeviceConfig.ConfigId);
        }
    }

    [Fact]
    public void DaRequestReadsCurrentValuesAndProperties()
    {
        var (_, link) = Open();
        using (link)
        {
            link.GetResponse(new Request { ConfigRequest = new ConfigRequest() });
            var response = Da(link, "11", "12", "13", "11.p.103");

            Assert.InRange(double.Parse(Value(response, "11"), System.Globalization.CultureInfo.InvariantCulture), 55, 65);
            Assert.Contains(Value(response, "12"), new[] { "0", "1", "2" });
            Assert.Equal("-50", Value(response, "11.p.103"));
        }
    }

    [Fact]
    public void HdaRequestReadsHourlyStatistics()
    {
        var (_, link) = Open();
        using (link)
        {
            link.GetResponse(new Request { ConfigRequest = new ConfigRequest() });
            var records = Hda(link, DateTime.UtcNow.AddHours(-3), "11.10", "11.5", "11.3");

            Assert.Equal(3, records.Count(r => r.ItemId == "11.10"));
            Assert.All(records.Where(r => r.ItemId == "11.5"), r => Assert.Equal("60", r.Value));
            Assert.All(records.Where(r => r.ItemId != "11.5"), r => Assert.InRange(double.Parse(r.Value, System.Globalization.CultureInfo.InvariantCulture), 54.9, 65.1));
            Assert.All(records, r => Assert.Equal(0, r.TimeStamp.Value.Minute));
        }
    }

    [Fact]
    public void HdaRequestReadsStateJournalAndSystemJournal()
    {
        var (_, link) = Open();
        using (link)
        {
            link.GetResponse(new Request { ConfigRequest = new ConfigRequest() });
            var records = Hda(link, DateTime.UtcNow.AddHours(-2), "12.0", "1.5701");

            var states = records.Where(r => r.ItemId == "12.0").ToList();
            Assert.InRange(states.Count, 5, 6);
            Assert.All(states, r => Assert.Equal(0, r.TimeStamp.Value.Minute % 20));
            Assert.StartsWith("Включение прибора", Assert.Single(records, r => r.ItemId == "1.5701").Value);
        }
    }

    [Fact]
    public void WrittenValueIsReadBack()
    {
        var (_, link) = Open();
        using (link)
        {
            link.GetResponse(new Request { ConfigRequest = new ConfigRequest() });
            var response = Write(link, "11", "33.25");

            Assert.Null(Assert.Single(response.WriteResponse.Errors));
            Assert.Equal("33.25", Assert.Single(response.WriteResponse.Items).Value);
            Assert.Equal("33.25", Value(Da(link, "11"), "11"));
        }
    }

    [Fact]
    public void WriteToReadOnlyItemFails()
    {
        var (_, link) = Open();
        using (link)
        {
            link.GetResponse(new Request { ConfigRequest = new ConfigRequest() });
            var response = Write(link, "13", "5");

            Assert.Equal(ErrorResult.WriteFailed.Code, Assert.Single(response.WriteResponse.Errors).Code);
            Assert.Empty(response.WriteResponse.Items);
        }
    }

    [Fact]
    public void WrittenPropertyIsReadBackThroughSystemJournal()
    {
        var (_, link) = Open();
        using (link)
        {
            link.GetResponse(new Request { ConfigRequest = new ConfigRequest() });
            // запись журнала должна быть позже времени конфигурации (секунды)
            Thread.Sleep(1100);
            Assert.Null(Assert.Single(Write(link, "11.p.102", "120").WriteResponse.Errors));

            Assert.Equal("120", Value(Da(link, "11.p.102"), "11.p.102"));
        }
    }

    [Fact]
    public void SosPacketInSessionReachesSosHandler()
    {
        var sos = new SosHandler();
        var (host, link) = Open(sos);
        using (link)
        {
            link.GetResponse(new Request { ConfigRequest = new ConfigRequest() });
            Write(link, "11", "70");
            host.QueueSos(false);
            Da(link, "12");

            Assert.Equal("70", Assert.Single(sos.Received).DaResponse.ItemValues.Single(v => v.Id == "11").Value);
        }
    }
}
