using Dormevan.Opc.Diagnostics;
using Xunit;

namespace Dormevan.Tests.Opc;

public class DiagnosticsTests
{
	[Fact]
	public void WatchDogRunsCheckersEvenWhenOneThrows()
	{
		int runs = 0;
		var dog = new WatchDog();
		// This checker always throws; the other one must still run at least twice.
		dog.AddChecker(() => throw new InvalidOperationException("сбой"), TimeSpan.FromMilliseconds(100));
		dog.AddChecker(() => Interlocked.Increment(ref runs), TimeSpan.FromMilliseconds(100));
		dog.Start();
		for (var end = DateTime.UtcNow.AddSeconds(8); Volatile.Read(ref runs) < 2 && DateTime.UtcNow < end;)
			Thread.Sleep(100);
		Assert.True(runs >= 2);
	}
}
