/*
 * Network settings for the server: the HTTP port, UDP listener ports, compression, a request
 * timeout and nested modem-manager settings. They can be written both as a data contract and as
 * XML. Fields the XML serializer cannot write directly are marked XmlIgnore and are exposed
 * through hidden string wrapper properties instead.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using TorteBex.Library;

namespace Dormevan.LPort.OpcServer.Interface
{
	[Serializable]
	[DataContract]
	public class ConnectionSettings
	{
		[DataMember]
		[XmlIgnore]
		public int? HttpBridgePort;

		[DataMember]
		[XmlIgnore]
		public TimeSpan RequestTimeout = TimeSpan.FromMinutes(3.0);

		[DataMember]
		[XmlElement("Port")]
		public int Port = 8000;

		[DataMember]
		[XmlElement("ExternalHostName")]
		public string ExternalHostName;

		[DataMember]
		[XmlElement("EnableUdpSosListener")]
		public bool EnableUdpSosListener = true;

		[DataMember]
		[XmlElement("UdpSosListenerPort")]
		public int UdpSosListenerPort = 5557;

		[DataMember]
		[XmlElement("UdpLocalPort")]
		public int UdpLocalPort = 5557;

		[DataMember]
		[XmlElement("EnableHttpCompression")]
		public bool EnableHttpCompression = true;

		/// <summary>
		/// A null HttpBridgePort gives null here, so no port text is written. Reading converts the
		/// text back into the nullable field.
		/// </summary>
		[XmlElement("HttpBridgePort")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string HttpBridgePort_ForXml
		{
			get
			{
				if (HttpBridgePort.HasValue)
				{
					return HttpBridgePort.ToString();
				}
				return null;
			}
			set
			{
				HttpBridgePort = ConvertHlp.ToTypeOrDefault<int?>(value);
			}
		}

		/// <summary>
		/// Holds the TimeSpan as text, so the three-minute default becomes "00:03:00". Malformed
		/// text makes TimeSpan.Parse throw while the XML is read.
		/// </summary>
		[XmlElement("RequestTimeout")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string RequestTimeout_ForXml
		{
			get
			{
				return RequestTimeout.ToString();
			}
			set
			{
				RequestTimeout = TimeSpan.Parse(value);
			}
		}

		[XmlElement("ModemManager")]
		[DataMember]
		public ModemManagerConnectionSettings ModemManager;
	}
}
