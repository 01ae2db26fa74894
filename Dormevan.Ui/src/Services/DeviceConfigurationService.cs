using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Extensions.ServicesExtensions;
using Dormevan.Ui.Services.Interfaces;
using Dormevan.Ui.ViewModels;
using Dormevan.Ui.ViewModels.OpcStateViewModels;

namespace Dormevan.Ui.Services;

/// <summary>
/// Конфигурация прибора (дерево элементов) с фильтрами окна конфигурации.
/// </summary>
public class DeviceConfigurationService : IDeviceConfigurationService
{
    private readonly ILPortOpcServerConfigurator _opcServerConfigurator;
    private readonly IXmlParserService _xmlParserService;

    public DeviceConfigurationService(ILPortOpcServerConfigurator opcServerConfigurator, IXmlParserService xmlParserService)
    {
        _opcServerConfigurator = opcServerConfigurator;
        _xmlParserService = xmlParserService;
    }

    public IEnumerable<DeviceConfigurationViewModel> GetDeviceConfiguration(Guid deviceId, ConfigurationParameters configParameters)
    {
        // Each filter works on the previous result, so the text search narrows the tree before the
        // properties and service-information flags apply.
        return _xmlParserService.ParseXmlToDevices(_opcServerConfigurator.GetDeviceConfig(deviceId).Elements())
            .SearchConfigurationByFilter(configParameters.FilterText)
            .FilterConfigurationByPropertiesChecked(configParameters.IsPropertiesHidden)
            .FilterConfigurationByServiceShowedChecked(configParameters.IsServiceInformationShowed);
    }
}
