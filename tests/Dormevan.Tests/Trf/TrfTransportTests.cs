using Dormevan.IO.Lapb;
using Dormevan.LPort.Protocol;
using Dormevan.LPort.Trf;
using Dormevan.Stubs.LPortDevice;
using Xunit;

namespace Dormevan.Tests.Trf;

/// <summary>
/// The TRF session over the other links of the device stand-in: LAPB over UDP and HTTP (the bit-stuffed LAPB line of a
/// modem call is in the modem tests).
/// </summary>
public class TrfTransportTests
{
    static DeviceHost Start(bool udp = false, bool http = false)
    {
        Dormevan.Stubs.LPortDevice.Program.Quiet = true;
        return Dormevan.Stubs.LPortDevice.Program.Start(Path.Combine(AppContext.BaseDirectory, "devices.xml"), null, udp ? 0 : null, null, http ? 0 : null)[0];
    }

    static void ReadsConfigAndValues(ITrfProtocol protocol)
    {
        // No service provider is given here, so this bridge has no SOS handler.
        var bridge = new LPortTrfBridge(protocol);
        var config = bridge.GetResponse(new Request { ConfigRequest = new ConfigRequest() }).ConfigResponse;
        Assert.Contains(config.Items, i => i.Name == "DEVID" && i.Value == "777");
        var da = bridge.GetResponse(new Request { DaRequest = new DaRequest { Items = new[] { new Item { Id = "12" } } } }).DaResponse;
        Assert.Contains(da.ItemValues.Single(v => v.Id == "12").Value, new[] { "0", "1", "2" });
    }

    [Fact]
    public void SessionOverLapbOnUdp()
    {
        var host = Start(udp: true);
        var udp = new UdpChannelManager(0).Connect("127.0.0.1", host.UdpPort);
        var lapb = new LapbConnectionStream(0, new ThreadSafeStreamHolder(udp), false, LapbSettings.Default);
        using var channel = new LapbBinaryChannel(udp, lapb);
        ReadsConfigAndValues(new BinaryTrfProtocol(channel));
        // lapb is disposed first; the channel follows when the using scope ends.
        lapb.Dispose();
    }

    [Fact]
    public void SessionOverHttpReadsJournalAndMovesDeviceClock()
    {
        var host = Start(http: true);
        var protocol = new HttpTrfProtocol("127.0.0.1", host.HttpPort, false, false, null);
        ReadsConfigAndValues(protocol);
        var bridge = new LPortTrfBridge(protocol);
        bridge.GetResponse(new Request { ConfigRequest = new ConfigRequest() });
        var journal = bridge.GetResponse(new Request { HdaItemRequests = new[] { new HdaItemRequest("12.0", DateTime.UtcNow.AddHours(-1), DateTime.UtcNow) { RequestId = "1" } } });
        // With one journal record every 20 minutes, a one-hour window holds 2 or 3 of them.
        Assert.InRange(journal.HdaResponse.Records.Length, 2, 3);

        bridge.GetResponse(new Request { AdjustTimeRequest = new AdjustTimeRequest { Delta = TimeSpan.FromHours(1) } });
        var time = bridge.GetResponse(new Request { GetTimeRequest = new GetTimeRequest() }).TimeStamp.Value;
        // After shifting the clock +1 h, the device time must be 59–61 minutes ahead of the
        // current UTC time, which leaves a minute of slack either way.
        Assert.InRange(time - DateTime.UtcNow, TimeSpan.FromMinutes(59), TimeSpan.FromMinutes(61));
    }
}
