/*
 * Binary channel that also exposes whether reads can time out and their limit.
 */
using System;

namespace Dormevan.LPort.Trf
{
	public interface IBinaryChannel_WithTimeout : IBinaryChannel, IDisposable
	{
		bool CanTimeout { get; }

		TimeSpan ReadTimeout { get; set; }
	}
}
