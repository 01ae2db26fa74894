/*
 * Where to reach the modem manager: a host, a port that defaults to 8500, a consumer name, and a
 * two-second minimum sync interval, kept in XML as TimeSpan text through a hidden string property.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Dormevan.LPort.OpcServer.Interface
{
	[Serializable]
	[DataContract]
	public class ModemManagerConnectionSettings
	{
		[DataMember]
		public string Host;

		[DataMember]
		public int Port = 8500;

		[DataMember]
		public string ConsumerName;

		[DataMember]
		[XmlIgnore]
		public TimeSpan MinSyncInterval = TimeSpan.FromSeconds(2.0);

		[XmlElement("MinSyncInterval")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string MinSyncInterval_ForXml
		{
			get
			{
				return MinSyncInterval.ToString();
			}
			set
			{
				MinSyncInterval = TimeSpan.Parse(value);
			}
		}
	}
}
