namespace Dormevan.Ui.Services.EditAddressServices
{
    using Serilog;
    using System.Web;
    using Dormevan.Ui.Services.Interfaces.EditAddressInterfaces;
    using Dormevan.Ui.ViewModels;

    /// <summary>
    /// Класс <see cref="EditAddressSerialPortGroup"/>, который отвечает за обработку SerialPort(COM)-групп на странице редактирования телеметрии.
    /// </summary>
    public class EditAddressSerialPortGroup : IEditAddressSerialPortGroup
    {
        private readonly ILogger _logger;
        public EditAddressSerialPortGroup(ILogger logger)
        {
            _logger = logger;
        }

        /// <inheritdoc/>
        public SerialPortViewModel GetSerialPortDataByUrl(Uri url)
        {
            // Host holds the port name. The lapb address in the path is not part of this model.
            return new SerialPortViewModel(url.Host, this.GetSerialPortSpeedByUrl(url));
        }

        /// <inheritdoc/>
        public int GetSerialPortSpeedByUrl(Uri url)
        {
            try
            {
                // The speed is read from the query key "baudRate", the one BuildSpeedRate writes. A
                // missing key returns -1, which stands for an unknown speed.
                var speedQueryString = HttpUtility.ParseQueryString(url.Query)["baudRate"];
                if (speedQueryString == null)
                {
                    return -1;
                }
                // A non-numeric value such as "abc" throws FormatException, which the handler
                // below does not catch. A repeated key such as "baudRate=9600&baudRate=19200"
                // comes back joined as "9600,19200" and fails the same way.
                var speed = int.Parse(speedQueryString);
                return speed;
            }
            catch (ArgumentNullException ex)
            {
                // Only ArgumentNullException is caught here, and it is logged and turned into -1.
                _logger.Warning("Произошла ошибка в получении скорости: {ex}", ex);
                return -1;
            }
        }

        /// <inheritdoc/>
        public string BuildSerialLink(SpeedAddressParams speedParams)
        {
            try
            {
                // This scheme must match the serial check in
                // EditAddressService.GetCommunicationTypeByAddress, or saved links will not be
                // seen as serial.
                var protocol = "serial-lapb-trf";
                var lapbAddress = this.BuildLapbAddress(speedParams.LapbAddress);
                var speedRate = this.BuildSpeedRate(speedParams.Speed);
                var link = $"{protocol}://{speedParams.Link}{lapbAddress}{speedRate}";
                return link;
            }
            catch (ArgumentOutOfRangeException ex)
            {
                _logger.Warning("Ошибка при сборе строки для at адреса: {ex}", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Метод <see cref="BuildLapbAddress(int?)"/> отвечает за редактирования lapb-адреса по заданным параметрам.
        /// </summary>
        /// <param name="lapbAddress">Lapb-адрес</param>
        /// <returns>Отредактированную строку.</returns>
        private string BuildLapbAddress(int? lapbAddress)
        {
            if (lapbAddress.HasValue)
            {
                // A null address leaves out the path segment entirely instead of writing "/0".
                return $"/{lapbAddress}";
            }
            return string.Empty;
        }

        /// <summary>
        /// Метод <see cref="BuildSpeedRate(int?)"/> отвечает за построении строки, отвечающую за скорость.
        /// </summary>
        /// <param name="speedRate">Скорость порта</param>
        /// <returns>Скорость соответствующую.</returns>
        private string BuildSpeedRate(int? speedRate)
        {
            if (speedRate.HasValue)
            {
                // A null speed omits the whole query string, so the link has no "?" part.
                return $"?baudRate={speedRate}";
            }
            return string.Empty;
        }
    }
}
