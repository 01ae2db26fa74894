/*
 * Holds the device list as XML-serializable records: a `DeviceList` root with one `Device` element
 * per `DeviceInfo`. `DeviceStateWrapper` and `ModemInfoWrapper` wrap a live device or modem
 * object. Each settable property keeps a local override. While that override is null, every read
 * passes through to the wrapped object, so later changes there still show. Properties without
 * setters always read through. A modem's `Id` is computed once, in the constructor, from its
 * `ModemId`.
 */
using System;
using System.Text;
using TorteBex.Library;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Dormevan.Opc;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Concurrent;
using System.Net.Sockets;
using Dormevan.Opc.Diagnostics;
using Dormevan.Opc.Ua;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.LPort.OpcServer.Util.NameEncoders;

namespace Dormevan.LPort.OpcServer
{
    [XmlRoot("DeviceList")]
    public class DeviceInfoList
    {
        [XmlElement("Device")]
        public DeviceInfo[] Devices
        {
            get
            {
                // The null check lets both callers and the serializer always get an array: a
                // missing list, or an assigned null, reads back as zero devices.
                if (_Devices == null)
                {
                    _Devices = Array<DeviceInfo>.Empty;
                }
                return _Devices;
            }
            set { _Devices = value; }
        }

        DeviceInfo[] _Devices;
    }

    public class DeviceInfo
    {
        public Guid Id = Guid.Empty;
        public bool IsEnabled = true;
        public string Name;
        public string Url;

        /// <summary>
        /// `ChangeTick` is kept only in memory; it is neither written to nor read from the XML.
        /// </summary>
        [XmlIgnore]
        public int ChangeTick;

        public bool IsSosEnabled;
        public bool IsLogEnabled;
    }

    class DeviceStateWrapper : ILPortDevice
    {
        ILPortDevice orig;

        public DeviceStateWrapper(ILPortDevice orig)
        {
            this.orig = orig;
        }

        public Guid Id => orig.Id;

        string _name;

        public string Name
        {
            get { return _name != null ? _name : orig.Name; }
            set { _name = value; }
        }

        string _url;

        public string Url
        {
            get { return _url != null ? _url : orig.Url; }
            set { _url = value; }
        }

        bool? _isEnabled;

        public bool IsEnabled
        {
            get { return _isEnabled != null ? _isEnabled.Value : orig.IsEnabled; }
            set { _isEnabled = value; }
        }

        bool? _isChanged;

        public bool IsChanged
        {
            get { return _isChanged != null ? _isChanged.Value : orig.IsChanged; }
            // The stored value is derived from the wrapped flag at the moment of assignment, not
            // from the value given. Assigning true stores the opposite of `orig.IsChanged`;
            // assigning false stores `orig.IsChanged` itself. Example: with `orig.IsChanged` true,
            // assigning true makes the getter return false. The stored value then stays fixed even
            // if `orig.IsChanged` changes later.
            set { _isChanged = value ? !orig.IsChanged : orig.IsChanged; }
        }

        public bool IsConfigRead => orig.IsConfigRead;

        public CommunicationStatus Status => orig.Status;

        public int? QueuePosition => orig.QueuePosition;

        public string LastError => orig.LastError;

        public DateTime? LastCall => orig.LastCall;

        public DateTime? LastSuccessCall => orig.LastSuccessCall;

        public int TotalCallsCount => orig.TotalCallsCount;

        public int FailedCallsCount => orig.FailedCallsCount;

        public DateTime? AdviseDepth => orig.AdviseDepth;

        public int SentBytes => orig.SentBytes;

        public int ReceivedBytes => orig.ReceivedBytes;

        public TimeSpan? DisplayDeviceTimeDelta => orig.DisplayDeviceTimeDelta;
    }

    class ModemInfoWrapper : IModemInfo
    {
        readonly ModemManagement.Interface.ModemInfo orig;

        public ModemInfoWrapper(ModemManagement.Interface.ModemInfo orig)
        {
            this.orig = orig;
            // MD5 yields exactly the 16 bytes the `Guid(byte[])` constructor needs, so the same
            // `ModemId` always maps to the same `Id`. A null `ModemId` makes `GetBytes` throw.
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(orig.ModemId));
                _guid = new Guid(hash);
            }
        }

        Guid _guid;

        public Guid Id => _guid;

        ServerInfo _serverInfo;

        public ServerInfo ServerInfo
        {
            get { return _serverInfo ?? orig.ServerInfo; }
            set { _serverInfo = value; }
        }

        /// <summary>
        /// Maps `/dev/ttyS&lt;n&gt;` to `COM&lt;n+1&gt;`; for example `/dev/ttyS0` becomes `COM1`
        /// and `/dev/ttyS3` becomes `COM4`. Any other name is returned unchanged. A suffix that is
        /// not an integer makes `Convert.ToInt32` throw.
        /// </summary>
        string PortNameToReadable(string s)
        {
            var sttySPrefix = "/dev/ttyS";
            if (s.StartsWith(sttySPrefix))
            {
                return $"COM{Convert.ToInt32(s.Substring(sttySPrefix.Length)) + 1}";
            }
            return s;
        }

        string _portName;

        public string PortName
        {
            get
            {
                // An override is returned as given. Only the wrapped port name is converted, and
                // it is converted again on every read.
                return _portName ?? PortNameToReadable(orig.PortName);
            }
            set { _portName = value; }
        }

        public string SimId => orig.SimId;

        string _initString;

        public string InitString
        {
            get { return _initString ?? orig.InitString; }
            set { _initString = value; }
        }

        ModemUsageKind? _usageKind;

        public ModemUsageKind UsageKind
        {
            get { return _usageKind != null ? _usageKind.Value : orig.UsageKind; }
            set { _usageKind = value; }
        }

        string _selfPhoneNumber;

        public string SelfPhoneNumber
        {
            get { return _selfPhoneNumber ?? orig.SelfPhoneNumber; }
            set { _selfPhoneNumber = value; }
        }

        /// <summary>
        /// Built on each read from the modem diagnostics: the device info text, a space, then sent
        /// and received byte counts joined by a slash.
        /// </summary>
        public string CurrentState => $"{orig.Diagnostics.ModemDeviceInfo} {orig.Diagnostics.SentBytes}/{orig.Diagnostics.RecvBytes}";
    }
}
