// Stand-in for the OPC Foundation UA .NET stack (application configuration, logging helpers and the
// Opc.Ua.Configuration.ApplicationInstance), which is not served here. The configuration file is read by
// local element names, so a stack-format *.ua.config and a hand-written minimal one both load.
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;

namespace Opc.Ua
{
    public class ServerConfiguration
    {
        public List<string> BaseAddresses { get; set; } = new List<string>();
        public int MaxRequestAge { get; set; } = 600000;
        public int MaxBrowseContinuationPoints { get; set; } = 10;
        public int MaxHistoryContinuationPoints { get; set; } = 100;
    }

    public class TraceConfiguration { public string OutputFilePath { get; set; } }

    public class ApplicationConfiguration
    {
        public string ApplicationName { get; set; }
        public string ApplicationUri { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public ServerConfiguration ServerConfiguration { get; set; } = new ServerConfiguration();
        public TraceConfiguration TraceConfiguration { get; set; } = new TraceConfiguration();
        public CertificateValidator CertificateValidator { get; set; } = new CertificateValidator();
        /// <summary>The application instance certificate (set by ApplicationInstance.CheckApplicationInstanceCertificate).</summary>
        public X509Certificate2 InstanceCertificate { get; set; }

        public static ApplicationConfiguration LoadWithNoValidation(FileInfo file, Type systemType) => Parse(XDocument.Load(file.FullName));

        internal static ApplicationConfiguration Parse(XDocument doc)
        {
            XElement El(XContainer p, string name) => p?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
            int Int(XContainer p, string name, int def) => int.TryParse(El(p, name)?.Value, out var v) ? v : def;
            var root = doc.Root;
            var config = new ApplicationConfiguration
            {
                ApplicationName = El(root, "ApplicationName")?.Value,
                ApplicationUri = El(root, "ApplicationUri")?.Value,
            };
            // The stack writes enums as Name_Value, e.g. "Server_0".
            var type = El(root, "ApplicationType")?.Value?.Split('_')[0];
            if (Enum.TryParse<ApplicationType>(type, out var t)) config.ApplicationType = t;
            var server = El(root, "ServerConfiguration");
            if (server != null)
            {
                var sc = config.ServerConfiguration;
                sc.BaseAddresses.AddRange(El(server, "BaseAddresses")?.Elements().Select(e => e.Value.Trim()).Where(s => s.Length > 0) ?? []);
                sc.MaxRequestAge = Int(server, "MaxRequestAge", sc.MaxRequestAge);
                sc.MaxBrowseContinuationPoints = Int(server, "MaxBrowseContinuationPoints", sc.MaxBrowseContinuationPoints);
                sc.MaxHistoryContinuationPoints = Int(server, "MaxHistoryContinuationPoints", sc.MaxHistoryContinuationPoints);
            }
            config.TraceConfiguration.OutputFilePath = El(El(root, "TraceConfiguration"), "OutputFilePath")?.Value;
            return config;
        }
    }

    public delegate void CertificateValidationEventHandler(CertificateValidator sender, CertificateValidationEventArgs e);

    public class CertificateValidationEventArgs : EventArgs
    {
        public ServiceResult Error { get; }
        public X509Certificate2 Certificate { get; }
        public bool Accept { get; set; }
        public CertificateValidationEventArgs(ServiceResult error, X509Certificate2 certificate) { Error = error; Certificate = certificate; }
    }

    /// <summary>
    /// Raised for peer certificates a secure channel would reject. The in-process stand-in has no secure channel,
    /// so nothing raises it.
    /// </summary>
    public class CertificateValidator
    {
        public event CertificateValidationEventHandler CertificateValidation;
    }

    public static class Utils
    {
        private static ILogger logger;
        public static void SetLogger(ILogger value) => logger = value;
        public static void LogInfo(string format, params object[] args) => logger?.LogInformation(format, args);
        public static void LogWarning(string format, params object[] args) => logger?.LogWarning(format, args);
        public static void LogError(Exception e, string format, params object[] args) => logger?.LogError(e, format, args);

        public static uint IncrementIdentifier(ref long identifier) => (uint)Interlocked.Increment(ref identifier);

        public static void SilentDispose(object o)
        {
            try { (o as IDisposable)?.Dispose(); }
            catch (Exception e) { LogWarning("Dispose failed: {0}", e.Message); }
        }

        /// <summary>Replaces %SpecialFolder% names (e.g. %LocalApplicationData%) with their paths.</summary>
        public static string ReplaceSpecialFolderNames(string input) => input == null ? null :
            Regex.Replace(input, "%([A-Za-z]+)%", m => Enum.TryParse<Environment.SpecialFolder>(m.Groups[1].Value, out var f)
                ? Environment.GetFolderPath(f) : m.Value);
    }
}

namespace Opc.Ua.Configuration
{
    /// <summary>Loads the client configuration and makes its instance certificate.</summary>
    public class ApplicationInstance
    {
        public string ApplicationName { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public string ConfigSectionName { get; set; }
        public ApplicationConfiguration ApplicationConfiguration { get; set; }

        /// <summary>
        /// Reads {ConfigSectionName}.Config.xml from the current or the application directory; when there is none,
        /// the configuration is made from ApplicationName and ApplicationType alone.
        /// </summary>
        public Task<ApplicationConfiguration> LoadApplicationConfiguration(bool silent)
        {
            var name = (ConfigSectionName ?? ApplicationName) + ".Config.xml";
            var path = new[] { name, Path.Combine(AppContext.BaseDirectory, name) }.FirstOrDefault(File.Exists);
            // Without a file, this stub builds the configuration from ApplicationName and
            // ApplicationType, while the stack throws because it could not load the configuration.
            var config = path != null ? ApplicationConfiguration.Parse(XDocument.Load(path)) : new ApplicationConfiguration();
            config.ApplicationName ??= ApplicationName;
            config.ApplicationUri ??= $"urn:{System.Net.Dns.GetHostName()}:{config.ApplicationName}";
            if (path == null) config.ApplicationType = ApplicationType;
            return Task.FromResult(ApplicationConfiguration = config);
        }

        /// <summary>
        /// Certificates are held only here, in memory, so each process makes its own, while the
        /// stack keeps the instance certificate in the configured certificate store.
        /// </summary>
        private static readonly Dictionary<string, X509Certificate2> certificates = new();

        /// <summary>Makes (once per application name and process) a self-signed instance certificate.</summary>
        public Task<bool> CheckApplicationInstanceCertificate(bool silent, ushort minimumKeySize)
        {
            var config = ApplicationConfiguration ?? throw new ServiceResultException(StatusCodes.BadConfigurationError, "The configuration is not loaded.");
            lock (certificates)
            {
                if (!certificates.TryGetValue(config.ApplicationName, out var cert))
                    certificates[config.ApplicationName] = cert = Opc.Ua.Security.Certificates.CertificateBuilder.Create("CN=" + config.ApplicationName)
                        .AddExtension(new Opc.Ua.Security.Certificates.X509SubjectAltNameExtension(config.ApplicationUri, ["localhost"]))
                        .SetRSAKeySize(Math.Max((ushort)2048, minimumKeySize)).CreateForRSA();
                config.InstanceCertificate = cert;
                return Task.FromResult(cert.HasPrivateKey);
            }
        }
    }
}
