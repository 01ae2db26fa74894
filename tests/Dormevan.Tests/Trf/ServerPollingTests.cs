using Dormevan.LPort.OpcServer;
using Dormevan.LPort.Protocol;
using Dormevan.Opc;
using Dormevan.Stubs.LPortDevice;
using Dormevan.Tests.OpcServer;
using TorteBex.Library;
using Xunit;

namespace Dormevan.Tests.Trf;

/// <summary>
/// 004's polling of a DeviceList.config device over tcp-trf, with the device stand-in as the peer. Without a licence the
/// server polls nothing; the test then starts the Direct queue's thread, the code that runs after the licence check.
/// </summary>
public sealed class ServerPollingTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp directory for the settings and device list, and Dispose
    /// deletes it.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("lport-trf-").FullName;
    readonly Guid deviceId = Guid.NewGuid();
    readonly DeviceHost host;
    readonly LPortDataSource core;

    public ServerPollingTests()
    {
        Dormevan.Stubs.LPortDevice.Program.Quiet = true;
        host = Dormevan.Stubs.LPortDevice.Program.Start(Path.Combine(AppContext.BaseDirectory, "devices.xml"), 0)[0];
        // The UDP SOS listener is switched off, so the only traffic is the tcp-trf polling under
        // test.
        File.WriteAllText(Path.Combine(dir, "Settings.config"), "<LPortServerSettings><ConnectionSettings><EnableUdpSosListener>false</EnableUdpSosListener></ConnectionSettings></LPortServerSettings>");
        File.WriteAllText(Path.Combine(dir, "DeviceList.config"), $"<DeviceList><Device><Id>{deviceId}</Id><IsEnabled>true</IsEnabled><Name>Прибор {deviceId}</Name><Url>tcp-trf://127.0.0.1:{host.TcpPort}</Url></Device></DeviceList>");
        var configurator = new LPortServerConfigurator(Path.Combine(dir, "Settings.config"));
        configurator.Open(Path.Combine(dir, "DeviceList.config"));
        core = new LPortDataSource(configurator, new LPortDriverProvider(Path.Combine(dir, "LPortDrivers.config")));
    }

    LPortDeviceState Device => core.FindDeviceById(deviceId);

    IItem Find(IItem parent, string name) => Device.GetItemChildren(parent).First(i => i.Name == name);

    static T Wait<T>(Action<TaskCompletionSource<T>> start)
    {
        var result = new TaskCompletionSource<T>();
        start(result);
        // Each asynchronous call is bounded at 30 s, so a callback that never fires fails the test
        // instead of hanging it.
        Assert.True(result.Task.Wait(TimeSpan.FromSeconds(30)));
        return result.Task.Result;
    }

    [Fact]
    public void DeviceIsPolledOverTcpTrfOnceTheQueueRuns()
    {
        Assert.False(core.IsLicenseValid);
        Thread.Sleep(1500);
        Assert.Null(Device.Config);
        Assert.Equal(0, host.Device.ConfigId);

        // The Direct queue thread is started by hand to run the work the licence check would
        // otherwise start.
        ServerWorld.StartQueueThread(core.GetQueuesByName()["Direct"]);
        // Checks every 50 ms and fails once 30 s pass without a config.
        for (var end = DateTime.UtcNow.AddSeconds(30); Device.Config == null; Thread.Sleep(50))
            Assert.True(DateTime.UtcNow < end);
        Assert.Equal(new[] { Device }, core.FindDevices(777, host.Device.ConfigId));

        var t1 = Find(Find(null, "Котельная"), "T1");
        var value = Wait<OpcValue>(r => core.AsyncRead(Device, t1, (v, e) => r.SetResult(v)));
        Assert.Equal(OpcQuality.Good, value.Quality);
        Assert.InRange(Convert.ToDouble(value.Value), 55, 65);

        Assert.Null(Wait<Exception>(r => core.AsyncWrite(Device, t1, 30.25, e => r.SetResult(e))));
        Assert.Equal(30.25, Convert.ToDouble(Wait<OpcValue>(r => core.AsyncRead(Device, t1, (v, e) => r.SetResult(v))).Value));

        var maxima = Wait<OpcValue[]>(r => core.AsyncReadHistory(Device, Find(t1, "Максимум"), DateTime.UtcNow.AddHours(-3), DateTime.UtcNow, (v, e) => r.SetResult(v)));
        // A three-hour window may give 3 or 4 hourly maxima, depending on where the hour
        // boundaries fall.
        Assert.InRange(maxima.Length, 3, 4);
        var journal = Wait<OpcValue[]>(r => core.AsyncReadHistory(Device, Find(Find(Find(null, "Котельная"), "Насос"), "Журнал"), DateTime.UtcNow.AddHours(-1), DateTime.UtcNow, (v, e) => r.SetResult(v)));
        Assert.InRange(journal.Length, 2, 4);
    }

    public void Dispose()
    {
        host.Dispose();
        Directory.Delete(dir, true);
        // The device id is new for every test, so a cached config left behind would never be
        // reused and would only pile up.
        var cache = ApplicationHlp.MapPath(Path.Combine("DeviceConfigCache", deviceId.ToString()));
        if (File.Exists(cache))
            File.Delete(cache);
    }
}
