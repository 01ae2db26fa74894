using System.Xml.Serialization;

namespace Dormevan.Ui.ViewModels;

/// <summary>
/// Элемент конфигурации прибора (&lt;Item&gt; из GetDeviceConfig); Name заполняется полным путём "Родитель:Элемент".
/// </summary>
[XmlRoot("Item")]
public class DeviceConfigurationViewModel
{
    /// <summary>
    /// Top-level entries keep the bare attribute; nested items get the full colon path from
    /// XmlParserService.
    /// </summary>
    [XmlAttribute("name")] public string Name { get; set; } = string.Empty;
    [XmlAttribute("id")] public string ItemId { get; set; } = string.Empty;
    [XmlAttribute("kind")] public string ItemKind { get; set; } = string.Empty;
    [XmlAttribute("valueType")] public string ValueType { get; set; } = string.Empty;
    /// <summary>
    /// For nested items XmlParserService overwrites this with the element's integer text or empty.
    /// </summary>
    [XmlAttribute("measuringUnit")] public string MeasuringUnit { get; set; } = string.Empty;
    [XmlAttribute("description")] public string Description { get; set; } = string.Empty;
}
