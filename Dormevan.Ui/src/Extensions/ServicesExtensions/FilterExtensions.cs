using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Extensions.ServicesExtensions
{
    /// <summary>
    /// Расширения для функций поиска.
    /// </summary>
    public static class FilterExtensions
    {
        /// <summary>
        /// Возвращает устройства, соответствующие поисковому запросу.
        /// </summary>
        /// <param name="devices">Список устройств.</param>
        /// <param name="searchTerm">Поисковый запрос.</param>
        public static IEnumerable<ILPortDevice> SearchPortDevicesByFilter(this IEnumerable<ILPortDevice> devices, string searchTerm)
        {
            // Empty or whitespace-only terms return the input unchanged.
            if (string.IsNullOrWhiteSpace(searchTerm))
            {
                return devices;
            }
            // Plain ToLower uses the current culture, so matching may differ between server
            // locales.
            var lowerSearchTerm = searchTerm.ToLower();
            // Matches on either name or address, and throws if either is null on a device.
            return devices.Where(device => device.Name.ToLower().Contains(lowerSearchTerm) || device.Url.ToLower().Contains(lowerSearchTerm));
        }

        /// <summary>
        /// Возвращает устройства, соответствующие поисковому запросу.
        /// </summary>
        /// <param name="deviceConfiguration">Список устройств.</param>
        /// <param name="searchTerm">Поисковый запрос.</param>
        public static IEnumerable<DeviceConfigurationViewModel> SearchConfigurationByFilter(this IEnumerable<DeviceConfigurationViewModel> deviceConfiguration, string searchTerm)
        {
            // Unlike the device search, a whitespace-only term here is treated as a real search
            // and matches only names containing those spaces.
            if (string.IsNullOrEmpty(searchTerm))
            {
                return deviceConfiguration;
            }
            var lowerSearchTerm = searchTerm.ToLower();
            return deviceConfiguration.Where(device => device.Name.ToLower().Contains(lowerSearchTerm));
        }

        /// <summary>
        /// Фильтр по признаку отображения свойств устройств
        /// </summary>
        /// <param name="deviceConfigurations">Настройки устройства.</param>
        /// <param name="isPropertiesHidden">Флаг, показывать ли свойства устройства.</param>
        public static IEnumerable<DeviceConfigurationViewModel> FilterConfigurationByPropertiesChecked(this IEnumerable<DeviceConfigurationViewModel> deviceConfigurations, bool isPropertiesHidden)
        {
            if (isPropertiesHidden)
            {
                // Hides every item whose kind contains "property" in any letter case.
                return deviceConfigurations.Where(config => !config.ItemKind.ToLower().Contains("property"));
            }
            return deviceConfigurations;
        }

        /// <summary>
        /// Фильтр по признаку отображения сервисных настроек устройства.
        /// </summary>
        public static IEnumerable<DeviceConfigurationViewModel> FilterConfigurationByServiceShowedChecked(this IEnumerable<DeviceConfigurationViewModel> deviceConfigurations, bool isServiceInfoShowed)
        {
            // The flag means show, so true returns everything; this is the reverse sense of the
            // property filter.
            if (isServiceInfoShowed)
            {
                return deviceConfigurations;
            }
            // The check is case sensitive and matches substrings, so any name that contains these
            // words is hidden as well.
            return deviceConfigurations.Where(config => (!config.Name.Contains("UpdateInterval") && !config.Name.Contains("UpdateAnchorTime") && !config.Name.Contains("UpdateShift")));
        }
    }
}
