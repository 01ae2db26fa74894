/*
 * Clock settings: a time source that defaults to the enum's first member, and an NTP host and
 * port. The host defaults to a public Windows time host and the port to the standard NTP port 123.
 * Each value is labelled for a property grid.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Dormevan.LPort.OpcServer.Interface
{
	[Serializable]
	[DataContract]
	public class LPortMainServerSettings
	{
		private TimeSource _TimeSource;

		private string _NtpHost = "time.windows.com";

		private int _NtpPort = 123;

		[DataMember]
		[Category("Время")]
		[DisplayName("Источник времени")]
		public TimeSource TimeSource
		{
			get
			{
				return _TimeSource;
			}
			set
			{
				_TimeSource = value;
			}
		}

		[DataMember]
		[Category("Время")]
		[DisplayName("Хост NTP сервера")]
		public string NtpHost
		{
			get
			{
				return _NtpHost;
			}
			set
			{
				_NtpHost = value;
			}
		}

		[DataMember]
		[Category("Время")]
		[DisplayName("Порт NTP сервера")]
		public int NtpPort
		{
			get
			{
				return _NtpPort;
			}
			set
			{
				_NtpPort = value;
			}
		}
	}
}
