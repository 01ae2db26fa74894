/*
 * Carries seven integer LAPB parameter fields with no behavior of their own.
 */
namespace Dormevan.IO.Lapb
{
	internal class LapbParameters
	{
		internal int t1, t2, n2, n2count, window, state, mode;
	}
}
