/*
 * Registers the UI's services with the dependency injection container in groups. Each method
 * returns the same collection so the calls can be chained at startup. Scoped services get one
 * instance per scope, while singletons are shared for the app's lifetime. XmlExtenstion turns an
 * object into an XElement through XmlSerializer and turns an element back into an object.
 */
using System.Xml.Linq;
using Blazored.Toast;
using Dormevan.LPort.OpcServer;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data;
using Dormevan.Ui.Data.Configuration;
using Dormevan.Ui.Data.Identity;
using Dormevan.Ui.Data.Interfaces.ViewServices;
using Dormevan.Ui.Data.ViewServices;
using Dormevan.Ui.Services;
using Dormevan.Ui.Services.EditAddressServices;
using Dormevan.Ui.Services.Interfaces;
using Dormevan.Ui.Services.Interfaces.EditAddressInterfaces;
using Dormevan.Ui.StateServices;

namespace Dormevan.Ui.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection ConfigureServices(this IServiceCollection services)
        {
            // GetConfigurator is called once here, at registration time, and that single
            // configurator object is handed to every consumer.
            services.AddSingleton<ILPortOpcServerConfigurator>(OpcServerStarter.GetConfigurator());
            services.AddScoped<IPortDevicesService, PortDevicesService>();
            services.AddScoped<IDevicesStatisticService, DevicesStatisticService>();
            services.AddScoped<ISaveDevicesTransferService, SaveDevicesTransferService>();
            services.AddScoped<ISettingsService, SettingsService>();
            services.AddScoped<IDeviceConfigurationService, DeviceConfigurationService>();
            services.AddScoped<IXmlParserService, XmlParserService>();
            // Registered by its class rather than by an interface, so constructors must ask for
            // XmlWorkService itself; the same holds for CookieIdentityService, Hash and
            // SettingsManager.
            services.AddSingleton<XmlWorkService>();
            services.AddScoped<IUserDataManagerService, UsersDataManagerService>();
            services.AddScoped<CookieIdentityService>();
            services.AddSingleton<IModemsService, ModemsService>();
            services.AddSingleton<ILicensesService, LicensesService>();
            services.AddScoped<Hash>();
            services.AddSingleton<SettingsManager>();
            return services;
        }

        public static IServiceCollection ConfigureStatesServices(this IServiceCollection services)
        {
            // State containers are scoped, so components resolved in the same scope share one
            // instance of each and see each other's changes to it.
            services.AddScoped<StateSearchFilterService>();
            services.AddScoped<StateDataLoadingService>();
            services.AddScoped<StateDataSortingService>();
            services.AddScoped<StateInstrumentPanelService>();
            services.AddScoped<UserInformationStateContainer>();
            services.AddScoped<StateDeviceSelectService>();
            services.AddScoped<StateModemsSortService>();
            services.AddScoped<StateUsersService>();
            return services;
        }

        public static IServiceCollection ConfigureViewServices(this IServiceCollection services)
        {
            services.AddScoped<IPortDevicesViewService, PortDevicesViewService>();
            services.AddScoped<ModemsViewService>();
            return services;
        }

        public static IServiceCollection ConfigureEditAddressServices(this IServiceCollection services)
        {
            // The edit-address services are singletons, so every scope shares the same instances.
            services.AddSingleton<IEditAddressService, EditAddressService>();
            services.AddSingleton<IEditAddressGsmGroup, EditAddressGsmGroup>();
            services.AddSingleton<IEditAddressTcpGroupType, EditAddressTcpGroupType>();
            services.AddSingleton<IEditAddressSerialPortGroup, EditAddressSerialPortGroup>();
            services.AddSingleton<IEditAddressOpcUaGroup, EditAddressOpcUaGroup>();
            // IModemsService and ILicensesService are also registered in ConfigureServices. When
            // both methods run, resolving a single instance gives the registration added last, and
            // it is a singleton either way.
            services.AddSingleton<IModemsService, ModemsService>();
            services.AddSingleton<ILicensesService, LicensesService>();
            return services;
        }

        public static IServiceCollection ConfigureBlazorLibraries(this IServiceCollection services)
        {
            // Adds the Blazored.Toast services so components can show toast notifications.
            services.AddBlazoredToast();

            return services;
        }
    }

    /// <summary>
    /// Сериализация и десериализация xml
    /// </summary>
    public static class XmlExtenstion
    {
        /// <summary>
        /// Создание xml элемента из объекта
        /// </summary>
        /// <typeparam name="T">Тип объекта.</typeparam>
        /// <param name="obj">Объект.</param>
        public static XElement SerializeObjectToXml<T>(this object obj)
        {
            using (var ms = new MemoryStream())
            {
                using (TextWriter streamWriter = new StreamWriter(ms))
                {
                    var xmlNamespaces = new System.Xml.Serialization.XmlSerializerNamespaces();
                    // An empty prefix and namespace stop XmlSerializer from writing the default
                    // xsi and xsd namespace declarations on the root element.
                    xmlNamespaces.Add(string.Empty, string.Empty);
                    // The serializer is built for T, not for obj's runtime type, so obj must be
                    // something XmlSerializer can write as T.
                    var xSer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                    xSer.Serialize(streamWriter, obj, xmlNamespaces);

                    // The stream's bytes are decoded as UTF-8, the StreamWriter's default
                    // encoding, and parsed into a standalone element.
                    return XElement.Parse(System.Text.Encoding.UTF8.GetString(ms.ToArray()));
                }
            }
        }

        /// <summary>
        /// Решение на странице MSDN: https://msdn.microsoft.com/en-us/library/system.xml.xmlwriter.writeelementstring%28v=vs.110%29.aspx
        /// Создание объекта из xml элемента
        /// </summary>
        /// <typeparam name="T">Тип объекта.</typeparam>
        /// <param name="element">Xml элемент.</param>
        public static T DeserializeXmlToObject<T>(this XElement element)
        {
            // The element is read through CreateReader, so its name must match the root element
            // XmlSerializer expects for T; the result is then cast to T.
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
            return (T)serializer.Deserialize(element.CreateReader());
        }
    }
}
