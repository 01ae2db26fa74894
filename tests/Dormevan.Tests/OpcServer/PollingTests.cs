using Dormevan.LPort.OpcServer;
using Dormevan.LPort.Protocol;
using Xunit;

namespace Dormevan.Tests.OpcServer
{
	/// <summary>
	/// Прибор, подключенный драйвером-плагином: конфигурация читается очередью (после проверки
	/// лицензии) и становится RuntimeConfig, чьи свойства сервер потом читает.
	/// </summary>
	public class PollingTests : IClassFixture<ServerWorld>
	{
		readonly ServerWorld world;

		public PollingTests(ServerWorld world)
		{
			this.world = world;
			// The fixture is shared by all tests of the class; the lock and the null check make
			// this startup run only once.
			lock (world)
				if (world.Device.Config == null)
				{
					// Без лицензии сервер не запускает потоков опроса: запрос конфигурации стоит в очереди.
					Assert.False(world.Core.IsLicenseValid);
					// Gives any polling thread time to reach the device; FakeDevice.Called must
					// still lack this URL.
					Thread.Sleep(1500);
					Assert.False(FakeDevice.Called.ContainsKey(world.Url));
					world.StartPollingThread();
					ServerWorld.WaitFor(() => world.Device.Config != null);
				}
		}

		IItem T1 => world.Device.GetItemChildren(null).Single(i => i.Name == "T1");

		[Fact]
		public void UpdateIntervalWithoutAnchorOrShiftTakesDefaults()
		{
			var parameters = world.Device.GetItemUpdateParameters(T1);
			Assert.Equal(TimeSpan.FromHours(1), parameters.UpdateInterval);
			// ZeroTime stands for "no anchor given".
			Assert.Equal(ItemUpdateParameters.ZeroTime, parameters.UpdateAnchorTime);
			Assert.Equal(TimeSpan.Zero, parameters.UpdateShift);
		}
	}
}
