/*
 * Code-behind for a page that lists one device's configuration entries. Three UI handlers each set
 * one field of the shared _configurationParameters object and then rerun GetConfiguration.
 * GetConfiguration replaces the whole list by querying the service with the routed DeviceId and
 * all the parameters set so far.
 */
using Microsoft.AspNetCore.Components;
using Dormevan.Ui.ViewModels;
using Dormevan.Ui.Services.Interfaces;
using Dormevan.Ui.ViewModels.OpcStateViewModels;

namespace Dormevan.Ui.Pages;

public partial class ConfigurationPage
{
    /// <summary>
    /// A single instance lives for the page's lifetime, so each filter change keeps the settings
    /// made earlier.
    /// </summary>
    private readonly ConfigurationParameters _configurationParameters = new();

    private List<DeviceConfigurationViewModel> DeviceConfiguration { get; set; } = new();

    [Parameter]
    [SupplyParameterFromQuery(Name = "DeviceName")]
    public string DeviceName { get; set; } = string.Empty;

    [Parameter]
    [SupplyParameterFromQuery(Name = "DeviceUrl")]
    public string DeviceUrl { get; set; } = string.Empty;

    [Inject]
    private IDeviceConfigurationService DeviceConfigurationService { get; set; } = null!;

    [Parameter]
    public Guid DeviceId { get; set; }

    protected override async Task OnInitializedAsync()
    {
        await GetConfiguration();
    }

    private async Task GetConfiguration()
    {
        // The synchronous service call runs on a thread-pool thread. ToList materialises the
        // result, which then replaces the list rather than being merged into it.
        DeviceConfiguration = await Task.Run(() =>
            DeviceConfigurationService.GetDeviceConfiguration(DeviceId, _configurationParameters).ToList());
    }

    private async Task HidePropertiesFields(bool isPropertiesHidden)
    {
        _configurationParameters.IsPropertiesHidden = isPropertiesHidden;
        await GetConfiguration();
    }

    private async Task FilterConfiguration(string filterText)
    {
        _configurationParameters.FilterText = filterText;
        await GetConfiguration();
    }

    private async Task ChangeShowedServiceInformation(bool isInformationShowed)
    {
        _configurationParameters.IsServiceInformationShowed = isInformationShowed;
        await GetConfiguration();
    }
}
