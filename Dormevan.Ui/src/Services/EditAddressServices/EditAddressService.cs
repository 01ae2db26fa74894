/*
 * Hands device address editing to one of four per-transport handlers (GSM, TCP/IP, serial port,
 * OPC UA), which are injected through the constructor. A URL's scheme decides its communication
 * type. The requested view model type decides which handler parses a URL into a model, or builds a
 * URL back from saved parameters. A URL that cannot be parsed gives a blank model rather than an
 * exception, but an unsupported model type throws.
 */
using DeviceAddressSchemes = Dormevan.Ui.Data.DeviceAddressSchemes;
using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.Services.Interfaces.EditAddressInterfaces;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Services.EditAddressServices
{
    public class EditAddressService : IEditAddressService
    {
        private readonly IEditAddressGsmGroup _editAddressGsm;
        private readonly IEditAddressTcpGroupType _editAddressTcp;
        private readonly IEditAddressSerialPortGroup _editAddressSerialPort;
        private readonly IEditAddressOpcUaGroup _editAddressOpcUa;

        public EditAddressService(
            IEditAddressGsmGroup editAddressGsm,
            IEditAddressTcpGroupType editAddressTcp,
            IEditAddressSerialPortGroup editAddressSerialPort,
            IEditAddressOpcUaGroup editAddressOpcUa
        )
        {
            _editAddressGsm = editAddressGsm;
            _editAddressTcp = editAddressTcp;
            _editAddressSerialPort = editAddressSerialPort;
            _editAddressOpcUa = editAddressOpcUa;
        }

        /// <summary>
        /// The checks run in order, so the first table that holds the scheme wins; unparseable or
        /// relative URLs and unknown schemes give None.
        /// </summary>
        public DeviceCommunicationType GetCommunicationTypeByAddress(string url)
        {
            Uri.TryCreate(url, UriKind.Absolute, out Uri? uri);
            if (uri == null)
                return DeviceCommunicationType.None;

            if (DeviceAddressSchemes.TcpIpAddressScheme.Addresses.Contains(uri.Scheme))
                return DeviceCommunicationType.TcpIp;

            if (DeviceAddressSchemes.GsmAddressScheme.Addresses.Contains(uri.Scheme))
                return DeviceCommunicationType.Gsm;

            if ("serial-lapb-trf".Contains(uri.Scheme))
                return DeviceCommunicationType.SerialPort;

            if (DeviceAddressSchemes.OpcUaAddressScheme.OpcUaAddresses.Contains(uri.Scheme))
                return DeviceCommunicationType.OpcUa;
            
            return DeviceCommunicationType.None;
        }

        /// <summary>
        /// T picks the handler by exact type match. An unparseable URL returns a new T without
        /// asking any handler, and a T outside the four view models throws ArgumentException.
        /// </summary>
        public T GetModelByUrl<T>(string url)
            where T : class, new()
        {
            bool isSuccess = Uri.TryCreate(url, UriKind.Absolute, out Uri? uri);
            if (!isSuccess || uri == null)
                return new T();

            if (typeof(T) == typeof(GsmViewModel))
            {
                // The type pattern also fails on null, so a handler that returns null or another
                // type yields a fresh default model.
                if (_editAddressGsm.GetModelDataByUrl(uri) is not T model)
                    model = new T();

                return model;
            }

            if (typeof(T) == typeof(TcpIpViewModel))
            {
                if (_editAddressTcp.GetModelDataByUrl(uri) is not T model)
                    model = new T();

                return model;
            }

            if (typeof(T) == typeof(SerialPortViewModel))
            {
                if (_editAddressSerialPort.GetSerialPortDataByUrl(uri) is not T model)
                    model = new T();

                return model;
            }

            if (typeof(T) == typeof(OpcUaViewModel))
            {
                if (_editAddressOpcUa.GetModelDataByUrl(uri) is not T model)
                    model = new T();

                return model;
            }

            throw new ArgumentException("Передан неверный тип модели");
        }

        /// <summary>
        /// T only selects the handler, while TU carries the data; an unsupported T returns an empty
        /// string rather than throwing.
        /// </summary>
        public string BuildUrlLinkByModel<T, TU>(TU addressParams)
           where T : class, new()
           where TU : SaveAddressParams
        {
            if (typeof(T) == typeof(GsmViewModel))
                return _editAddressGsm.BuildLink(addressParams as ProtocolAddressParams ?? new ProtocolAddressParams());

            if (typeof(T) == typeof(TcpIpViewModel))
                return _editAddressTcp.BuildLink(addressParams as ProtocolAddressParams ?? new ProtocolAddressParams());

            // The serial handler expects SpeedAddressParams and uses its own BuildSerialLink.
            if (typeof(T) == typeof(SerialPortViewModel))
                return _editAddressSerialPort.BuildSerialLink(addressParams as SpeedAddressParams ?? new SpeedAddressParams());

            if (typeof(T) == typeof(OpcUaViewModel))
                return _editAddressOpcUa.BuildLink(addressParams as ProtocolAddressParams ?? new ProtocolAddressParams());


            return string.Empty;
        }
    }
}
