using Bunit;
using Dormevan.Ui.Pages;
using Xunit;
using static Dormevan.Tests.Ui.DevicesPageTests;

namespace Dormevan.Tests.Ui;

public class DeviceEditTests
{
	/// <summary>
	/// Changes stay on the page until "Сохранить" (save) is pressed.
	/// </summary>
	static void Save(IRenderedComponent<ViewsOfPorts> page) => UiContext.Button(page, "Сохранить").Click();

	static void Select(IRenderedComponent<ViewsOfPorts> page, string name) =>
		page.FindAll("tbody tr").Single(r => r.TextContent.Contains(name)).Click();

	[Theory]
	[InlineData(0, "#PhoneInput", "89001234567", "#GsmProtocolSelect", "TRF", "at-lapb-trf://89001234567:2")]
	[InlineData(1, "#IPInput", "127.0.0.1:6001", "#TcpIpProtocolSelect", "TCP", "tcp-trf://127.0.0.1:6001/2")]
	[InlineData(2, "#PortInput", "COM3", "#SerialPortSelect", "9600", "serial-lapb-trf://COM3/2?baudRate=9600")]
	[InlineData(3, "#OpcUaInput", "127.0.0.1:4840", "#OpcUaProtocolSelect", "TCP", "opc.tcp://127.0.0.1:4840/2")]
	public void AddsDeviceWithEachAddressEditorAndSavesIt(int kind, string input, string address, string select, string option, string url)
	{
		using var ctx = new UiContext();
		ctx.Server.Devices.Add(Device("Котельная", 1));
		var page = Page(ctx, 1);
		UiContext.Button(page, "Добавить").Click();
		page.WaitForElement(".modal-body input.form-control").Change("Новый");
		page.FindAll("input[type=radio]")[kind].Click();
		page.Find(input).Change(address);
		page.Find(select).Change(option);
		page.Find("#lapbAddress").Change("2");
		page.Find(".modal form").Submit();
		// The dialog closes only after a valid submit.
		page.WaitForAssertion(() => Assert.Empty(page.FindAll(".modal")));
		Save(page);
		// A newly added device is saved with polling enabled.
		page.WaitForAssertion(() => Assert.Equal((url, true), ctx.Server.Devices.Where(d => d.Name == "Новый").Select(d => (d.Url, d.IsEnabled)).SingleOrDefault()));
	}

	[Fact]
	public void AddRefusesAnInvalidAddress()
	{
		using var ctx = new UiContext();
		var page = ctx.Render<ViewsOfPorts>();
		UiContext.Button(page, "Добавить").Click();
		page.WaitForElement(".modal-body input.form-control").Change("Новый");
		page.FindAll("input[type=radio]")[0].Click();
		// Номер с "+" не может стоять в адресе прибора.
		page.Find("#PhoneInput").Change("+79161234567");
		page.Find(".modal form").Submit();
		page.WaitForAssertion(() => Assert.Contains("Введен неверный формат номера", page.Find(".modal").TextContent));
	}

	[Fact]
	public void EditsDeviceAndKeepsItsPort()
	{
		using var ctx = new UiContext();
		ctx.Server.Devices.Add(Device("Котельная", 1));
		var page = Page(ctx, 1);
		Select(page, "Котельная");
		// The span in the selected row opens the editor for that device.
		page.WaitForElement("tbody tr span").Click();
		// Device(…, 1) listens on port 5000 + 1 = 5001.
		Assert.Equal("127.0.0.1:5001", page.WaitForElement("#IPInput").GetAttribute("value"));
		page.Find(".modal-body input.form-control").Change("Котельная 2");
		page.Find(".modal form").Submit();
		page.WaitForAssertion(() => Assert.Empty(page.FindAll(".modal")));
		Save(page);
		// Renaming leaves the URL unchanged.
		page.WaitForAssertion(() => Assert.Equal(("Котельная 2", "tcp-trf://127.0.0.1:5001/2"), (ctx.Server.Devices[0].Name, ctx.Server.Devices[0].Url)));
	}

	[Fact]
	public void DeletesDevice()
	{
		using var ctx = new UiContext();
		ctx.Server.Devices.AddRange(new[] { Device("Котельная", 1), Device("Насосная", 2) });
		var page = Page(ctx, 2);
		Select(page, "Насосная");
		UiContext.Button(page, "Удалить").Click();
		Save(page);
		page.WaitForAssertion(() => Assert.Equal(new[] { "Котельная" }, ctx.Server.Devices.Select(d => d.Name)));
	}

	[Fact]
	public void DeletesTheDeviceLeftSelectedAfterAnotherIsDeselected()
	{
		using var ctx = new UiContext();
		ctx.Server.Devices.AddRange(new[] { Device("Котельная", 1), Device("Насосная", 2) });
		var page = Page(ctx, 2);
		// A row click toggles its selection: Котельная on, Насосная on, Котельная off, which
		// leaves only Насосная to delete.
		Select(page, "Котельная");
		Select(page, "Насосная");
		Select(page, "Котельная");
		page.WaitForAssertion(() => Assert.False(UiContext.Button(page, "Удалить").HasAttribute("disabled")));
		UiContext.Button(page, "Удалить").Click();
		Save(page);
		page.WaitForAssertion(() => Assert.Equal(new[] { "Котельная" }, ctx.Server.Devices.Select(d => d.Name)));
	}

	[Fact]
	public void EnablesAndStopsPolling()
	{
		using var ctx = new UiContext();
		ctx.Server.Devices.AddRange(new[] { Device("Выключен", 1), Device("Включен", 2) });
		var page = Page(ctx, 2);
		// Device(…, 1) starts disabled and Device(…, 2) enabled (even n is enabled), so the
		// buttons must reverse both states.
		Select(page, "Выключен");
		UiContext.Button(page, "Опрашивать").Click();
		Select(page, "Включен");
		UiContext.Button(page, "Остановить").Click();
		Save(page);
		page.WaitForAssertion(() => Assert.Equal(new[] { true, false }, ctx.Server.Devices.Select(d => d.IsEnabled)));
	}

	[Fact]
	public void SaveKeepsDevicesAddedByOthersAfterThePageOpened()
	{
		using var ctx = new UiContext();
		ctx.Server.Devices.AddRange(new[] { Device("Котельная", 1), Device("Насосная", 2) });
		var page = Page(ctx, 2);
		// A device added after the page rendered must survive the save, so saving must not write
		// the page's old list back over it.
		ctx.Server.Devices.Add(Device("Добавлен другим", 3));
		Select(page, "Насосная");
		UiContext.Button(page, "Удалить").Click();
		Save(page);
		page.WaitForAssertion(() => Assert.Equal(new[] { "Котельная", "Добавлен другим" }, ctx.Server.Devices.Select(d => d.Name)));
	}
}
