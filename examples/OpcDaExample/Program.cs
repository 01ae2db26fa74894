using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using Dormevan.LPort.OpcServer;
using TorteBex.Library;
using DeviceStandIn = Dormevan.Stubs.LPortDevice.Program;

namespace Dormevan.Opc.DaExample;

// dotnet run --project examples/OpcDaExample
// Прибор - заменитель stubs/LPortDevice на 127.0.0.1:5558, как в DeviceList.config ("Прибор 1", tcp-trf).
public static class Program
{
	const string Device = "Прибор 1";
	static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

	public static int Main()
	{
		// Заменитель прибора начинает каждый запуск с configId 0; конфигурация прибора, сохранённая прошлым
		// запуском сервера, к нему уже не подходит, и сервер читает её заново.
		if (Directory.Exists(ApplicationHlp.MapPath("DeviceConfigCache")))
			Directory.Delete(ApplicationHlp.MapPath("DeviceConfigCache"), true);
		DeviceStandIn.Quiet = true;
		using var device = DeviceStandIn.Start(Path.Combine(AppContext.BaseDirectory, "devices.xml"), 5558)[0];
		var (dataSource, browser) = StartBehindLicence();
		Console.WriteLine($"Лицензия действует: {OpcServerStarter.GetConfigurator().IsLicenseValid}. Без неё сервер не опрашивает приборы;"
			+ " пример запустил поток очереди Direct - код, который идёт после проверки лицензии.");

		string group = Device + ":Котельная", t1 = group + ":T1", pump = group + ":Насос", flow = group + ":Расход", maximum = t1 + ":Максимум";
		for (var end = DateTime.UtcNow + Wait; dataSource.FindItem(maximum) == null; Thread.Sleep(200))
			if (DateTime.UtcNow > end)
			{
				Console.WriteLine($"Конфигурация прибора не прочитана за {Wait.TotalSeconds} с");
				return 1;
			}
		Console.WriteLine($"Обзор '{group}': {string.Join(", ", Array.ConvertAll(new ArrayList(browser.GetNodeChildren(browser.FindNode(group))).ToArray(), browser.GetNodeName))}");

		var sink = new Sink(Console.WriteLine);
		ComClient.RunDa(dataSource, [t1, pump, flow], t1, 30.25, sink, Wait);
		ComClient.RunHda(dataSource, maximum, "NOW-6H", sink, Wait);
		return Array.TrueForAll(["OnDataChange", "OnWriteComplete", "OnReadComplete", "HDA OnDataChange"], c => Array.Exists(sink.Received, r => r.Callback == c)) ? 0 : 1;
	}

	// Источник DA-стороны программы (Factory.DataSource2/Browser, внутренние в 004) и поток разбора очереди
	// Direct, который Queue.RefreshProcessingThreads запускает только при действующей лицензии.
	static (IOpcDataSource2 DataSource2, IOpcBrowser Browser) StartBehindLicence()
	{
		var factoryType = typeof(OpcServerStarter).Assembly.GetType("Dormevan.LPort.OpcServer.Factory");
		var factory = factoryType.GetField("Current").GetValue(null);
		var core = factoryType.GetField("DataSource").GetValue(factory);
		var queue = ((IDictionary)core.GetType().GetMethod("GetQueuesByName", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(core, null))["Direct"];
		var state = Activator.CreateInstance(queue.GetType().GetNestedType("QueueProcessingThreadState", BindingFlags.NonPublic), queue);
		var body = queue.GetType().GetMethod("QueueProcessingThread", BindingFlags.NonPublic | BindingFlags.Instance);
		new Thread(() => body.Invoke(queue, [state])) { IsBackground = true }.Start();
		return ((IOpcDataSource2)factoryType.GetField("DataSource2").GetValue(factory), (IOpcBrowser)factoryType.GetField("Browser").GetValue(factory));
	}
}
