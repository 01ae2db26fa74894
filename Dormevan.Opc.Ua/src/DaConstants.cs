/*
 * Defines two integer access flags, readable as 1 and writeable as 2, whose distinct bits can be
 * combined.
 */
using TorteBex.Library;
using System.Xml.Serialization;
using System.Timers;
using Dormevan.Opc.Da;

namespace Dormevan.Opc.Ua
{
    internal static class DaConstants
    {
        public const int OPC_READABLE = 1;
        public const int OPC_WRITEABLE = 2;
    }
}
