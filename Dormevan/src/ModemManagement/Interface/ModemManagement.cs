/*
 * Describes the XML layout of the modem configuration file and the runtime records sent to
 * clients. Configuration, Server, Modem and Consumer map elements and attributes for
 * XmlSerializer, so a Configuration element holds Server and Consumer elements, and each Server
 * holds Modem elements. ModemInfo and ModemDiagnosticsInfo are data contracts that combine a
 * configured modem with its capture, block and diagnostics state. A Modem is tied to its Consumer
 * only by matching the consumer attribute against a Consumer name.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using TorteBex.Library;
using Dormevan.AtModem;
using Dormevan.LPort.OpcServer.Interface;

namespace Dormevan.ModemManagement.Interface
{
	[Serializable]
	[XmlRoot("Configuration")]
	public class Configuration
	{
		/// <summary>
		/// The getter returns Array&lt;Server&gt;.Empty when no Server element was read, so callers
		/// can enumerate without a null check.
		/// </summary>
		private Server[] _Servers;
		[XmlElement("Server")]
		public Server[] Servers { get { return _Servers ?? Array<Server>.Empty; } set { _Servers = value; } }

		private Consumer[] _Consumers;
		[XmlElement("Consumer")]
		public Consumer[] Consumers { get { return _Consumers ?? Array<Consumer>.Empty; } set { _Consumers = value; } }
	}

	[Serializable]
	public class Server
	{
		[XmlAttribute("host")]
		public string Host;

		private Modem[] _Modems;
		[XmlElement("Modem")]
		public Modem[] Modems { get { return _Modems ?? Array<Modem>.Empty; } set { _Modems = value; } }

		/// <summary>
		/// When the port attribute is absent, the field keeps 9000.
		/// </summary>
		[XmlAttribute("port")]
		public int Port = 9000;
	}

	[Serializable]
	public class Modem
	{
		[XmlAttribute("port")]
		public string Port;

		[XmlAttribute("simId")]
		public string SimId;

		[XmlAttribute("phone")]
		public string Phone;

		[XmlAttribute("consumer")]
		public string Consumer;

		[XmlAttribute("init")]
		public string InitString;

		/// <summary>
		/// When the kind attribute is absent, the usage kind is Data.
		/// </summary>
		[XmlAttribute("kind")]
		public ModemUsageKind Kind = ModemUsageKind.Data;

		[XmlAttribute("comment")]
		public string Comment;

		[XmlElement("Settings")]
		public ModemSettings Settings;
	}

	[Serializable]
	public class Consumer
	{
		[XmlAttribute("name")]
		public string Name;

		[XmlAttribute("legacyIniPath")]
		public string LegacyIniPath;
	}

	[Serializable]
	[DataContract]
	public class ModemInfo
	{
		[DataMember]
		public string ModemId;

		[DataMember]
		public ServerInfo ServerInfo;
		
		[DataMember]
		public string PortName;

		[DataMember]
		public string SimId;
		
		[DataMember]
		public string InitString;

		[DataMember]
		public ModemUsageKind UsageKind;

		[DataMember]
		public string SelfPhoneNumber;

		[DataMember]
		public ConsumerInfo ConsumerInfo;

		[DataMember]
		public ModemSettings Settings;

		[DataMember]
		public bool IsCaptured;

		[DataMember]
		public bool IsCaptureRequested;

		[DataMember]
		public bool IsBlocked;

		[DataMember]
		public TimeSpan BlockTimeLeft;

		[DataMember]
		public bool IsDiagnosticsRequested;

		/// <summary>
		/// The field is set when the object is built, so readers can use Diagnostics without a null
		/// check unless a sender sets it to null.
		/// </summary>
		[DataMember]
		public ModemDiagnosticsInfo Diagnostics = new ModemDiagnosticsInfo();
	}

	[Serializable]
	[DataContract]
	public class ModemDiagnosticsInfo
	{
		[DataMember]
		public DateTime? TimeStamp;

		[DataMember]
		public ModemState? CurrentState;

		[DataMember]
		public ModemError? LastError;

		[DataMember]
		public string LastErrorMessage;

		[DataMember]
		public RegistrationState? RegistrationState;

		[DataMember]
		public ModemSimPinStatus? SimPinStatus;

		[DataMember]
		public string SimPinStatusString;

		[DataMember]
		public string SimId;

		[DataMember]
		public string SignalQuality;

		[DataMember]
		public string ModemDeviceInfo;

		[DataMember]
		public string CurrentConnection;

		[DataMember]
		public int SentBytes;

		[DataMember]
		public int RecvBytes;
	}
}
