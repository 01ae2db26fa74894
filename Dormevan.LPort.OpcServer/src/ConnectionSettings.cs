/*
 * Holds the server port, request timeout, modem manager section and UDP listener options as
 * XML-serializable fields with defaults, and loads them from an XML file through the library
 * serializer.
 */
using System;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;

using TorteBex.Library;
using Dormevan.LPort.OpcServer.Interface;

namespace Dormevan.LPort.OpcServer
{
    [Obsolete("Используйте класс Dormevan.LPort.OpcServer.Interface.LPortServerSettings")]
    public class ConnectionSettings
    {
        [XmlElement("Port")]
        public int Port = 8000;

        [XmlIgnore]
        public TimeSpan RequestTimeout = TimeSpan.FromMinutes(3);

        /// <summary>
        /// The TimeSpan field is ignored by XML, so the timeout travels as text through this
        /// property. The three-minute default is written as "00:03:00", and an unparsable value
        /// makes TimeSpan.Parse throw during load.
        /// </summary>
        [XmlElement("RequestTimeout")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string RequestTimeout_ForXml
        {
            get { return RequestTimeout.ToString(); }
            set { RequestTimeout = TimeSpan.Parse(value); }
        }

        [XmlElement("ModemManager")]
        public ModemManagerConnectionSettings ModemManager;

        [XmlElement("EnableUdpSosListener")]
        public bool EnableUdpSosListener = true;

        [XmlElement("UdpSosListenerPort")]
        public int UdpSosListenerPort = 5557;

        [XmlElement("UdpLocalPort")]
        public int UdpLocalPort = 5557;

        public static ConnectionSettings Load(string path)
        {
            return XmlSerialization2.Load<ConnectionSettings>(path);
        }
    }
}
