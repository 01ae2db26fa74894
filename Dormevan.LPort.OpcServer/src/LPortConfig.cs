/*
 * Channel health states, from Ok to specific error kinds, and three levels of
 * configuration-comparison change.
 */
using System.Xml.Serialization;

namespace Dormevan.LPort.OpcServer
{
    public enum ChannelState
	{
		Ok,
		Error,
		Error_NoPing,
        Error_NoConnection,
        Error_NoAnswer,
        Error_PartialAnswer
	}

    internal enum LPortConfigCompareResult {NotChanged, PropertyValuesOnlyChanged, ItemsChanged}
}
