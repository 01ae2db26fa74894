using System.Collections;

using TorteBex.Library;

using Opc.Ua;
using Opc.Ua.Client;

namespace Dormevan.LPort.Trf;

/// <summary>
/// Maintains a connection to a OPC UA server.
/// </summary>
class UAClient: IDisposable
{
    /// <summary>
    /// Initializes a new instance of the <see cref="UAClient"/> class.
    /// </summary>
    /// <param name="configuration">The configuration.</param>
    public UAClient(
        ApplicationConfiguration configuration,
        Action<IList, IList> validateResponse)
    {
        // The handler is attached for the client's lifetime. Dispose removes it, so the
        // configuration holds no reference after disposal.
        m_validateResponse = validateResponse;
        m_configuration = configuration;
        m_configuration.CertificateValidator.CertificateValidation += CertificateValidation;
    }

    #region IDisposable Members

    /// <summary>
    /// Disposes the session and detaches the certificate validation handler.
    /// </summary>
    public void Dispose()
    {
        Utils.SilentDispose(m_session);
        m_configuration.CertificateValidator.CertificateValidation -= CertificateValidation;
    }
    #endregion

    #region Public Properties

    private readonly Action<IList,IList> m_validateResponse;

    /// <summary>
    /// Gets the response validation callback.
    /// </summary>
    private Action<IList,IList> ValidateResponse => m_validateResponse;

    /// <summary>
    /// Gets or sets the session.
    /// </summary>
    /// <value>The session.</value>
    public Session Session => m_session;

    /// <summary>
    /// The time between publishes in milliseconds.
    /// </summary>
    public int KeepAliveInterval {get; set;} = 5000;

    /// <summary>
    /// Gets or sets a value indicating whether the client should accept untrusted certificates.
    /// </summary>
    /// <value><c>true</c> if the client should accept untrusted certificates; otherwise, <c>false</c>.</value>
    public bool AutoAccept { get; set; }

    /// <summary>
    /// Time of inactividy before reconnect, in milliseconds.
    /// </summary>
    public int ReconnectPeriod { get; set; } = 10_000;

    /// <summary>
    /// The name of the log file.
    /// </summary>
    public string LogFile {get; set;}

    /// <summary>
    /// Session lifetime, in milliseconds. 
    /// </summary>
    public uint SessionLifeTime { get; set;} = 30_000;
    #endregion

    #region Public Methods

    /// <summary>
    /// Connects the specified server URL.
    /// </summary>
    /// <param name="serverUrl">The server URL.</param>
    /// <param name="useSecurity">if set to <c>true</c>, uses security.</param>
    /// <exception cref="System.ArgumentNullException">serverUrl</exception>
    public async Task<bool> ConnectAsync(String serverUrl,
        Action<int> onBytesSent,
        Action<int> onBytesRecv, 
        bool useSecurity = true)
    {
        // Returns true without reconnecting if a session is already connected. Any failure while
        // creating the session is logged and returns false instead of throwing.
        if (serverUrl == null) throw new ArgumentNullException(nameof(serverUrl));

        try
        {
            if ((m_session != null) && (m_session.Connected))
            {
                TraceHlp2.AddMessage("Session already connected!");
            }
            else
            {
                TraceHlp2.AddMessage("Connecting to... {0}",serverUrl);

                // select the best endpoint to use based on the selected URL and the UseSecurity checkbox. 
                var endpointDescription =
                    CoreClientUtils.SelectEndpoint(m_configuration, serverUrl, useSecurity);

                // Set up the user identity.
                var userIdentity = new UserIdentity();

                // create the endpoint configuration (use the application configuration to provide default values).
                EndpointConfiguration endpointConfiguration =
                    EndpointConfiguration.Create(m_configuration);

                // create the endpoint.
                ConfiguredEndpoint endpoint =
                    new ConfiguredEndpoint(null, endpointDescription, endpointConfiguration);

                // create the session.
                Session session = 
                    await Session.Create(
                        m_configuration,
                        endpoint,
                        false,
                        false,
                        m_configuration.ApplicationName,
                        SessionLifeTime,
                        userIdentity,
                        null);

                session.TransportChannel.OnBytesSent += onBytesSent;
                session.TransportChannel.OnBytesRecv += onBytesRecv;

                // m_session is replaced only by a session that reports itself connected, and only
                // then is the keep-alive handler attached.
                if ((session != null) && (session.Connected))
                {
                    m_session = session;

                    // set up keep alive callback.
                    m_session.KeepAliveInterval = KeepAliveInterval;
                    m_session.KeepAlive += Session_KeepAlive;
                }

                TraceHlp2.AddMessage( "New Session Created with SessionName = {0}",
                    m_session.SessionName);
            }
            return true;
        }
        catch (Exception ex)
        {
            TraceHlp2.AddMessage("Create Session Error : {0}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Disconnects this instance.
    /// </summary>
    public void Disconnect()
    {
        try
        {
            if (m_session != null)
            {
                TraceHlp2.AddMessage("Disconnecting...");

                m_session.Close();
                m_session.Dispose();
                m_session = null;

                TraceHlp2.AddMessage("Session Disconnected.");
            }
            else
            {
                TraceHlp2.AddMessage("Session not created!");
            }
        }
        catch (Exception exception) {
            TraceHlp2.AddMessage("Disconnect Error : " + exception.Message			);
        }
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Handles a keep alive event from a session and triggers a reconnect if necessary.
    /// </summary>
    private void Session_KeepAlive(Session session, KeepAliveEventArgs e)
    {
        // Runs on a stack thread. Exceptions are logged rather than allowed to escape the event.
        try
        {
            // check for events from discarded sessions.
            if (!Object.ReferenceEquals(session, m_session))
            {
                return;
            }

            // check for a good keep alive.
            if (ServiceResult.IsBad(e.Status))
            {
                if (ReconnectPeriod <= 0)
                {
                    Utils.LogWarning("KeepAlive status {0}, but reconnect is disabled.", e.Status);
                    return;
                }

                // The lock ensures a single reconnect handler. Further bad keep-alives while one
                // is running only log.
                lock (m_lock)
                {
                    if (m_reconnectHandler == null)
                    {
                        Utils.LogInfo("KeepAlive status {0}, reconnecting in {1}ms.", e.Status, ReconnectPeriod);
                        TraceHlp2.AddMessage("--- RECONNECTING {0} ---", e.Status);
                        m_reconnectHandler = new SessionReconnectHandler(reconnectAbort: true);
                        m_reconnectHandler.BeginReconnect( m_session, ReconnectPeriod, Client_ReconnectComplete);
                    }
                    else
                    {
                        Utils.LogInfo("KeepAlive status {0}, reconnect in progress.", e.Status);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            Utils.LogError(exception, "Error in OnKeepAlive.");
        }
    }

    /// <summary>
    /// Handles a complete of a reconnect attempt.
    /// </summary>
    private void Client_ReconnectComplete(object sender, EventArgs e)
    {
        // ignore callbacks from discarded objects.
        if (!Object.ReferenceEquals(sender, m_reconnectHandler))
        {
            return;
        }

        lock (m_lock)
        {
            // if session recovered, Session property is not null
            if (m_reconnectHandler.Session != null)
            {
                m_session = m_reconnectHandler.Session;
            }

            m_reconnectHandler.Dispose();
            m_reconnectHandler = null;
        }

        TraceHlp2.AddMessage("--- RECONNECTED ---");
        return;
    }

    /// <summary>
    /// A virtual method which can be overridden by derived classes to check whether to accept 
    /// untrusted certificates.
    /// </summary>
    /// <remarks>
    /// Allows the derived classes to decide whether the certificate should be accepted. Derived 
    /// class implementations must check whether the AutoAccept flag is set. If it is set any 
    /// untrusted certificates should be accepted.
    /// </remarks>
    protected virtual void CertificateValidation(CertificateValidator sender, CertificateValidationEventArgs e)
    {
        bool certificateAccepted = false;

        ServiceResult error = e.Error;

        TraceHlp2.AddMessage("{0}", e.Error);

        // Only an untrusted certificate can be accepted, and only with AutoAccept set. Any other
        // validation error is left rejected.
        if ((error.StatusCode == StatusCodes.BadCertificateUntrusted) && AutoAccept)
        {
            certificateAccepted = true;
        }

        if (certificateAccepted)
        {
            TraceHlp2.AddMessage( "Untrusted Certificate accepted. Subject = {0}", 
                e.Certificate.Subject);
            e.Accept = true;
        }
        else
        {
            TraceHlp2.AddMessage( "Untrusted Certificate rejected. Subject = {0}", 
                e.Certificate.Subject);
        }
    }
    #endregion

    #region Private Fields
    private ApplicationConfiguration m_configuration;
    private Session m_session;
    private object m_lock = new object();
    private SessionReconnectHandler m_reconnectHandler;
    #endregion
}
