/*
 * Takes from its parent a filter-text callback and two boolean callbacks with the same types as
 * the property-hiding and service-information callbacks ConfigurationFilters declares.
 */
using Microsoft.AspNetCore.Components;

namespace Dormevan.Ui.Components.ConfigurationPageComponents;

public partial class ConfigurationInstrumentsPanel
{
    [Parameter] [EditorRequired] public EventCallback<string> FilterChangeCallback { get; set; }

    [Parameter] [EditorRequired] public EventCallback<bool> HidePropertiesCallback { get; set; }

    [Parameter] [EditorRequired] public EventCallback<bool> ShowServiceInformationCallback { get; set; }
}
