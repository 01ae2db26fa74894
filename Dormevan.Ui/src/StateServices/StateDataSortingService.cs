using Dormevan.Ui.Components.OpcStatePageComponents.StateTableComponents.DevicesTableHeaderComponents;
using Dormevan.Ui.Data.EventsArgs;

namespace Dormevan.Ui.StateServices;

/// <summary>
/// Передаёт щелчок по заголовку таблицы устройств странице и таблице.
/// </summary>
public class StateDataSortingService
{
    public event Action<SortTableEventCallbackArgs> OnDataSortChange;

    public event Action<DevicesTableHeader> OnSortHeaderColumnChange;

    public void InvokeSortTableEvent(SortTableEventCallbackArgs args) => OnDataSortChange?.Invoke(args);

    /// <summary>
    /// The header is not stored, only passed to subscribers; with none subscribed, the call does
    /// nothing.
    /// </summary>
    public void SetHeaderComponentValue(DevicesTableHeader header) => OnSortHeaderColumnChange?.Invoke(header);
}
