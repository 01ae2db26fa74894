/*
 * Builds each server session as a CustomSession and attaches HDA and DA state to it when it is
 * created. Each state object gets the session id, the client application name and a callback that
 * reports whether the session is still open. The callback reads IsClosed, which the SessionClosing
 * handler sets as soon as closing begins.
 */
namespace Dormevan.Opc.Ua;

using global::Opc.Ua;
using global::Opc.Ua.Server;

using TorteBex.Library;
using System.Security.Authentication.ExtendedProtection;

class CustomSessionManager : SessionManager
{
    IServerInternal server;
    ApplicationConfiguration configuration;
    IOpcDataSource2 dataSource;
    public CustomSessionManager(IServerInternal server, ApplicationConfiguration configuration, IOpcDataSource2 dataSource) : base(server, configuration)
    {
        this.server = server;
        this.configuration = configuration;
        this.dataSource = dataSource;

        // Lets state objects stop treating a session as live as soon as the closing event fires.
        SessionClosing += CustomSessionManager_SessionClosing;
    }
    protected override Session CreateSession
    (
        OperationContext context,
        IServerInternal server,
        System.Security.Cryptography.X509Certificates.X509Certificate2 serverCertificate,
        NodeId sessionCookie,
        byte[] clientNonce,
        byte[] serverNonce,
        string sessionName,
        ApplicationDescription clientDescription,
        string endpointUrl,
        System.Security.Cryptography.X509Certificates.X509Certificate2 clientCertificate,
        double sessionTimeout,
        uint maxResponseMessageSize,
        int maxRequestAge,
        int maxContinuationPoints
    )
    {
        // Takes the stored server and the configured request age and continuation-point limits in
        // place of the matching arguments.
        var session = new CustomSession(
            context,
            this.server,
            serverCertificate,
            sessionCookie,
            clientNonce,
            serverNonce,
            sessionName,
            clientDescription,
            endpointUrl,
            clientCertificate,
            sessionTimeout,
            maxResponseMessageSize,
            configuration.ServerConfiguration.MaxRequestAge,
            configuration.ServerConfiguration.MaxBrowseContinuationPoints,
            configuration.ServerConfiguration.MaxHistoryContinuationPoints
        );
        // The lambda captures the session and returns true until IsClosed is set.
        session.HdaServerState = HdaServerState.CreateForUa(this.dataSource, session.Id.ToString(), clientDescription.ApplicationName.ToString(), () => !session.IsClosed, true);
        session.DaServerState = DaServerState.CreateForUa(session.Id.ToString(), clientDescription.ApplicationName.ToString(), () => !session.IsClosed);
        return session;
    }

    /// <summary>
    /// The cast holds because CreateSession above always returns a CustomSession.
    /// </summary>
    private void CustomSessionManager_SessionClosing(Session session, SessionEventReason reason)
    {
        ((CustomSession)session).IsClosed = true;
    }
}
