/*
 * Keeps two toggle flags, both starting false. Each handler flips its flag and sends the new value
 * to the parent through the matching callback, so the first click on either one reports true.
 */
using Microsoft.AspNetCore.Components;

namespace Dormevan.Ui.Components.ConfigurationPageComponents;

public partial class ConfigurationFilters
{
    [Parameter] [EditorRequired] public EventCallback<bool> HidePropertiesCallback { get; set; }

    [Parameter] [EditorRequired] public EventCallback<bool> ShowServiceInformationCallback { get; set; }
    [Parameter] public EventCallback<bool> OnValueChanged { get; set; }

    private bool IsPropertiesHidden { get; set; }

    private bool IsShowedServiceInformation { get; set; }

    /// <summary>
    /// The parent learns the state only from this callback, so the flag has to flip before the
    /// value is sent.
    /// </summary>
    private async Task ChangePropertiesView()
    {
        IsPropertiesHidden = !IsPropertiesHidden;
        await HidePropertiesCallback.InvokeAsync(IsPropertiesHidden);
    }

    private async Task ChangeShowedInformationView()
    {
        IsShowedServiceInformation = !IsShowedServiceInformation;
        await ShowServiceInformationCallback.InvokeAsync(IsShowedServiceInformation);
    }
}
