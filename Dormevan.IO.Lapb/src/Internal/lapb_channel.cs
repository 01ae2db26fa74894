using System;

namespace Dormevan.IO.Lapb.Internal
{
    /// <summary>
    /// Only the default value NET_RX_SUCCESS is zero; the rest follow in declaration order.
    /// </summary>
    enum Backlog_congestion_levels
    {
        NET_RX_SUCCESS,     /* keep 'em coming, baby */
        NET_RX_DROP,    /* no longer keep 'em coming */
        NET_RX_CN_LOW,      /* ECN notification level low */
        NET_RX_CN_MOD,      /* ECN notification level medium */
        NET_RX_CN_HIGH,     /* ECN notification level high */
        NET_RX_BAD      /* should never occur, busted driver */
    };

    /// <summary>
    /// Callbacks from the link to the layer above. The handle identifies the link; data arguments
    /// are a byte range of buffer.
    /// </summary>
    interface ITransportLevel
    {
        void connectConfirmation(Object handle);
        void connectIndication(Object handle);
        void disconnectConfirmation(Object handle, ResultCode reason);
        void disconnectIndication(Object handle, ResultCode reason);
        void dataIndication(Object handle, byte[] buffer, int offset, int count);
        /// <summary>
        /// Asks the upper layer to send an encoded frame on the wire.
        /// </summary>
        void dataTransmit(Object handle, byte[] buffer, int offset, int count);
        void onXid(Object handle, byte[] buffer, int offset, int count);
    }
}
