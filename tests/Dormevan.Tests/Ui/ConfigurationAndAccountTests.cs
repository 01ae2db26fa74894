using System.Xml.Linq;
using Bunit;
using Dormevan.Ui.Data;
using Dormevan.Ui.Data.Identity;
using Dormevan.Ui.Pages;
using Dormevan.Ui.Pages.Account;
using Dormevan.Ui.ViewModels;
using FluentValidation;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dormevan.Tests.Ui;

public class ConfigurationAndAccountTests
{
	[Fact]
	public void ConfigurationPageShowsItemTreeWithFilters()
	{
		using var ctx = new UiContext();
		// UpdateInterval is a service parameter: it stays hidden until the service-parameters
		// checkbox is ticked, while "Серийный номер" is an ordinary property.
		ctx.Server.Config = XElement.Parse(
			"<Config><Item name='Котёл' kind='Folder'><Item name='T1' kind='Value' valueType='R4' description='Температура'/>" +
			"<Item name='Серийный номер' kind='Property'/><Item name='UpdateInterval' kind='Property'/></Item></Config>");
		var page = ctx.Render<ConfigurationPage>(p => p.Add(c => c.DeviceId, Guid.NewGuid()));
		void Shows(string names) => page.WaitForAssertion(() =>
			Assert.Equal(names, string.Join("|", page.FindAll("tbody tr").Select(r => r.QuerySelectorAll("td")[1].TextContent))));
		Shows("Котёл|Котёл:T1|Котёл:Серийный номер");
		page.Find("#showServiceParametersCheckbox").Input(true);
		Shows("Котёл|Котёл:T1|Котёл:Серийный номер|Котёл:UpdateInterval");
		page.Find("#hidePropertiesCheckbox").Input(true);
		// Hiding properties removes both property rows, including the service one shown a step
		// earlier.
		Shows("Котёл|Котёл:T1");
		page.Find("#filter").Input("t1");
		// The filter applies on Enter; "t1" matches "T1" case-insensitively, and the folder row
		// drops out because it does not match.
		page.Find("#filter").KeyUp(Key.Enter);
		Shows("Котёл:T1");
	}

	static (LoginModel Model, DefaultHttpContext Http) Login(UiContext ctx, string user, string password)
	{
		// Cookie authentication is registered on the context so that signing in writes a
		// Set-Cookie header the tests can inspect.
		var http = new DefaultHttpContext
		{
			RequestServices = new ServiceCollection().AddLogging()
				.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie().Services.BuildServiceProvider()
		};
		var model = new LoginModel(ctx.Get<CookieIdentityService>(), ctx.Get<IValidator<LoginViewModel>>())
		{
			PageContext = new PageContext { HttpContext = http },
			Input = new LoginViewModel { UserName = user, Password = password }
		};
		return (model, http);
	}

	[Fact]
	public async Task LoginSignsInTheAdministrator()
	{
		using var ctx = new UiContext();
		// UiContext's identity service accepts admin/admin.
		var (model, http) = Login(ctx, "admin", "admin");
		var result = Assert.IsType<LocalRedirectResult>(await model.OnPostAsync());
		Assert.Equal(RoutePath.MainPage, result.Url);
		Assert.Contains(".AspNetCore.Cookies=", http.Response.Headers.SetCookie.ToString());
	}

	[Theory]
	[InlineData("admin", "wrong", "Неверное имя пользователя или пароль")]
	[InlineData("admin", "", "Пароль не указан")]
	public async Task LoginRefusesWithAMessage(string user, string password, string message)
	{
		using var ctx = new UiContext();
		var (model, http) = Login(ctx, user, password);
		Assert.IsType<PageResult>(await model.OnPostAsync());
		Assert.Equal(message, model.ErrorMessage);
		// A refused login must not set any cookie.
		Assert.Empty(http.Response.Headers.SetCookie.ToString());
	}

	[Fact]
	public async Task LogoutRemovesTheCookie()
	{
		using var ctx = new UiContext();
		var (_, http) = Login(ctx, "admin", "admin");
		var logout = new LogoutModel { PageContext = new PageContext { HttpContext = http } };
		var result = Assert.IsType<RedirectResult>(await logout.OnGetAsync());
		Assert.Equal(RoutePath.Login, result.Url);
		// Logout clears the cookie by sending it empty, with an expiry of 1 January 1970.
		Assert.Contains(".AspNetCore.Cookies=; expires=Thu, 01 Jan 1970", http.Response.Headers.SetCookie.ToString());
	}
}
