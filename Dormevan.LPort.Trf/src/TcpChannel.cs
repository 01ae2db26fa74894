using System.IO;
using System.Net.Sockets;

namespace Dormevan.LPort.Trf;

public class TcpChannel : BaseBinaryChannel
{
    private readonly TcpClient    tcpClient;
    private readonly NetworkStream stream;

    /// <summary>
    /// If GetStream throws, the wrappers dispose the client; Release hands both over only after
    /// both succeed.
    /// </summary>
    public TcpChannel(string host, int port)
    {
        // Да, как бы странно это не выглядело. Здесь using tcpClient.GetStream необходим для того чтобы вызвался Dispose у stream.
        using (var tcpClientWrapper = DisposeWrapper.Wrap(new TcpClient(host, port)))
        using (var streamWrapper = DisposeWrapper.Wrap(tcpClientWrapper.Value.GetStream())) {
            tcpClient = tcpClientWrapper.Release();
            stream = streamWrapper.Release();
        }
    }

    public override Stream BaseStream
    {
        get { return stream; }
    }

    protected override void Dispose(bool disposing)
    {
        // Base disposal runs first, then the stream and client; disposal order is stream before
        // client.
        base.Dispose(disposing);
        if (disposing)
            // Да, как бы странно это не выглядело. Здесь using необходим так как .Dispose не Close.
            using (tcpClient)
            using (stream)
                return;
    }
}
