using Dormevan.IO.Lapb;
using Xunit;

namespace Dormevan.Tests.Lapb;

public class LapbConnectionTests
{
    private static (LapbConnectionStream, LapbConnectionStream, PipeEnd) Connect(int address, bool bitStuffing, LapbSettings settings)
    {
        var (a, b) = PipeEnd.Pair();
        var connectB = Task.Run(() => new LapbConnectionStream(address, new ThreadSafeStreamHolder(b), bitStuffing, settings));
        var lapbA = new LapbConnectionStream(address, new ThreadSafeStreamHolder(a), bitStuffing, settings);
        return (lapbA, connectB.Result, a);
    }

    private static byte[] Read(Stream stream, int count)
    {
        var buffer = new byte[count];
        stream.ReadExactly(buffer, 0, count);
        return buffer;
    }

    [Fact]
    public async Task TwoEndsConnectExchangeBitStuffedFlagBytesAndDisconnect()
    {
        var (lapbA, lapbB, _) = Connect(5, true, new LapbSettings());
        var flags = new byte[] { 0x7E, 0x7E, 0xFF, 0x7D, 0x00, 0x7E };
        lapbA.Write(flags, 0, flags.Length);
        Assert.Equal(flags, Read(lapbB, flags.Length));
        var answer = new byte[] { 1, 2, 3 };
        lapbB.Write(answer, 0, answer.Length);
        Assert.Equal(answer, Read(lapbA, answer.Length));

        var closing = Task.Run(lapbA.Dispose);
        Assert.Equal(0, lapbB.Read(new byte[1], 0, 1));
        await closing;
        lapbB.Dispose();
    }

    [Fact]
    public async Task LostFrameIsSentAgainAfterT1()
    {
        var (lapbA, lapbB, wireA) = Connect(0, false, new LapbSettings { RetryTimeout = TimeSpan.FromMilliseconds(300) });
        wireA.DropWrites = 1;
        var data = new byte[] { 10, 20, 30 };
        lapbA.Write(data, 0, data.Length);
        Assert.Equal(data, Read(lapbB, data.Length));
        Assert.Equal(0, wireA.DropWrites);
        await Task.WhenAll(Task.Run(lapbA.Dispose), Task.Run(lapbB.Dispose));
    }

    [Fact]
    public async Task InfiniteReadTimeoutWaitsForData()
    {
        var (lapbA, lapbB, _) = Connect(0, false, new LapbSettings());
        lapbB.ReadTimeout = Timeout.Infinite;
        lapbA.Write(new byte[] { 7 }, 0, 1);
        Assert.Equal(new byte[] { 7 }, Read(lapbB, 1));
        await Task.WhenAll(Task.Run(lapbA.Dispose), Task.Run(lapbB.Dispose));
    }

    [Fact]
    public void SilentPeerIsGivenUpAfterN2Retries()
    {
        var (a, b) = PipeEnd.Pair();
        var settings = new LapbSettings { RetryTimeout = TimeSpan.FromMilliseconds(100), NumRetries = 2 };
        var error = Assert.Throws<Exception>(() => new LapbConnectionStream(0, new ThreadSafeStreamHolder(a), false, settings));
        Assert.Contains("LAPB_TIMEDOUT", error.Message);
        Assert.Equal(3, b.Queued);
    }
}
