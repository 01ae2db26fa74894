/*
 * Lists the activities whose counts and durations the diagnostics keep separately.
 */
namespace Dormevan.LPort.OpcServer.Diagnostics
{
    internal enum ActivityKind
	{
		Connections,
		Communications,
		Disconnections,

		HdaAdviseReads,
		DaAdviseReads,
		HdaReadReads,
		DaReadReads,
		ConfigReads,
		DaWrites,
		TimeAdjustments
	}
}
