namespace Dormevan.Ui.StateServices;

/// <summary>
/// Доступность кнопок панели устройств; каждое изменение сообщается событием.
/// </summary>
public class StateDeviceSelectService
{
    private bool _deleteButtonState;
    private bool _deviceWorkButtonsState;
    private bool _saveReverseButtonsState;

    public event Action OnDeleteButtonStateValueChange;
    public event Action OnChangeDeviceWorkButtonsValueChange;
    public event Action OnSaveReverseButtonStateValueChange;

    /// <summary>
    /// Each setter raises its own event even when the value is unchanged; all three flags start
    /// false.
    /// </summary>
    public bool DeleteButtonState
    {
        get => _deleteButtonState;
        set { _deleteButtonState = value; OnDeleteButtonStateValueChange?.Invoke(); }
    }

    public bool DeviceWorkButtonsState
    {
        get => _deviceWorkButtonsState;
        set { _deviceWorkButtonsState = value; OnChangeDeviceWorkButtonsValueChange?.Invoke(); }
    }

    public bool SaveReverseButtonsState
    {
        get => _saveReverseButtonsState;
        set { _saveReverseButtonsState = value; OnSaveReverseButtonStateValueChange?.Invoke(); }
    }
}
