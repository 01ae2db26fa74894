// Stand-in for the OPC Foundation UA .NET stack (certificate helpers: Opc.Ua.Security.Certificates,
// X509Utils, X509CertificateStore), which is not served here. Real certificates, made and stored with
// System.Security.Cryptography.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Opc.Ua
{
    public static class X509Utils
    {
        /// <summary>True when the private key of the second certificate signs what the public key of the first verifies.</summary>
        public static bool VerifyRSAKeyPair(X509Certificate2 publicKey, X509Certificate2 privateKey, bool throwOnError = false)
        {
            try
            {
                using var pub = publicKey.GetRSAPublicKey();
                using var priv = privateKey.GetRSAPrivateKey();
                if (pub == null || priv == null) return false;
                var data = RandomNumberGenerator.GetBytes(32);
                var signature = priv.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return pub.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (Exception) when (!throwOnError)
            {
                return false;
            }
        }
    }

    /// <summary>A system certificate store opened by a "Location\Name" path, e.g. "CurrentUser\My".</summary>
    public class X509CertificateStore : IDisposable
    {
        private X509Store store;

        public void Open(string location, bool noPrivateKeys = false)
        {
            var parts = location.Split('\\', '/');
            store = new X509Store(Enum.Parse<StoreName>(parts[1], true), Enum.Parse<StoreLocation>(parts[0], true));
            store.Open(OpenFlags.ReadWrite);
        }

        /// <summary>Adds the certificate (with its private key, if any). Synchronous: the caller does not await it.</summary>
        public Task Add(X509Certificate2 certificate, string password = null)
        {
            store.Add(certificate);
            return Task.CompletedTask;
        }

        public void Close() { store?.Close(); }
        public void Dispose() { store?.Dispose(); store = null; }
    }
}

namespace Opc.Ua.Security.Certificates
{
    public interface ICertificateBuilder
    {
        ICertificateBuilder SetNotBefore(DateTime notBefore);
        ICertificateBuilder SetNotAfter(DateTime notAfter);
        ICertificateBuilder AddExtension(X509Extension extension);
        ICertificateBuilder SetHashAlgorithm(HashAlgorithmName hashAlgorithmName);
        ICertificateBuilder SetRSAKeySize(ushort keySize);
        X509Certificate2 CreateForRSA();
    }

    /// <summary>Makes a self-signed RSA certificate with an exportable private key.</summary>
    public class CertificateBuilder : ICertificateBuilder
    {
        private readonly string subject;
        private DateTime notBefore = DateTime.UtcNow.Date.AddDays(-1), notAfter = DateTime.UtcNow.Date.AddYears(1);
        private HashAlgorithmName hash = HashAlgorithmName.SHA256;
        private ushort keySize = 2048;
        private readonly List<X509Extension> extensions = new();

        private CertificateBuilder(string subject) { this.subject = subject; }
        public static ICertificateBuilder Create(string subject) => new CertificateBuilder(subject);
        public ICertificateBuilder SetNotBefore(DateTime value) { notBefore = value; return this; }
        public ICertificateBuilder SetNotAfter(DateTime value) { notAfter = value; return this; }
        public ICertificateBuilder AddExtension(X509Extension extension) { extensions.Add(extension); return this; }
        public ICertificateBuilder SetHashAlgorithm(HashAlgorithmName value) { hash = value; return this; }
        public ICertificateBuilder SetRSAKeySize(ushort value) { keySize = value; return this; }

        public X509Certificate2 CreateForRSA()
        {
            using var rsa = RSA.Create(keySize);
            var request = new CertificateRequest(new X500DistinguishedName(subject), rsa, hash, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation
                | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            foreach (var e in extensions) request.CertificateExtensions.Add(e);
            using var cert = request.CreateSelfSigned(notBefore, notAfter);
            return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null,
                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }
    }

    /// <summary>Subject alternative names: the application URI, then DNS names and IP addresses.</summary>
    public class X509SubjectAltNameExtension : X509Extension
    {
        public X509SubjectAltNameExtension(string applicationUri, IEnumerable<string> domainNames) : base(Build(applicationUri, domainNames), false) { }

        private static X509Extension Build(string applicationUri, IEnumerable<string> domainNames)
        {
            var builder = new SubjectAlternativeNameBuilder();
            if (Uri.TryCreate(applicationUri, UriKind.Absolute, out var uri)) builder.AddUri(uri);
            foreach (var name in domainNames ?? [])
                if (IPAddress.TryParse(name, out var ip)) builder.AddIpAddress(ip);
                else builder.AddDnsName(name);
            return builder.Build();
        }
    }
}
