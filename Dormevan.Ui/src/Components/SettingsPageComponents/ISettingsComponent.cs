namespace Dormevan.Ui.Components.SettingsPageComponents;

/// <summary>
/// A settings tab: reads the settings, saves them and returns them to the saved state.
/// </summary>
public interface ISettingsComponent
{
    void LoadSettings();
    void SaveSettings();
    /// <summary>
    /// Implementations may discard unsaved edits; CommonSettings does this by reloading from the
    /// service.
    /// </summary>
    void ReverseSettings();
}
