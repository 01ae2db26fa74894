/*
 * Shows license information and keeps it current. OnInitialized, which Blazor calls before
 * OnInitializedAsync, schedules an immediate load. OnInitializedAsync then hands LoadLicensesAsync
 * to an UpdateTimer built with 5 for repeated reloads, and Dispose stops that timer.
 */
using Microsoft.AspNetCore.Components;
using Blazored.Toast.Services;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data;
using Dormevan.Ui.Data.Configuration;
using Dormevan.Ui.Services.Interfaces;

namespace Dormevan.Ui.Pages;

public partial class LicensePage : IDisposable
{
    private UpdateTimer? _updateTimer;

    [Inject]
    private IToastService ToastService { get; set; } = null!;

    [Inject]
    private SettingsManager SettingsManager { get; set; } = null!;

    [Inject]
    private ILicensesService LicensesService { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public IEnumerable<LPortLicenseInfo> LicenseInfos { get; set; } = new List<LPortLicenseInfo>();

    protected override async Task OnInitializedAsync()
    {
        _updateTimer = new UpdateTimer(5);
        await _updateTimer.RunTimerAsync(LoadLicensesAsync);
    }

    protected override void OnInitialized()
    {
        InvokeAsync(LoadLicensesAsync);
    }

    private async Task LoadLicensesAsync()
    {
        // Runs LoadLicenses on the component's renderer context, so the assignment and
        // StateHasChanged happen there even when the timer calls in from elsewhere.
        await InvokeAsync(LoadLicenses);
    }

    private void LoadLicenses()
    {
        var licenses = LicensesService.GetLicenses();
        // A null result only raises an error toast and leaves the previously loaded LicenseInfos
        // on screen.
        if (licenses == null)
        {
            ToastService.ShowError("Ошибка при получении модемов с сервера.");
            return;
        }
        
        LicenseInfos = licenses.ToList();

        // Timer-driven reloads are not UI events, so Blazor would not re-render without this call.
        StateHasChanged();
    }

    public void Dispose()
    {
        _updateTimer!.StopTimer();
    }
}
