using System.Xml.Linq;
using Bunit;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui;
using Dormevan.Ui.Data.Dtos;
using Dormevan.Ui.Data.Identity;
using Dormevan.Ui.Data.Identity.Models;
using Dormevan.Ui.Pages;
using Dormevan.Ui.Services;
using Dormevan.Ui.Services.Interfaces.EditAddressInterfaces;
using Dormevan.Ui.ViewModels;
using Microsoft.AspNetCore.Components;
using Xunit;

namespace Dormevan.Tests.Ui;

public class SettingsLicenseUsersTests
{
	[Fact]
	public void SettingsPageSavesCommonSettings()
	{
		using var ctx = new UiContext();
		var page = ctx.Render<SettingsPage>();
		page.WaitForElement("#attemptsErrorCounts").Change("5");
		page.Find("#isMainServer").Change(true);
		page.Find("form").Submit();
		page.WaitForAssertion(() => Assert.Equal((5, true), (ctx.Server.Settings.CommonServerSettings.HdaReReadOnFailCount, ctx.Server.Settings.IsMainServer)));
	}

	[Fact]
	public void SettingsPageSavesMainSettings()
	{
		using var ctx = new UiContext();
		var page = ctx.Render<SettingsPage>();
		UiContext.Button(page, "Главные настройки").Click();
		page.WaitForElement("#ntpHost").Change("127.0.0.1");
		page.Find("#ntpPortInput").Change("1123");
		page.Find("#timeSource").Change("Локальный");
		page.Find("form").Submit();
		page.WaitForAssertion(() => Assert.Contains("Данные успешно сохранены!", page.Markup));
		var main = ctx.Server.Settings.MainServerSettings;
		Assert.Equal(("127.0.0.1", 1123, TimeSource.Локальный), (main.NtpHost, main.NtpPort, main.TimeSource));
	}

	[Theory]
	[InlineData("Administrator", "Общие настройки")]
	[InlineData("Guest", "Нет доступа.")]
	public void SettingsPageIsForTheAdministratorOnly(string role, string shown)
	{
		using var ctx = new UiContext(role);
		ctx.Get<NavigationManager>().NavigateTo("/settings");
		var app = ctx.Render<App>();
		app.WaitForAssertion(() => Assert.Contains(shown, app.Markup));
	}

	[Fact]
	public void LicensesPageListsLicenses()
	{
		using var ctx = new UiContext();
		ctx.Server.Licenses = new[]
		{
			new LPortLicenseInfo { Name = "Основная", DeviceLimit = 100, DongleKey = "нет", Status = new LPortLicenseStatus(LicenseStatus.Expired, "истекла") }
		};
		var page = ctx.Render<LicensePage>();
		page.WaitForAssertion(() => Assert.Contains("Основная", page.Find("tbody").TextContent));
		Assert.Equal(new[] { "Основная", "100", "нет", "", "Expired истекла" }, page.FindAll("tbody td").Select(td => td.TextContent));
	}

	static IRenderedComponent<AdminPage> Users(UiContext ctx, int rows)
	{
		var page = ctx.Render<AdminPage>();
		page.WaitForAssertion(() => Assert.Equal(rows, page.FindAll("tbody tr").Count));
		return page;
	}

	static XElement[] StoredUsers(UiContext ctx) => XDocument.Load(ctx.UsersFile).Root.Element("UsersRoot").Elements().ToArray();

	[Fact]
	public async Task UsersPageAddsAUserWhoCanLogIn()
	{
		using var ctx = new UiContext();
		var page = Users(ctx, 1);
		UiContext.Button(page, "Добавить").Click();
		page.WaitForElement("tbody tr:first-child input").Change("operator");
		page.Find("input[placeholder=password]").Change("secret");
		page.Find("tbody tr select").Change("Гость");
		UiContext.Button(page, "Сохранить").Click();
		page.WaitForAssertion(() => Assert.Equal(2, StoredUsers(ctx).Length));
		Assert.Equal(("2", "Guest"), (StoredUsers(ctx)[1].Element("Id").Value, StoredUsers(ctx)[1].Element("Role").Value));
		Assert.True((await ctx.Get<CookieIdentityService>().CanLogin(new CustomIdentityUser { UserName = "operator", Password = "secret" })).IsCanIdentity);
	}

	[Fact]
	public async Task UsersPageEditsAndDeletesAUser()
	{
		using var ctx = new UiContext();
		await ctx.Get<IUserDataManagerService>().CreateUser(new UserDto { Name = "operator", Password = "secret", Role = "Guest" });
		var page = Users(ctx, 2);
		page.FindAll("tbody tr")[1].QuerySelectorAll("button")[0].Click();
		page.WaitForElement("tbody tr:nth-child(2) select:not([disabled])").Change("Модератор устройств");
		UiContext.Button(page, "Сохранить").Click();
		page.WaitForAssertion(() => Assert.Equal("DeviceModerator", StoredUsers(ctx)[1].Element("Role").Value));
		page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("tbody tr button").Count(b => b.TextContent.Contains("Удалить"))));
		page.FindAll("tbody tr")[1].QuerySelectorAll("button")[1].Click();
		page.WaitForAssertion(() => Assert.Equal(new[] { "admin" }, StoredUsers(ctx).Select(u => u.Element("Name").Value)));
	}

	[Fact]
	public async Task TheSamePasswordIsStoredUnderDifferentSalts()
	{
		using var ctx = new UiContext();
		var users = ctx.Get<IUserDataManagerService>();
		await users.CreateUser(new UserDto { Name = "operator", Password = "admin", Role = "Guest" });
		await users.CreateUser(new UserDto { Name = "operator2", Password = "admin", Role = "Guest" });
		Assert.Equal(3, StoredUsers(ctx).Select(u => u.Element("Password").Value).Distinct().Count());
		Assert.True((await ctx.Get<CookieIdentityService>().CanLogin(new CustomIdentityUser { UserName = "operator2", Password = "admin" })).IsCanIdentity);
	}

	[Fact]
	public async Task FirstUserOfAnEmptyListGetsId1()
	{
		using var ctx = new UiContext();
		File.WriteAllText(ctx.UsersFile, "<AuthenticationSettings><UsersRoot /></AuthenticationSettings>");
		await ctx.Get<IUserDataManagerService>().CreateUser(new UserDto { Name = "admin2", Password = "x", Role = "Administrator" });
		Assert.Equal("1", StoredUsers(ctx).Single().Element("Id").Value);
	}

	[Fact]
	public void SerialSpeedAndOpcUaPortAreReadBackFromTheAddress()
	{
		using var ctx = new UiContext();
		var service = ctx.Get<IEditAddressService>();
		Assert.Equal(19200, service.GetModelByUrl<SerialPortViewModel>("serial-lapb-trf://COM3/2?baudRate=19200").Speed);
		Assert.Equal("127.0.0.1:4840", service.GetModelByUrl<OpcUaViewModel>("opc.tcp://127.0.0.1:4840/2").Address);
	}
}
