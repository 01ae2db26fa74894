/*
 * Pairs a name with a legacy INI file path and has no logic.
 */
namespace Dormevan.LPort.OpcServer.Interface
{
	public class ConsumerInfo
	{
		public string Name;

		public string LegacyIniPath;
	}
}
