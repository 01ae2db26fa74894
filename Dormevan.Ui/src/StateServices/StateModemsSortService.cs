using Dormevan.Ui.Components.ModemManagerComponents.ModemManagerTableComponents;
using Dormevan.Ui.Data.EventsArgs;

namespace Dormevan.Ui.StateServices;

/// <summary>
/// Передаёт щелчок по заголовку таблицы модемов странице и таблице.
/// </summary>
public class StateModemsSortService
{
    private ModemsTableHeader _modemsTableHeader;

    public event Action<SortModemTableEventCallbackArgs> OnModemsDataSortChange;

    public event Action<ModemsTableHeader> OnModemsSortHeaderColumnChange;

    public ModemsTableHeader ModemsTableHeader
    {
        get => _modemsTableHeader;
        // Notifies on every assignment, including the same header or null; the last value stays
        // readable through the getter.
        set
        {
            _modemsTableHeader = value;
            OnModemsSortHeaderColumnChange?.Invoke(value);
        }
    }

    public void InvokeModemsSortTableEvent(SortModemTableEventCallbackArgs args) => OnModemsDataSortChange?.Invoke(args);
}
