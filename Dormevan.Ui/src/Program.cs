using Dormevan.LPort.OpcServer;
using Dormevan.Ui;
using Dormevan.Ui.Data;
using Dormevan.Ui.Extensions;
using Dormevan.Ui.Validators;
using FluentValidation;
using Microsoft.AspNetCore.Authentication.Cookies;

// The agreement must be accepted once (a marker file remembers it); on NO the program ends here.
if (!LicenseHlp.AcceptLicense(Path.Combine(AppContext.BaseDirectory, "LicenseAgreement.txt")))
    return;

// Returns at once; it also makes the application directory the current one.
OpcServerStarter.StartServer();
// A background thread does not keep the process alive, so the web UI stops with the process once
// the host below shuts down.
new Thread(new WebUI(OpcServerStarter.GetConfigurator()).Run) { IsBackground = true, Name = "WebUI" }.Start();

var builder = WebApplication.CreateBuilder(args);
// wwwroot, the package assets and the scoped CSS are served from the build output as well, not only when published.
builder.WebHost.UseStaticWebAssets();

var logFilePath = builder.Configuration[Constant.LogFileSettingsName];
// The log folder is created before Serilog is configured, so the logger is set up with a folder
// already in place.
SerilogConfigurationExtensions.CreateLogFolder(logFilePath);
builder.Host.ConfigureSerilog(logFilePath);

AuthUsersInitializer.CreateStorageStructure(builder.Configuration[Constant.AuthenticationSettingsName]);

builder.Services.AddRazorPages(options =>
{
    options.RootDirectory = "/src/Pages";
    options.Conventions.AllowAnonymousToPage("/Error");
});
builder.Services.AddServerSideBlazor();
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        options.LoginPath = RoutePath.Login;
        options.LogoutPath = RoutePath.Logout;
    });
// Every page needs a signed-in user; the login and error pages allow anonymous access.
builder.Services.AddAuthorization(options => options.FallbackPolicy = options.DefaultPolicy);
builder.Services
    .ConfigureServices()
    .ConfigureStatesServices()
    .ConfigureViewServices()
    .ConfigureEditAddressServices()
    .ConfigureBlazorLibraries();
builder.Services.AddValidatorsFromAssemblyContaining<LoginValidator>();

var app = builder.Build();

app.UseExceptionHandler("/Error");
app.UseRouting();
// Authentication must run before authorization so the fallback policy sees the signed-in user.
app.UseAuthentication();
app.UseAuthorization();
// Without AllowAnonymous the fallback policy would also block the scripts and styles the login
// page loads.
app.MapStaticAssets().AllowAnonymous();
app.MapRazorPages();
app.MapBlazorHub();
app.MapFallbackToPage("/_Host");

app.Run();

// This runs only after app.Run returns, when the host is shutting down.
OpcServerStarter.OnStop();
