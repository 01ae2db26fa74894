namespace Dormevan.Ui.StateServices;

/// <summary>
/// Признак загрузки данных таблицы устройств.
/// </summary>
public class StateDataLoadingService
{
    public bool IsDataLoading { get; private set; }

    public event Action OnDataLoadingStateChange;

    /// <summary>
    /// Raises the event on every call, even when the value is unchanged.
    /// </summary>
    public void SetValue(bool value)
    {
        IsDataLoading = value;
        OnDataLoadingStateChange?.Invoke();
    }
}
