/*
 * Starts an OPC UA server for the given browser, root node and data source. It first makes sure
 * the current user's personal store holds a usable certificate whose subject matches the
 * application name. It then fills placeholders in a configuration template, writes the result to a
 * separate active file, loads that file and starts the server. Each certificate helper opens and
 * closes its own store, and they share only the location and store name passed between them.
 * Startup errors are traced and produce null, while certificate errors are traced and startup goes
 * on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using TorteBex.Library;
using Opc.Ua;
using Opc.Ua.Security.Certificates;
using System.Net.Sockets;
using System.Linq;
using Opc.Ua.Server;
using Dormevan.LPort.OpcServer;

namespace Dormevan.Opc.Ua;

public static class UaServerStarter
{
    /// <summary>
    /// Returns the running server, or null when any step throws, so callers must handle null.
    /// </summary>
    public static UaServer StartSimple(IOpcBrowser browser, object rootNode, IOpcDataSource2 dataSource2, OpcPassport passport, int port)
    {
        try
        {
            // Runs before the configuration is loaded, and any error inside it is traced there
            // without stopping startup.
            EnsureServerCertificate(passport.AppName);

            var configPath = ApplicationHlp.MapPath("UaServer.ua.config", false);
            ConfigHlp.CopyFromExampleIfNotExists(configPath, ApplicationHlp.MapPath("UaServer[Example].ua.config", false));

            // The template itself is never rewritten. Only the filled copy goes to the active
            // file, so the placeholders are still there on the next start.
            var configText = File.ReadAllText(configPath);
            configText = FillTemplateValues(configText, passport, port);

            var activeConfigPath = ApplicationHlp.MapPath("UaServer.ua.config.active", false);
            File.WriteAllText(activeConfigPath, configText);

            var config = ApplicationConfiguration.LoadWithNoValidation(new FileInfo(activeConfigPath), typeof(ApplicationConfiguration));
            foreach (var serverAddress in config.ServerConfiguration.BaseAddresses)
                TraceHlp2.Write("Адрес OPC UA: {0}", serverAddress);

            var uaServer = new UaServer(browser, rootNode, dataSource2);
            uaServer.Start(config);

            TraceHlp2.Write("Запущен OPC UA");

            return uaServer;
        }
        catch (Exception ex)
        {
            TraceHlp2.WriteException(new Exception("Не удалось запустить OPC UA", ex));
            return null;
        }
    }

    private static string FillTemplateValues(string configText, OpcPassport passport, int port)
    {
        var keyValues = new Dictionary<string, string>()
        {
            {"AppName", passport.AppName },
            {"AppDir", ApplicationHlp.MapPath("", false) },
            {"Host", Dns.GetHostName() },
            {"Port", port.ToString() }
        };

        return keyValues.Aggregate(configText, (value, p) => value.Replace("{" + p.Key + "}", p.Value));
    }

    /// <summary>
    /// Always lists "localhost" and the host name first, then only the IPv4 addresses. These names
    /// become the subject alternative names of a newly created certificate.
    /// </summary>
    public static string[] GetLocalIPAddresses()
    {
        var hostName = Dns.GetHostName();
        var ipHost = Dns.GetHostEntry(hostName);
        var ips = new List<string>();
        ips.Add("localhost");
        ips.Add(hostName);
        foreach (var ip in ipHost.AddressList)
            if (ip.AddressFamily == AddressFamily.InterNetwork)
                ips.Add(ip.ToString());

        return ips.ToArray();
    }

    /// <summary>
    /// Looks up the first certificate whose subject matches the name. If there is none, it creates
    /// one and stops. If the one found has a private key and a matching RSA key pair, it stops.
    /// Otherwise it deletes that certificate and searches again, so unusable ones are removed one
    /// at a time.
    /// </summary>
    static void EnsureServerCertificate(string appName)
    {
        try
        {
            var location = StoreLocation.CurrentUser;
            var storeName = StoreName.My;

            while (true)
            {
                var cert = FindCertificate(location, storeName, X509FindType.FindBySubjectName, appName);
                if (cert == null)
                {
                    CreateCertificate(location, storeName, appName);
                    break;
                }

                if (CheckCertificate(cert))
                    break;

                DeleteCertificate(location, storeName, cert);
            }
        }
        catch (Exception ex)
        {
            TraceHlp2.WriteException(ex);
        }
    }

    /// <summary>
    /// The certificate is valid from one year before today to 25 years after, with a 2048-bit RSA
    /// key and SHA-256.
    /// </summary>
    static void CreateCertificate(StoreLocation location, StoreName storeName, string appName)
    {
        TraceHlp2.Write("Создаем сертификат сервера {0} ...", appName);

        using var store = new X509CertificateStore();
        store.Open($@"{location}\{storeName}", false);

        using (var x509 = CertificateBuilder.Create($"cn={appName}")
            .SetNotBefore(DateTime.Today.AddYears(-1))
            .SetNotAfter(DateTime.Today.AddYears(25))
            .AddExtension(new X509SubjectAltNameExtension("URI:URN:localhost", GetLocalIPAddresses()))
            .SetHashAlgorithm(System.Security.Cryptography.HashAlgorithmName.SHA256)
            .SetRSAKeySize(2048)
            .CreateForRSA())
        {
            TraceHlp2.Write("Created: {0}", x509.HasPrivateKey);

            store.Add(x509, null);

            TraceHlp2.Write("Created2: {0}", x509.HasPrivateKey);
        }

        // Finds the certificate again and checks it, but the result only shows up in the trace and
        // is not returned.
        CheckCertificate(appName, location, storeName);

        store.Close();
    }

    static void ListCertificates(StoreLocation location, StoreName storeName)
    {
        using var store = new X509Store(storeName, location);
        var index = 0;
        store.Open(OpenFlags.ReadWrite);
        TraceHlp2.Write("=== Listing certificates: ===");
        foreach (var c in store.Certificates)
            CheckCertificate(c, $"{++index}");

        TraceHlp2.Write("=== Listing certificates done ===");

        store.Close();
    }

    static void DeleteCertificate(StoreLocation location, StoreName storeName, X509Certificate2 certificate)
    {
        using var store = new X509Store(storeName, location);
        store.Open(OpenFlags.ReadWrite);
        TraceHlp2.Write("Delete certificate {0}", certificate);
        store.Remove(certificate);
        store.Close();
    }

    static bool CheckCertificate(X509Certificate2 certificate, string comment = "")
    {
        TraceHlp2.Write("Found certificate {0}: {1}", comment, certificate);
        TraceHlp2.Write(" has PK: {0}, valid key: {1}", certificate.HasPrivateKey, X509Utils.VerifyRSAKeyPair(certificate, certificate, false));
        // Counts a certificate as usable only when it has a private key and the key pair verifies.
        // The verification also runs once above, just for the trace.
        return certificate.HasPrivateKey && X509Utils.VerifyRSAKeyPair(certificate, certificate, false);
    }

    static bool CheckCertificate(string appName, StoreLocation location, StoreName storeName)
    {
        var certificate = FindCertificate(location, storeName, X509FindType.FindBySubjectName, appName);
        return certificate != null && CheckCertificate(certificate, appName);
    }

    /// <summary>
    /// Returns the first match or null, and the store is closed in the finally block even if the
    /// search throws.
    /// </summary>
    static X509Certificate2 FindCertificate(StoreLocation location, StoreName name, X509FindType findType, string findValue)
    {
        var store = new X509Store(name, location);
        try
        {
            store.Open(OpenFlags.ReadOnly);
            var result = store.Certificates.Find(findType, findValue, false);
            if (result.Count > 0) return result[0];

            return null;
        }
        finally
        {
            store.Close();
        }
    }
}
