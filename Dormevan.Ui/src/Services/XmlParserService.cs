/*
 * Flattens a device configuration XML tree into a single list of view models. Each top-level
 * element becomes one entry, followed by entries for its nested Item elements, which are found
 * recursively. Each nested entry is named by joining the chain of name attributes with colons.
 */
using System.Xml.Linq;
using Dormevan.Ui.Extensions;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Services;

public class XmlParserService : Interfaces.IXmlParserService
{
    public IEnumerable<DeviceConfigurationViewModel> ParseXmlToDevices(IEnumerable<XElement> parentElements)
    {
        var deviceConfigItems = new List<DeviceConfigurationViewModel>();
        parentElements.ToList().ForEach(elem =>
        {
            // A parent that fails to deserialize still adds a blank view model, so every parent
            // contributes exactly one entry.
            deviceConfigItems.Add(elem.DeserializeXmlToObject<DeviceConfigurationViewModel>() ??
                                  new DeviceConfigurationViewModel());
            
            deviceConfigItems.AddRange(ParseElement(elem.Elements(), GetParentName(elem)));
        });
        return deviceConfigItems;
    }

    private IEnumerable<DeviceConfigurationViewModel> ParseElement(IEnumerable<XElement> childElements, string parentName)
    {
        var deviceItems = new List<DeviceConfigurationViewModel>();
        foreach (var elem in childElements)
        {
            // Children that are not Item elements are skipped, together with everything below
            // them.
            if (elem.Name.ToString().Equals("Item"))
            {
                var deviceName = elem.Attribute("name")?.Value;
                // For a parent Boiler and an item Temp this yields Boiler:Temp, and a nested item
                // Max becomes Boiler:Temp:Max. A missing name attribute leaves that part empty, as
                // in Boiler:.
                var fullDeviceName = parentName + ":" + deviceName;
                var deviceViewModel = elem.DeserializeXmlToObject<DeviceConfigurationViewModel>();
                // An Item that fails to deserialize is left out of the list, but its children are
                // still visited.
                if (deviceViewModel != null)
                {
                    deviceViewModel.Name = fullDeviceName;
                    deviceViewModel.MeasuringUnit = GetElementValue(elem);
                    deviceItems.Add(deviceViewModel);
                }
                if (elem.HasElements)
                {
                    deviceItems.AddRange(ParseElement(elem.Elements(), fullDeviceName));
                }
            }
        }
        return deviceItems;
    }

    private string GetParentName(XElement parentElement)
    {
        return parentElement.Attribute("name")?.Value ?? string.Empty;
    }

    private string GetElementValue(XElement element)
    {
        // Only the element's direct text nodes count, not text inside child elements. Text 42 is
        // kept, while kg or empty text gives an empty unit.
        var valueString = string.Concat(element.Nodes().OfType<XText>().Select(t => t.Value));
        var isInt = int.TryParse(valueString, out var _);
        return isInt ? valueString : string.Empty;
    }
}
