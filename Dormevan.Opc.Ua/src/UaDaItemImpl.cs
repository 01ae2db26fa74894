/*
 * Pushes each DA item update to the UA MonitoredItem stored as the item's AdviseHandle, stamped
 * with the current UTC server time.
 */
using Opc.Ua;
using Opc.Ua.Server;
using Dormevan.Opc.Ua;

namespace Dormevan.Opc.Ua {
    internal class UaDaItemImpl: IDaItemImpl {
        public void OnData(DaItem item, OpcValue value) {
            var monitoredItem = (MonitoredItem)item.AdviseHandle;
            var dv = ComUtils.ConvertToDataValue(value, System.DateTime.UtcNow);
            monitoredItem.QueueValue(dv, null);
        }
    }
}
