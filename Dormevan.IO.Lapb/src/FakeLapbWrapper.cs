/*
 * Has the shape of a LAPB wrapper but holds no state: the constructor ignores its arguments, every
 * request returns 0, GetParams returns null and the other methods do nothing.
 */
namespace Dormevan.IO.Lapb
{
	internal class FakeLapbWrapper
	{
		internal FakeLapbWrapper(int address, int t1, int t2, ILapbCallbacksWrapper callbacksWrapper)
		{
		}

		internal LapbParameters GetParams()
		{
			return null;
		}

		internal void SetParams(LapbParameters parameters)
		{
		}

		internal int ConnectRequest()
		{
			return 0;
		}

		internal int DisconnectRequest()
		{
			return 0;
		}

		internal int DataRequest(byte[] buffer, int start, int len)
		{
			return 0;
		}

		internal int DataReceived(byte[] buffer, int start, int len)
		{
			return 0;
		}

		internal void Dispose()
		{
		}
	}
}
