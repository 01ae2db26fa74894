namespace Dormevan.Ui.StateServices;

/// <summary>
/// Признак открытой строки нового пользователя на странице пользователей.
/// </summary>
public class StateUsersService
{
    private bool _isAddedNewUser;

    public event Action OnAddedUserStateChange;

    public bool IsAddedNewUser
    {
        get => _isAddedNewUser;
        // Notifies subscribers on every assignment, even if the flag keeps its value.
        set { _isAddedNewUser = value; OnAddedUserStateChange?.Invoke(); }
    }
}
