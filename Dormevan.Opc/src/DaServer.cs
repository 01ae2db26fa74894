/*
 * Abstract base; DaServerState stops working once no instance stays reachable.
 */
namespace Dormevan.Opc
{
	public abstract class DaServer
	{
		protected DaServer()
		{
		}
	}
}
