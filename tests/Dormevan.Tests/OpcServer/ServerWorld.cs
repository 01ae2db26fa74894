using System.Reflection;
using Dormevan.LPort.OpcServer;
using Dormevan.LPort.Protocol;
using Dormevan.LPort.Remote;
using TorteBex.Library;
using Request = Dormevan.LPort.Protocol.Request;

namespace Dormevan.Tests.OpcServer
{
	/// <summary>Драйвер-плагин (LPortDrivers.config): схема fake:// ведет к тестовому прибору.</summary>
	public class FakeDriver : ILPortDriver
	{
		public ILPort CreateLPortLink(IChannel channel, string urlString, IServiceProvider serviceProvider, object builder) => new FakeDevice(urlString);
	}

	/// <summary>Тестовый прибор: конфигурация и текущее значение T1.</summary>
	public class FakeDevice : ILPort, ILPortDirect
	{
		/// <summary>Адреса приборов, к которым обращался сервер.</summary>
		public static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> Called = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();
		readonly string url;

		public FakeDevice(string url) => this.url = url;

		static Item Property(string name, string valueType, string value) =>
			new Item { Name = name, Id = "p." + name, Kind = ItemKind.property, ValueType = valueType, Value = value };

		public string GetResponseXml(string requestXml) => throw new NotSupportedException();

		public Response GetResponse(Request request)
		{
			// Recorded before answering, so a test can prove the server never reached the device.
			Called[url] = true;
			var response = new Response { TimeStamp = DateTime.UtcNow };
			if (request.ConfigRequest != null)
				response.ConfigResponse = new Config
				{
					Items = new[]
					{
						Property("DEVID", ValueTypes.Int, "777"), Property("CONFID", ValueTypes.Int, "3"),
						new Item { Name = "T1", Id = "11", Kind = ItemKind.da, ValueType = ValueTypes.Float, IsWritable = true,
							Children = new[] { Property("UpdateInterval", ValueTypes.TimeSpan, "01:00:00") } },
					}
				};
			if (request.DaRequest != null)
				response.DaResponse = new DaResponse { TimeStamp = DateTime.UtcNow, ItemValues = request.DaRequest.Items.Select(i => new DaItemValue { Id = i.Id, Value = "21.5" }).ToArray() };
			return response;
		}
	}

	/// <summary>
	/// Сервер (LPortDataSource) с одним прибором fake://, собранный из файлов во временном каталоге.
	/// Лицензии нет, поэтому сервер сам ничего не опрашивает; поток опроса очереди запускается
	/// тестом - это код, который выполняется после проверки лицензии.
	/// </summary>
	public sealed class ServerWorld : IDisposable
	{
		public readonly Guid DeviceId = Guid.NewGuid();
		public readonly string Url;
		internal readonly LPortDataSource Core;
		readonly string dir = Directory.CreateTempSubdirectory("lport-").FullName;

		public ServerWorld() : this(null, null) { }

		/// <summary>Прибор по адресу url (по умолчанию fake://) и Settings.config с содержимым settingsXml.</summary>
		internal ServerWorld(string url, string settingsXml)
		{
			// The DeviceId in the default URL makes it unique per world, which Called relies on.
			Url = url ?? "fake://127.0.0.1/" + DeviceId;
			var settings = Path.Combine(dir, "Settings.config");
			// settingsXml replaces the whole file, so a caller passing its own must repeat this
			// setting if it wants it.
			File.WriteAllText(settings, settingsXml ?? "<LPortServerSettings><ConnectionSettings><EnableUdpSosListener>false</EnableUdpSosListener></ConnectionSettings></LPortServerSettings>");
			var devices = Path.Combine(dir, "DeviceList.config");
			File.WriteAllText(devices, $"<DeviceList><Device><Id>{DeviceId}</Id><Name>Fake {DeviceId}</Name><Url>{Url}</Url></Device></DeviceList>");
			var drivers = Path.Combine(dir, "LPortDrivers.config");
			// The driver is loaded from this test assembly by file path and type name.
			File.WriteAllText(drivers, $"<LPortDriversConfig><LPortDriverDescription><UrlScheme>fake</UrlScheme><AssemblyFileName>{typeof(FakeDriver).Assembly.Location}</AssemblyFileName><DriverTypeName>{typeof(FakeDriver).FullName}</DriverTypeName></LPortDriverDescription></LPortDriversConfig>");
			var configurator = new LPortServerConfigurator(settings);
			configurator.Open(devices);
			Core = new LPortDataSource(configurator, new LPortDriverProvider(drivers));
		}

		internal LPortDeviceState Device => Core.FindDeviceById(DeviceId);

		/// <summary>
		/// Запускает поток разбора очереди (Direct, AT, AT.SOS) так же, как это делает RefreshProcessingThreads;
		/// возвращает его остановку (IsMustCancel и ожидание конца потока).
		/// </summary>
		public Action StartPollingThread(string queueName = "Direct") => StartQueueThread(Core.GetQueuesByName()[queueName]);

		internal static Action StartQueueThread(Queue queue)
		{
			// Private members are reached by name; renaming QueueProcessingThreadState,
			// QueueProcessingThread or IsMustCancel breaks this only at run time.
			var stateType = typeof(Queue).GetNestedType("QueueProcessingThreadState", BindingFlags.NonPublic);
			var state = Activator.CreateInstance(stateType, queue);
			var body = typeof(Queue).GetMethod("QueueProcessingThread", BindingFlags.NonPublic | BindingFlags.Instance);
			// A background thread, so a thread never stopped does not keep the test process alive.
			var thread = new Thread(() => body.Invoke(queue, new[] { state })) { IsBackground = true };
			thread.Start();
			// The stop action sets the flag and waits at most 30 s; a thread that has not ended by
			// then is left running.
			return () => { stateType.GetField("IsMustCancel").SetValue(state, true); thread.Join(TimeSpan.FromSeconds(30)); };
		}

		/// <summary>
		/// Polls every 50 ms and throws TimeoutException after the given seconds (20 by default),
		/// so a condition that never holds fails the test instead of hanging it.
		/// </summary>
		public static void WaitFor(Func<bool> condition, int seconds = 20)
		{
			var end = DateTime.UtcNow.AddSeconds(seconds);
			while (!condition())
			{
				if (DateTime.UtcNow > end)
					throw new TimeoutException();
				Thread.Sleep(50);
			}
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
			// The cached device config lies under the application directory, outside dir, so it is
			// deleted separately.
			foreach (var path in new[] { ApplicationHlp.MapPath(Path.Combine("DeviceConfigCache", DeviceId.ToString())) })
				if (File.Exists(path))
					File.Delete(path);
		}
	}
}
