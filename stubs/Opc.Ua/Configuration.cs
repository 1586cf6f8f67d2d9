// Stand-in for the OPC Foundation UA .NET stack (OPCFoundation.NetStandard.Opc.Ua, not served here), written from its callers:
// application configuration, the certificate stores as folders (own, trusted, rejected) and the application instance.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Opc.Ua
{
    public enum ApplicationType { Server, Client }

    public sealed class ApplicationConfiguration
    {
        public ApplicationConfiguration(ITelemetryContext telemetry) { }
        public string ApplicationName { get; set; }
        public string ApplicationUri { get; set; }
        public string ProductUri { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public SecurityConfiguration SecurityConfiguration { get; set; }
        public TransportQuotas TransportQuotas { get; set; }
        public ClientConfiguration ClientConfiguration { get; set; }
        public ServerConfiguration ServerConfiguration { get; set; }
        internal X509Certificate2 Certificate;
        internal RSA Key;

        public Task ValidateAsync(ApplicationType type, CancellationToken cancellation)
        {
            if (string.IsNullOrEmpty(ApplicationName) || SecurityConfiguration?.ApplicationCertificate?.StorePath == null || (type == ApplicationType.Server && ServerConfiguration?.BaseAddresses?.Count is not > 0))
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "The application configuration needs a name, a certificate store and, for a server, a base address.");
            return Task.CompletedTask;
        }
    }

    public class CertificateTrustList
    {
        public string StoreType { get; set; }
        public string StorePath { get; set; }
    }

    public sealed class CertificateIdentifier : CertificateTrustList
    {
        public string SubjectName { get; set; }
    }

    public sealed class SecurityConfiguration
    {
        public CertificateIdentifier ApplicationCertificate { get; set; }
        public CertificateTrustList TrustedPeerCertificates { get; set; }
        public CertificateTrustList TrustedIssuerCertificates { get; set; }
        public CertificateTrustList RejectedCertificateStore { get; set; }
        public bool AutoAcceptUntrustedCertificates { get; set; }
        public bool RejectSHA1SignedCertificates { get; set; }
        public ushort MinimumCertificateKeySize { get; set; }
        public bool AddAppCertToTrustedStore { get; set; }
    }

    public sealed class TransportQuotas
    {
        public int OperationTimeout { get; set; } = 120000;
        public int MaxMessageSize { get; set; }
        public int MaxByteStringLength { get; set; }
        public int MaxStringLength { get; set; }
        public int MaxArrayLength { get; set; }
    }

    public sealed class ClientConfiguration { public int DefaultSessionTimeout { get; set; } }

    public sealed class ServerConfiguration
    {
        public StringCollection BaseAddresses { get; set; } = new StringCollection();
        public ServerSecurityPolicyCollection SecurityPolicies { get; set; } = new ServerSecurityPolicyCollection();
        public UserTokenPolicyCollection UserTokenPolicies { get; set; } = new UserTokenPolicyCollection();
        public bool DiagnosticsEnabled { get; set; }
        public int MaxSessionCount { get; set; }
        public int MinSessionTimeout { get; set; }
        public int MaxSessionTimeout { get; set; }
        public int MaxSubscriptionCount { get; set; }
        public int MaxMessageQueueSize { get; set; }
        public int MaxNotificationQueueSize { get; set; }
        public int MaxNotificationsPerPublish { get; set; }
    }

    public sealed class ServerSecurityPolicy
    {
        public MessageSecurityMode SecurityMode { get; set; }
        public string SecurityPolicyUri { get; set; }
    }
    public sealed class ServerSecurityPolicyCollection : List<ServerSecurityPolicy> { }

    public sealed class UserTokenPolicy
    {
        public UserTokenPolicy(UserTokenType tokenType) { TokenType = tokenType; }
        public UserTokenType TokenType { get; }
    }
    public sealed class UserTokenPolicyCollection : List<UserTokenPolicy> { }

    /// <summary>Certificate stores as folders: &lt;store&gt;/certs/*.der, the own private key beside in own/private.</summary>
    internal static class Pki
    {
        public static void LoadOrCreate(ApplicationConfiguration configuration, ushort keySize)
        {
            var id = configuration.SecurityConfiguration.ApplicationCertificate;
            string certs = Path.Combine(id.StorePath, "certs"), keys = Path.Combine(id.StorePath, "private");
            foreach (var file in Directory.Exists(certs) ? Directory.GetFiles(certs, "*.der") : new string[0])
            {
                var certificate = new X509Certificate2(file);
                string keyFile = Path.Combine(keys, Path.GetFileNameWithoutExtension(file) + ".xml");
                if (certificate.Subject != id.SubjectName || !File.Exists(keyFile) || certificate.NotAfter < DateTime.Now) continue;
                var key = new RSACryptoServiceProvider();
                key.FromXmlString(File.ReadAllText(keyFile));
                configuration.Certificate = certificate; configuration.Key = key;
                return;
            }
            var created = new RSACryptoServiceProvider(Math.Max((int)keySize, 2048));
            var pair = DotNetUtilities.GetRsaKeyPair(created);
            var name = new X509Name(id.SubjectName);
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(name); generator.SetSubjectDN(name); generator.SetPublicKey(pair.Public);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1)); generator.SetNotAfter(DateTime.UtcNow.AddYears(5));
            generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, configuration.ApplicationUri)));
            var own = new X509Certificate2(generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", pair.Private)).GetEncoded());
            Directory.CreateDirectory(certs); Directory.CreateDirectory(keys);
            File.WriteAllText(Path.Combine(keys, own.Thumbprint + ".xml"), created.ToXmlString(true));
            File.WriteAllBytes(Path.Combine(certs, own.Thumbprint + ".der"), own.RawData);
            configuration.Certificate = own; configuration.Key = created;
        }

        /// <summary>True when the peer certificate is in the trusted store; else it is copied to the rejected store.</summary>
        public static bool Trusted(SecurityConfiguration security, byte[] certificate)
        {
            string trusted = Path.Combine(security.TrustedPeerCertificates.StorePath, "certs");
            if (security.AutoAcceptUntrustedCertificates || Directory.Exists(trusted) && Directory.GetFiles(trusted, "*.der").Any(f => File.ReadAllBytes(f).SequenceEqual(certificate)))
                return true;
            string rejected = Path.Combine(security.RejectedCertificateStore.StorePath, "certs");
            Directory.CreateDirectory(rejected);
            File.WriteAllBytes(Path.Combine(rejected, new X509Certificate2(certificate).Thumbprint + ".der"), certificate);
            return false;
        }

        public static byte[] Nonce() { var nonce = new byte[32]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(nonce); return nonce; }
        public static byte[] Sign(RSA key, byte[] data) => key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        public static bool Verify(byte[] certificate, byte[] data, byte[] signature) =>
            signature != null && new X509Certificate2(certificate).GetRSAPublicKey().VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}

namespace Opc.Ua.Configuration
{
    public sealed class ApplicationInstance
    {
        public ApplicationInstance(ApplicationConfiguration configuration, ITelemetryContext telemetry) { ApplicationConfiguration = configuration; }
        public ApplicationConfiguration ApplicationConfiguration { get; }

        /// <summary>Loads the application certificate from the own store, creating a self-signed one when none is there.</summary>
        public Task<bool> CheckApplicationInstanceCertificatesAsync(bool silent, ushort minimumKeySize, CancellationToken cancellation) =>
            Task.Run(() => { Pki.LoadOrCreate(ApplicationConfiguration, minimumKeySize); return ApplicationConfiguration.Certificate != null; }, cancellation);

        public Task StartAsync(Opc.Ua.Server.StandardServer server) => Task.Run(() => server.Start(ApplicationConfiguration));
    }
}
