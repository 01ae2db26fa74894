namespace Dormevan.Ui.Services.EditAddressServices
{
    using Dormevan.Ui.Services.Interfaces.EditAddressInterfaces;
    using Dormevan.Ui.ViewModels;
    using Dormevan.Ui.Data.Enums;

    /// <summary>
    /// Класс <see cref="EditAddressOpcUaGroup"/>, который отвечает за обработку OpcUa-групп на странице редактирования телеметрии.
    /// </summary>
    public class EditAddressOpcUaGroup : IEditAddressOpcUaGroup
    {
        /// <inheritdoc/>
        public OpcUaViewModel GetModelDataByUrl(Uri url)
        {
            return new OpcUaViewModel(url.Authority, this.GetProtocolType(url));
        }

        /// <inheritdoc/>
        public ProtocolType GetProtocolType(Uri url)
        {
            // Only "opc.tcp" and "opc.https" are recognised. Any other scheme reads as None.
            var protocolType = url.Scheme switch
            {
                "opc.tcp" => ProtocolType.TCP,
                "opc.https" => ProtocolType.HTTPS,
                _ => ProtocolType.None
            };
            return protocolType;
        }

        /// <inheritdoc/>
        public string BuildLink(ProtocolAddressParams addressParams)
        {
            // Every ProtocolType maps to a scheme, so building an OPC UA link never throws here.
            var protocol = BuildLinkScheme(addressParams.ProtocolType);
            var lapbAddress = string.Empty;
            if (addressParams.LapbAddress.HasValue)
            {
                lapbAddress = $"/{addressParams.LapbAddress}";
            }
            var link = $"{protocol}://{addressParams.Link}{lapbAddress}";
            return link;
        }

        /// <summary>
        /// Метод <see cref="BuildLinkScheme(ProtocolType)"/> отвечает за сборку строки схемы.
        /// </summary>
        /// <param name="protocol">Тип протокола <see cref="ProtocolType"/></param>
        /// <returns>Строку со схемой в зависимости от типа протокола.</returns>
        private string BuildLinkScheme(ProtocolType protocol)
        {
            // None also builds "opc.tcp", so a link with an unknown scheme is written back as TCP.
            // Any protocol other than None or TCP yields "opc.https".
            var scheme = protocol switch
            {
                ProtocolType.None or ProtocolType.TCP => "opc.tcp",
                _ => "opc.https"
            };
            return scheme;
        }
    }
}
