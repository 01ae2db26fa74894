namespace Dormevan.Ui.StateServices;

/// <summary>
/// Текст поиска по устройствам в пределах одного подключения.
/// </summary>
public class StateSearchFilterService
{
    public string SearchText { get; private set; } = string.Empty;

    public event Action OnSearchTextValueStateChange;

    public void SetValue(string value)
    {
        // Null is stored as an empty string, so SearchText is never null; the event fires every
        // time.
        SearchText = value ?? string.Empty;
        OnSearchTextValueStateChange?.Invoke();
    }

    public void ClearValue() => SetValue(string.Empty);
}
