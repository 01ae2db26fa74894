using System;
using System.Xml.Serialization;
using TorteBex.Library;

namespace Dormevan.LPort.OpcServer.Interface
{
	[Serializable]
	public class ServerInfo
	{
		public string Host;

		public int Port;

		public static bool IsLocalHost(string host)
		{
			if (!string.IsNullOrEmpty(host) && !(host == "localhost"))
			{
				return host == "127.0.0.1";
			}
			return true;
		}
	}
}
