using System.Xml.Linq;
using Bunit;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Extensions;
using Dormevan.Ui.StateServices;
using Dormevan.Ui.Validators;
using FluentValidation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Dormevan.Tests.Ui;

// Test-only fake of the server's configurator (004 brings the real one): devices, modems, settings,
// licences and device configurations kept in memory. UpdateDeviceList stores copies, as the server does.
sealed class FakeDevice : ILPortDevice
{
	public Guid Id { get; set; } = Guid.NewGuid();
	public string Name { get; set; }
	public string Url { get; set; }
	public bool IsEnabled { get; set; }
	public bool IsChanged { get; set; }
	public bool IsConfigRead { get; set; }
	public CommunicationStatus Status { get; set; }
	public int? QueuePosition { get; set; }
	public string LastError { get; set; }
	public DateTime? LastCall { get; set; }
	public DateTime? LastSuccessCall { get; set; }
	public int TotalCallsCount { get; set; }
	public int FailedCallsCount { get; set; }
	public DateTime? AdviseDepth { get; set; }
	public int SentBytes { get; set; }
	public int ReceivedBytes { get; set; }
	public TimeSpan? DisplayDeviceTimeDelta { get; set; }

	/// <summary>
	/// Copies every property, so later changes to the caller's objects do not reach the stored
	/// list.
	/// </summary>
	public static FakeDevice CopyOf(ILPortDevice d) => new()
	{
		Id = d.Id, Name = d.Name, Url = d.Url, IsEnabled = d.IsEnabled, IsChanged = d.IsChanged, IsConfigRead = d.IsConfigRead,
		Status = d.Status, QueuePosition = d.QueuePosition, LastError = d.LastError, LastCall = d.LastCall,
		LastSuccessCall = d.LastSuccessCall, TotalCallsCount = d.TotalCallsCount, FailedCallsCount = d.FailedCallsCount,
		AdviseDepth = d.AdviseDepth, SentBytes = d.SentBytes, ReceivedBytes = d.ReceivedBytes, DisplayDeviceTimeDelta = d.DisplayDeviceTimeDelta
	};
}

sealed class FakeModem : IModemInfo
{
	public Guid Id { get; set; } = Guid.NewGuid();
	public ServerInfo ServerInfo { get; set; } = new() { Host = "127.0.0.1", Port = 7000 };
	public string PortName { get; set; }
	public string SimId { get; set; } = "1";
	public string InitString { get; set; } = "AT&F";
	public ModemUsageKind UsageKind { get; set; } = ModemUsageKind.Polling;
	public string SelfPhoneNumber { get; set; } = "89990000000";
	public string CurrentState { get; set; } = "Свободен";
}

sealed class FakeConfigurator : ILPortOpcServerConfigurator
{
	public List<FakeDevice> Devices = new();
	public List<IModemInfo> Modems = new();
	public LPortServerSettings Settings = new();
	public LPortLicenseInfo[] Licenses = Array.Empty<LPortLicenseInfo>();
	public XElement Config = new("Config");
	public int DeviceListUpdates;

	/// <summary>
	/// Returns a new list, so callers cannot change Devices through it.
	/// </summary>
	public IEnumerable<ILPortDevice> GetDeviceList() => Devices.ToList();

	public void UpdateDeviceList(IEnumerable<ILPortDevice> deviceListTable)
	{
		Devices = deviceListTable.Select(FakeDevice.CopyOf).ToList();
		// Counts saves, so tests can check how many times the device list was written.
		DeviceListUpdates++;
	}

	public string OpcName() => "Test";
	public LPortServerSettings GetSettings() => Settings;
	public void SetSettings(LPortServerSettings oldSettings, LPortServerSettings newSettings) => Settings = newSettings;
	public XElement GetDeviceConfig(Guid deviceId) => Config;
	public IEnumerable<IModemInfo> GetModemInfos() => Modems.ToList();
	/// <summary>
	/// Copies are stored with CurrentState cleared. ServerInfo is shared with the caller's modem,
	/// not copied.
	/// </summary>
	public void UpdateModemInfos(IEnumerable<IModemInfo> modems) => Modems = modems.Select(m => (IModemInfo)new FakeModem
	{
		Id = m.Id, ServerInfo = m.ServerInfo, PortName = m.PortName, SimId = m.SimId, InitString = m.InitString,
		UsageKind = m.UsageKind, SelfPhoneNumber = m.SelfPhoneNumber, CurrentState = ""
	}).ToList();
	public LPortLicenseInfo[] GetLicenseInfos() => Licenses;
	/// <summary>
	/// Any licence, whatever its status, makes the server licensed.
	/// </summary>
	public bool IsLicenseValid => Licenses.Length > 0;
}

/// <summary>
/// bunit context with the UI's services registered as the program registers them, over the fake
/// configurator, a copy of the shipped users file and a signed-in user of the given role. The pages'
/// refresh timer ticks every updateInterval seconds; a tick is dispatched between the test's own events.
/// </summary>
class UiContext : BunitContext
{
	public FakeConfigurator Server { get; } = new();
	/// <summary>
	/// Each context gets its own users file, so parallel tests never share users.
	/// </summary>
	public string UsersFile { get; } = Path.GetTempFileName();

	public UiContext(string role = "Administrator", int updateInterval = 30)
	{
		// Password hashing (PBKDF2, 350 000 rounds) is slow when the tests run in parallel.
		DefaultWaitTimeout = TimeSpan.FromSeconds(10);
		// Overwrite is required because GetTempFileName has already created the file.
		File.Copy(Path.Combine(AppContext.BaseDirectory, "usersData", "users.xml"), UsersFile, true);
		Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
		{
			["UsersDataPath"] = UsersFile,
			["ApplicationSettings:UpdateDataInterval"] = updateInterval.ToString()
		}).Build());
		Services.AddSingleton<Serilog.ILogger>(Serilog.Core.Logger.None);
		Services.ConfigureServices().ConfigureStatesServices().ConfigureViewServices().ConfigureEditAddressServices().ConfigureBlazorLibraries();
		Services.AddValidatorsFromAssemblyContaining<LoginValidator>();
		Services.AddSingleton<ILPortOpcServerConfigurator>(Server);
		// The user name "admin" matches the user in the shipped users file.
		Services.AddScoped(_ => new UserInformationStateContainer { UserName = "admin", Role = role });
		AddAuthorization().SetAuthorized("admin").SetRoles(role);
		JSInterop.Mode = JSRuntimeMode.Loose;
		// Every JavaScript confirm returns true, so deletes go ahead without a dialog.
		JSInterop.Setup<bool>("confirm", _ => true).SetResult(true);
	}

	public T Get<T>() => Services.GetRequiredService<T>();

	/// <summary>
	/// Matches on the first button whose text contains the given text, so a shorter label can hit a
	/// longer one.
	/// </summary>
	public static AngleSharp.Dom.IElement Button<T>(IRenderedComponent<T> cut, string text) where T : Microsoft.AspNetCore.Components.IComponent =>
		cut.FindAll("button").First(b => b.TextContent.Contains(text));

	protected override void Dispose(bool disposing)
	{
		// The file is deleted only after the services are disposed.
		base.Dispose(disposing);
		File.Delete(UsersFile);
	}
}
