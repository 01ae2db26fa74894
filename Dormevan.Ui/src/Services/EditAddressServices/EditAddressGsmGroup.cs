namespace Dormevan.Ui.Services.EditAddressServices
{
    using Serilog;
    using Dormevan.Ui.Data.Enums;
    using Dormevan.Ui.Services.Interfaces.EditAddressInterfaces;
    using Dormevan.Ui.ViewModels;
    using DeviceAddressSchemes = Dormevan.Ui.Data.DeviceAddressSchemes;

    /// <summary>
    /// Класс <see cref="EditAddressGsmGroup"/>, который отвечает за обработку GSM-групп на странице редактирования телеметрии.
    /// </summary>
    public class EditAddressGsmGroup : IEditAddressGsmGroup
    {
        private readonly ILogger _logger;
        public EditAddressGsmGroup(ILogger logger)
        {
            _logger = logger;
        }

        /// <inheritdoc/>
        public GsmViewModel GetModelDataByUrl(Uri url)
        {
            // Only the host and the protocol go into the model. The port, which holds the GSM lapb
            // address, is not read here.
            return new GsmViewModel(url.Host, this.GetProtocolType(url));
        }

        /// <inheritdoc/>
        public ProtocolType GetProtocolType(Uri url)
        {
            var scheme = url.Scheme;
            // The scheme checks run in this order, and the first match wins. HTTPS is matched by
            // its literal scheme, and any unmatched scheme becomes None.
            if (DeviceAddressSchemes.GsmAddressScheme.IsUrlIsHttp(scheme))
            {
                return ProtocolType.HTTP;
            }
            if (DeviceAddressSchemes.GsmAddressScheme.IsUrlIsTrf(scheme)) 
            {
                return ProtocolType.TRF;
            }
            // BuildLinkScheme writes "at-lapb-https-trf" for HTTPS. If either earlier check
            // accepted that scheme, an HTTPS link would read back as another protocol.
            if (scheme == "at-lapb-https-trf")
            {
                return ProtocolType.HTTPS;
            }
            return ProtocolType.None;
        }

        /// <inheritdoc/>
        public string BuildLink(ProtocolAddressParams addressParams)
        {
            try
            {
                // An unmapped ProtocolType throws here, and the handler below turns it into an
                // empty link.
                var protocol = BuildLinkScheme(addressParams.ProtocolType);
                // A LapbAddress of 0 has a value, so it writes ":0" and does not fall back to the
                // protocol default.
                var lapbAddress = BuildLapbAddress(addressParams.LapbAddress, addressParams.ProtocolType);
                var link = $"{protocol}://{addressParams.Link}{lapbAddress}";
                return link;
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // Only ArgumentOutOfRangeException is caught. Any other exception reaches the
                // caller.
                _logger.Warning("Ошибка при сборе строки для at адреса: {ex}", ex);
                // Callers get an empty string, not an exception, when the link cannot be built.
                return string.Empty;
            }
        }

        /// <summary>
        /// Метод <see cref="BuildLinkScheme(ProtocolType)"/> отвечает за сборку строки схемы 
        /// </summary>
        /// <param name="protocol">Тип протокола <see cref="ProtocolType"/></param>
        /// <returns>Строка соответсвующей схемы</returns>
        /// <exception cref="ArgumentOutOfRangeException">Выкидывает исключение, если полученный протокол не подходит под GSM-протокол.</exception>
        private string BuildLinkScheme(ProtocolType protocol)
        {
            // Each protocol maps to one scheme, and None maps to "at-auto". These strings must
            // match the schemes that GetProtocolType recognises, or a link will not read back as
            // the same protocol.
            return protocol switch
            {
                ProtocolType.None => "at-auto",
                ProtocolType.TRF => "at-lapb-trf",
                ProtocolType.HTTP => "at-lapb-http-trf",
                ProtocolType.HTTPS => "at-lapb-https-trf",
                _ => throw new ArgumentOutOfRangeException(nameof(protocol), protocol, null)
            };
        }

        /// <summary>
        /// Метод <see cref="BuildLapbAddress(int?, ProtocolType)"/> отвечает за получение строки lapb-адреса.
        /// </summary>
        /// <param name="lapbAddress">Lapb-адрес</param>
        /// <param name="protocol">Тип протокола <see cref="ProtocolType"/></param>
        /// <returns>Отредактированную строку по типу протокола.</returns>
        private string BuildLapbAddress(int? lapbAddress, ProtocolType protocol)
        {
            // An explicit address always takes the port position. The protocol default is used
            // only when the address is null.
            return lapbAddress.HasValue ? $":{lapbAddress}" : this.GetDefaultLapbAddressSuffix(protocol);
        }

        /// <summary>
        /// Метод <see cref="GetDefaultLapbAddressSuffix(ProtocolType)"/> возвращает суффикс стандартного lapb-адреса (":NN") для протокола.
        /// </summary>
        /// <param name="protocol">Тип протокола</param>
        /// <returns>Строку суффикса стандартного lapb-адреса по типу протокола.</returns>
        private string GetDefaultLapbAddressSuffix(ProtocolType protocol)
        {
            // None adds no port, so an "at-auto" link has no ":" part. TRF defaults to 0, HTTP to
            // 80 and HTTPS to 443.
            return protocol switch
            {
                ProtocolType.None => string.Empty,
                ProtocolType.TRF => ":" + DeviceAddressSchemes.GsmAddressScheme.DefaultTrfLapbAddress.ToString(),
                ProtocolType.HTTP => ":" + DeviceAddressSchemes.GsmAddressScheme.DefaultHttpLapbAddress.ToString(),
                ProtocolType.HTTPS => ":" + DeviceAddressSchemes.GsmAddressScheme.DefaultHttpsLapbAddress.ToString(),
                _ => string.Empty,
            };
        }
    }
}
