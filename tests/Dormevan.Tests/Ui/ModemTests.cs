using Bunit;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Pages;
using Xunit;

namespace Dormevan.Tests.Ui;

public class ModemTests
{
	static IRenderedComponent<ModemManagerPage> Page(UiContext ctx, params string[] ports)
	{
		ctx.Server.Modems.AddRange(ports.Select((p, i) => new FakeModem { PortName = p, ServerInfo = new ServerInfo { Host = "127.0.0.1", Port = 7002 - i } }));
		var page = ctx.Render<ModemManagerPage>();
		// The page fills its table asynchronously, so callers only get it back once every seeded
		// modem has a row.
		page.WaitForAssertion(() => Assert.Equal(ports.Length, page.FindAll("tbody tr").Count));
		return page;
	}

	/// <summary>
	/// Takes the third cell of each row, which holds the COM port, in display order.
	/// </summary>
	static string[] Ports(IRenderedComponent<ModemManagerPage> page) =>
		page.FindAll("tbody tr").Select(r => r.QuerySelectorAll("td")[2].TextContent.Trim()).ToArray();

	[Fact]
	public void ListsAndAddsAModem()
	{
		using var ctx = new UiContext();
		var page = Page(ctx, "COM3");
		Assert.Contains("127.0.0.1:7002", page.Find("tbody tr").TextContent);
		UiContext.Button(page, "Добавить").Click();
		page.WaitForElement("#name_input").Change("COM5");
		page.Find("#host_input").Change("127.0.0.1");
		page.Find("#port_input").Change("7001");
		page.Find("#init_input").Change("ATZ");
		page.Find("#mtype_input").Change("Прием");
		page.Find(".modal form").Submit();
		page.WaitForAssertion(() => Assert.Equal(2, ctx.Server.Modems.Count));
		// The added modem is appended after the seeded one.
		var modem = ctx.Server.Modems[1];
		Assert.Equal(("COM5", "127.0.0.1", 7001, "ATZ", ModemUsageKind.Listening),
			(modem.PortName, modem.ServerInfo.Host, modem.ServerInfo.Port, modem.InitString, modem.UsageKind));
	}

	[Fact]
	public void EditsAModem()
	{
		using var ctx = new UiContext();
		var page = Page(ctx, "COM3");
		page.Find("tbody tr").Click();
		// The span is only looked for once the row has been clicked, so the test waits for it to
		// appear.
		page.WaitForElement("tbody tr span").Click();
		page.WaitForElement("#init_input").Change("ATZ");
		page.Find(".modal form").Submit();
		page.WaitForAssertion(() => Assert.Equal("ATZ", ctx.Server.Modems[0].InitString));
		Assert.Equal("COM3", ctx.Server.Modems[0].PortName);
	}

	[Fact]
	public void DeletesSelectedModems()
	{
		using var ctx = new UiContext();
		var page = Page(ctx, "COM3", "COM4");
		page.FindAll("tbody tr")[1].Click();
		UiContext.Button(page, "Удалить").Click();
		page.WaitForAssertion(() => Assert.Equal(new[] { "COM3" }, ctx.Server.Modems.Select(m => m.PortName)));
	}

	[Fact]
	public void ComPortColumnSortsByPortName()
	{
		using var ctx = new UiContext();
		// The ports are seeded out of order so the sort has something to change.
		var page = Page(ctx, "COM2", "COM1", "COM3");
		page.FindAll("th").Single(th => th.TextContent.Contains("COM-Порт")).Click();
		page.WaitForAssertion(() => Assert.Equal(new[] { "COM1", "COM2", "COM3" }, Ports(page)));
	}
}
