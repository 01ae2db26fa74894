/*
 * Holds update-scheduling values for an item (an interval, an anchor time and a shift) plus a
 * fixed UTC reference time.
 */
using System;

namespace Dormevan.LPort.OpcServer
{
    class ItemUpdateParameters
    {
        public static readonly DateTime ZeroTime = new DateTime(1980, 01, 01, 0, 0, 0, DateTimeKind.Utc);
        public TimeSpan UpdateInterval;
        public DateTime UpdateAnchorTime;
        public TimeSpan UpdateShift;
    }
}
