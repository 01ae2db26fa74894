using Bunit;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Components.OpcStatePageComponents.StateTableComponents.DevicesTableHeaderComponents;
using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.Pages;
using Dormevan.Ui.Services.Interfaces;
using Xunit;

namespace Dormevan.Tests.Ui;

public class DevicesPageTests
{
	/// <summary>
	/// Fields follow n: odd n is disabled with its config read, the port is 5000 + n, failures are
	/// n % 4 of 4 calls, only n = 3 has an error, and only n &gt; 2 has an AdviseDepth.
	/// </summary>
	internal static FakeDevice Device(string name, int n = 0) => new()
	{
		Name = name, Url = $"tcp-trf://127.0.0.1:{5000 + n}/2", IsEnabled = n % 2 == 0, IsConfigRead = n % 2 == 1,
		Status = CommunicationStatus.Queued, QueuePosition = n, TotalCallsCount = 4, FailedCallsCount = n % 4,
		AdviseDepth = n > 2 ? DateTime.Now.AddHours(-n) : null, DisplayDeviceTimeDelta = TimeSpan.FromSeconds(5 - n),
		LastError = n == 3 ? "Нет ответа" : null, LastCall = DateTime.Now.AddMinutes(-n), LastSuccessCall = DateTime.Now.AddMinutes(-n),
		SentBytes = 100 * n, ReceivedBytes = n
	};

	internal static IRenderedComponent<ViewsOfPorts> Page(UiContext ctx, int rows)
	{
		var page = ctx.Render<ViewsOfPorts>();
		// Rows arrive asynchronously, so the page is polled for up to 5 s until the expected count
		// shows.
		page.WaitForAssertion(() => Assert.Equal(rows, page.FindAll("tbody tr").Count), TimeSpan.FromSeconds(5));
		return page;
	}

	static string[] Names(IRenderedComponent<ViewsOfPorts> page) =>
		page.FindAll("tbody tr").Select(r => r.QuerySelectorAll("td")[1].TextContent.Trim()).ToArray();

	[Fact]
	public void ListsDevicesWithTheirState()
	{
		using var ctx = new UiContext();
		ctx.Server.Devices.AddRange(new[] { Device("Котельная", 1), Device("Насосная", 2) });
		var page = Page(ctx, 2);
		var row = page.FindAll("tbody tr").Single(r => r.TextContent.Contains("Котельная")).TextContent;
		Assert.Contains("tcp-trf://127.0.0.1:5001/2", row);
		Assert.Contains("Да", row);
		// For n = 1: 1 failure out of 4 calls gives "75% (3/4)", and 100·1 sent against 1 received
		// gives "100 / 1".
		Assert.Contains("75% (3/4)", row);
		Assert.Contains("100 / 1", row);
	}

	[Fact]
	public void SortsByEachColumn()
	{
		using var ctx = new UiContext();
		ctx.Server.Devices.AddRange(new[] { Device("В", 3), Device("А", 1), Device("Г", 4), Device("Б", 2) });
		var page = Page(ctx, 4);
		var headers = page.FindComponents<DevicesTableHeader>().Where(h => h.Instance.IsSortable).ToList();
		// Twelve columns must be sortable.
		Assert.Equal(12, headers.Count);
		foreach (var header in headers)
		{
			header.Find("th").Click();
			// The expected order comes from the header's own sort context, so the test checks that
			// the page applies it, not any fixed order.
			var expected = header.Instance.SortedDeviceColumnContext.SortPortDevices(ctx.Server.Devices, SortOrder.Asc).Select(d => d.Name);
			page.WaitForAssertion(() => Assert.Equal(expected, Names(page)));
		}
		// Clicking the same header twice in a row sorts ascending and then descending.
		headers[0].Find("th").Click();
		headers[0].Find("th").Click();
		page.WaitForAssertion(() => Assert.Equal(new[] { "Г", "В", "Б", "А" }, Names(page)));
	}

	[Fact]
	public void SearchFiltersByNameOrAddress()
	{
		using var ctx = new UiContext(updateInterval: 1);
		ctx.Server.Devices.AddRange(new[] { Device("Котельная", 1), Device("Насосная", 2), Device("Склад", 3) });
		var page = Page(ctx, 3);
		var input = page.Find("#filter");
		// "5002" matches only the address of Насосная (n = 2).
		input.Input("5002");
		input.KeyUp(Key.Enter);
		page.WaitForAssertion(() => Assert.Equal(new[] { "Насосная" }, Names(page)), TimeSpan.FromSeconds(5));
	}

	[Fact]
	public void SearchFromALaterPageShowsTheFirstPageOfMatches()
	{
		using var ctx = new UiContext(updateInterval: 1);
		// 30 devices at 25 per page put five rows on the second page.
		ctx.Server.Devices.AddRange(Enumerable.Range(1, 30).Select(i => Device("Прибор " + i, i)));
		var page = Page(ctx, 25);
		page.FindAll("li.page-item").Single(li => li.TextContent.Contains("след.")).Click();
		page.WaitForAssertion(() => Assert.Equal(5, page.FindAll("tbody tr").Count));
		var input = page.Find("#filter");
		input.Input("Прибор 3");
		input.KeyUp(Key.Enter);
		// The filter must jump back to the first page of matches; "Прибор 3" matches 3 and 30, and
		// Order() ignores the row order.
		page.WaitForAssertion(() => Assert.Equal(new[] { "Прибор 3", "Прибор 30" }, Names(page).Order()), TimeSpan.FromSeconds(5));
	}

	[Fact]
	public void PagesAndRowsPerPage()
	{
		using var ctx = new UiContext();
		ctx.Server.Devices.AddRange(Enumerable.Range(1, 30).Select(i => Device("Прибор " + i, i)));
		var page = Page(ctx, 25);
		page.FindAll("li.page-item").Single(li => li.TextContent.Contains("след.")).Click();
		// The first cell is the running row number, so the second page starts at 26.
		page.WaitForAssertion(() => Assert.Equal("26", page.FindAll("tbody tr")[0].QuerySelector("td").TextContent));
		page.WaitForAssertion(() => Assert.Equal(5, page.FindAll("tbody tr").Count));
		page.FindAll(".dropdown-item").Single(b => b.TextContent == "50").Click();
		page.WaitForAssertion(() => Assert.Equal(30, page.FindAll("tbody tr").Count));
	}

	[Fact]
	public void StatisticsCountDevices()
	{
		using var ctx = new UiContext();
		ctx.Server.Devices.AddRange(new[] { Device("А", 1), Device("Б", 2), Device("В", 3) });
		// Expected counts: 3 devices; enabled only Б (n = 2); config read А and В; subscribed only
		// В (n > 2); successful today А and Б; queued А and В, since Б's position was cleared.
		ctx.Server.Devices[1].QueuePosition = null;
		ctx.Server.Devices[0].LastSuccessCall = ctx.Server.Devices[1].LastSuccessCall = DateTime.Now;
		ctx.Server.Devices[2].LastSuccessCall = DateTime.Now.AddDays(-2);
		var statistic = ctx.Get<IDevicesStatisticService>().GetDevicesStatistic();
		Assert.Equal((3, 1, 2, 1, 2, 2), (statistic.Devices, statistic.Enabled, statistic.WithConfig, statistic.Subscribed, statistic.Today, statistic.InQueue));
		Assert.Contains("Всего устройств: 3", Page(ctx, 3).Find("footer").TextContent);
	}
}
