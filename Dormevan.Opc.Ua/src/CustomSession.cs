/*
 * Extends the OPC UA server session with per-session HDA and DA state objects and a closed flag.
 * The flag is raised when the session is disposed, and the session manager also raises it when the
 * session starts closing.
 */
namespace Dormevan.Opc.Ua;

using global::Opc.Ua;
using global::Opc.Ua.Server;

class CustomSession : Session
{
    public HdaServerState HdaServerState;
    public DaServerState DaServerState;
    public object HdaServerState_Locker = new object();
    /// <summary>
    /// Volatile because the liveness callbacks held by the state objects may read it from other
    /// threads. Nothing here resets it once it is true.
    /// </summary>
    public volatile bool IsClosed;
    public CustomSession(OperationContext context, IServerInternal server, System.Security.Cryptography.X509Certificates.X509Certificate2 serverCertificate, NodeId authenticationToken, byte[] clientNonce, byte[] serverNonce, string sessionName, ApplicationDescription clientDescription, string endpointUrl, System.Security.Cryptography.X509Certificates.X509Certificate2 clientCertificate, double sessionTimeout, uint maxResponseMessageSize, double maxRequestAge, int maxBrowseContinuationPoints, int maxHistoryContinuationPoints) : base(context, server, serverCertificate, authenticationToken, clientNonce, serverNonce, sessionName, clientDescription, endpointUrl, clientCertificate, sessionTimeout, maxResponseMessageSize, maxRequestAge, maxBrowseContinuationPoints, maxHistoryContinuationPoints)
    {
    }
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Set after base disposal, so disposal alone also marks the session closed.
        IsClosed = true;
    }
}
