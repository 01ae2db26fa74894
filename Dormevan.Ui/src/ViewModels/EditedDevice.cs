namespace Dormevan.Ui.ViewModels;

/// <summary>
/// Форма добавления и изменения устройства; DeviceAddressModel — модель выбранного вида связи.
/// </summary>
public class EditedDevice
{
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    /// <summary>
    /// Null by default; EditedDeviceValidator reports a null model.
    /// </summary>
    public DeviceAddressViewModel DeviceAddressModel { get; set; }
}
