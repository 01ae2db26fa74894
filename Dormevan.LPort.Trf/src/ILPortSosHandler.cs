/*
 * Receiver for SOS responses, each handed over as one Response object.
 */
using Dormevan.LPort.Protocol;

namespace Dormevan.LPort.Trf
{
	public interface ILPortSosHandler
	{
		void OnSos(Response sosResponse);
	}
}
