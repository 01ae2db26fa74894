using Dormevan.LPort.OpcServer;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Tests.OpcUa;
using Dormevan.Ui;
using TorteBex.Library;
using Xunit;

namespace Dormevan.Tests.OpcServer
{
	/// <summary>Конфигуратор программы (OpcServerStarter.GetConfigurator) над её файлами в каталоге вывода.</summary>
	[Collection(nameof(UaFactoryFixture))]
	public class ConfiguratorTests
	{
		/// <summary>
		/// Every access calls GetConfigurator again over the shared files in the output directory,
		/// so each test restores what it changed in finally.
		/// </summary>
		static ILPortOpcServerConfigurator Configurator => OpcServerStarter.GetConfigurator();

		[Fact]
		public void DeviceListIsSavedAndAppliedByTheServer()
		{
			var before = Configurator.GetDeviceList().ToArray();
			var added = new ModelDevice("Новый", "tcp-trf://127.0.0.1:5599") { IsEnabled = false };
			try
			{
				// The file is written at once, but the server takes in the new list
				// asynchronously, hence WaitFor.
				Configurator.UpdateDeviceList(before.Append(added));
				Assert.Contains("tcp-trf://127.0.0.1:5599", File.ReadAllText(ApplicationHlp.MapPath("DeviceList.config")));
				ServerWorld.WaitFor(() => Configurator.GetDeviceList().Any(d => d.Id == added.Id && d.Name == "Новый" && !d.IsEnabled));
			}
			finally
			{
				Configurator.UpdateDeviceList(before);
			}
			// The restore also reaches the server asynchronously, so the removal is awaited after
			// finally.
			ServerWorld.WaitFor(() => Configurator.GetDeviceList().All(d => d.Id != added.Id));
		}

		[Fact]
		public void DeviceWithTheNameOfAnotherIsStillTakenIn()
		{
			var before = Configurator.GetDeviceList().ToArray();
			// twin reuses the name of the first device under a new Id; lookup by that name must
			// still give the original device.
			var twin = new ModelDevice(before[0].Name, "tcp-trf://127.0.0.1:5599") { IsEnabled = false };
			try
			{
				Configurator.UpdateDeviceList(before.Append(twin));
				ServerWorld.WaitFor(() => Factory.Current.DataSource.FindDeviceById(twin.Id) != null);
				Assert.Equal(before[0].Id, Factory.Current.DataSource.FindDeviceByName(before[0].Name).Id);
			}
			finally
			{
				Configurator.UpdateDeviceList(before);
			}
			ServerWorld.WaitFor(() => Configurator.GetDeviceList().All(d => d.Id != twin.Id));
		}

		[Fact]
		public void SettingsAreSavedAndReadBack()
		{
			var old = Configurator.GetSettings();
			// A save/load round trip makes an independent copy, so changing it leaves old intact
			// for the restore.
			var changed = XmlSerialization2.LoadFromText<LPortServerSettings>(XmlSerialization2.SaveToText(old));
			changed.CommonServerSettings.HdaReReadOnFailCount = old.CommonServerSettings.HdaReReadOnFailCount + 1;
			try
			{
				Configurator.SetSettings(old, changed);
				Assert.Equal(changed.CommonServerSettings.HdaReReadOnFailCount, Configurator.GetSettings().CommonServerSettings.HdaReReadOnFailCount);
				Assert.Equal(changed.CommonServerSettings.HdaReReadOnFailCount, XmlSerialization2.Load<LPortServerSettings>(ApplicationHlp.MapPath("Settings.config")).CommonServerSettings.HdaReReadOnFailCount);
			}
			finally
			{
				Configurator.SetSettings(changed, old);
			}
		}

		[Fact]
		public void DeviceConfigurationIsGivenAsXmlAndAnUnknownDeviceGivesAnEmptyConfig()
		{
			var config = Configurator.GetDeviceConfig(Guid.Parse(UaFactoryFixture.DeviceId));
			Assert.Contains(config.Descendants(), e => (string)e.Attribute("name") == "T1");
			// An unknown Id gives an element without children rather than null or an exception.
			Assert.False(Configurator.GetDeviceConfig(Guid.NewGuid()).HasElements);
		}
	}
}
