/*
 * Converts a sequence of XML elements into device configuration view models.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Services.Interfaces;

public interface IXmlParserService
{
	IEnumerable<DeviceConfigurationViewModel> ParseXmlToDevices(IEnumerable<XElement> parentElements);
}
