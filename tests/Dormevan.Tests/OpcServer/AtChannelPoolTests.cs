using Dormevan.LPort.Channels;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.ModemManagement;
using Dormevan.SerialPortService.Interface;
using Xunit;

namespace Dormevan.Tests.OpcServer
{
	public class AtChannelPoolTests
	{
		[Fact]
		public void PoolHandsOutFreeModemsOfItsKindOneAtATime()
		{
			var path = Path.GetTempFileName();
			File.WriteAllText(path, "<Configuration><Server><Modem port=\"/dev/ttyS0\" consumer=\"LPort\" kind=\"Polling\" /><Modem port=\"/dev/ttyS1\" consumer=\"LPort\" kind=\"Listening\" /></Server></Configuration>");
			try
			{
				// Only the Polling modem of consumer LPort joins the pool; the Listening modem on
				// ttyS1 is left out, so the count is 1.
				var pool = new AtChannelPool(new ModemManager(path), "LPort", ModemUsageKind.Polling);
				Assert.Equal(1, pool.ChannelCount);
				using (var capture = pool.CaptureChannel(TimeSpan.Zero))
				{
					var channel = Assert.IsType<AtChannel>(capture.Channel);
					Assert.Equal("/dev/ttyS0", channel.SerialPort.PortName);
					Assert.IsType<ExtendedSerialPort>(channel.SerialPort);
					// While the only channel is captured, a zero timeout returns null instead of
					// waiting.
					Assert.Null(pool.CaptureChannel(TimeSpan.Zero));
				}
				// Disposing the capture gives the channel back, so it can be captured again.
				using (var again = pool.CaptureChannel(TimeSpan.Zero))
					Assert.NotNull(again);
			}
			finally
			{
				File.Delete(path);
			}
		}
	}
}
