/*
 * Creates the UdpChannelManager for the port on first request and returns that same instance
 * afterwards, so the port is bound only once per provider.
 */
namespace Dormevan.LPort.Trf;

public class UdpChannelManagerProvider
{
    private int localPort;
    private UdpChannelManager udpChannelManager;
    object udpChannelManager_Locker = new();

    public UdpChannelManagerProvider(int localPort)
    {
        this.localPort = localPort;
    }

    public UdpChannelManager GetUdpChannelManager()
    {
        // Concurrent first calls therefore share one instance instead of each trying to bind the
        // port.
        lock (udpChannelManager_Locker)
        {
            if (udpChannelManager == null)
                udpChannelManager = new UdpChannelManager(localPort);

            return udpChannelManager;
        }
    }
}
