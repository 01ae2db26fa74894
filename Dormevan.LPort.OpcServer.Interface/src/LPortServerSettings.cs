/*
 * Top-level settings bundle: a main-server flag, false by default, plus connection, common and
 * main-server sections, each created when the object is constructed.
 */
using System;
using System.Runtime.Serialization;

namespace Dormevan.LPort.OpcServer.Interface
{
	[Serializable]
	[DataContract]
	public class LPortServerSettings
	{
		[DataMember]
		public bool IsMainServer;

		[DataMember]
		public ConnectionSettings ConnectionSettings = new ConnectionSettings();

		[DataMember]
		public LPortCommonServerSettings CommonServerSettings = new LPortCommonServerSettings();

		[DataMember]
		public LPortMainServerSettings MainServerSettings = new LPortMainServerSettings();
	}
}
