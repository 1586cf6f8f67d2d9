/*
 * Builds OPC UA SDK application instances for either the client or the server role, each with its
 * own per-profile certificate directories under local application data. It also maps setting enums
 * to security modes and policy URIs, and converts values to and from invariant-culture text.
 * CreateAsync validates the settings, gets the store root from StoreRoot and assembles an
 * ApplicationConfiguration. For the server role only, it adds server settings and the policy list
 * from ServerPolicies. It then validates the configuration and makes sure an application
 * certificate exists before returning the instance. Format, Parse and TypeId are standalone
 * helpers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Common_DataTypes;
using Opc.Ua;
using Opc.Ua.Configuration;

namespace CommunicationSimulator.OpcUa;

public static class UaConfiguration
{
    public static string StoreRoot(OpcUaSettings settings, bool server)
    {
        // ProfileId must parse as a Guid or this throws. The "N" format gives 32 hex digits with
        // no hyphens, so a profile's client and server folders differ only by their prefix.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CommunicationSimulatorSuite", "OpcUa", (server ? "Server-" : "Client-") + Guid.Parse(settings.ProfileId).ToString("N"));
    }

    public static async Task<ApplicationInstance> CreateAsync(OpcUaSettings settings, bool server, string rootOverride = null)
    {
        // Validation runs before any path is built or certificate touched, so bad settings fail
        // early.
        settings.Validate(server);
        // An override replaces the whole root, but the own, trusted, issuers and rejected
        // subfolders are still appended to it.
        string root = rootOverride ?? StoreRoot(settings, server);
        string role = server ? "Server" : "Client";

        // The ApplicationUri joins host name, role and profile id, so it differs per machine and
        // per profile. Untrusted peer certificates are not auto-accepted, so peers must be placed
        // in the trusted folder.
        var config = new ApplicationConfiguration((ITelemetryContext)null)
        {
            ApplicationName = "CommunicationSimulator OPC UA " + role,
            ApplicationUri = "urn:" + Dns.GetHostName() + ":CommunicationSimulator:" + role + ":" + settings.ProfileId,
            ProductUri = "urn:CommunicationSimulator:OpcUa",
            ApplicationType = server ? ApplicationType.Server : ApplicationType.Client,
            SecurityConfiguration = new SecurityConfiguration
            {
                ApplicationCertificate = new CertificateIdentifier
                {
                    StoreType = "Directory",
                    StorePath = Path.Combine(root, "own"),
                    SubjectName = "CN=CommunicationSimulator OPC UA " + role
                },
                TrustedPeerCertificates = new CertificateTrustList { StoreType = "Directory", StorePath = Path.Combine(root, "trusted") },
                TrustedIssuerCertificates = new CertificateTrustList { StoreType = "Directory", StorePath = Path.Combine(root, "issuers") },
                RejectedCertificateStore = new CertificateTrustList { StoreType = "Directory", StorePath = Path.Combine(root, "rejected") },
                AutoAcceptUntrustedCertificates = false,
                RejectSHA1SignedCertificates = true,
                MinimumCertificateKeySize = 2048,
                AddAppCertToTrustedStore = false
            },
            TransportQuotas = new TransportQuotas
            {
                OperationTimeout = settings.TimeoutMilliseconds,
                MaxMessageSize = 4194304,
                MaxByteStringLength = 1048576,
                MaxStringLength = 1048576,
                MaxArrayLength = 65536
            },
            ClientConfiguration = new ClientConfiguration { DefaultSessionTimeout = 60000 }
        };

        // Only the server role gets a ServerConfiguration, with the endpoint as its single base
        // address and anonymous user tokens only. Clients keep just the 60-second default session
        // timeout.
        if (server)
        {
            config.ServerConfiguration = new ServerConfiguration
            {
                BaseAddresses = new StringCollection { settings.Endpoint },
                SecurityPolicies = ServerPolicies(settings),
                UserTokenPolicies = new UserTokenPolicyCollection { new UserTokenPolicy(UserTokenType.Anonymous) },
                DiagnosticsEnabled = true,
                MaxSessionCount = 20,
                MinSessionTimeout = 1000,
                MaxSessionTimeout = 3600000,
                MaxSubscriptionCount = 100,
                MaxMessageQueueSize = 100,
                MaxNotificationQueueSize = 1000,
                MaxNotificationsPerPublish = 1000
            };
        }

        // The configuration is validated before the instance is built from it.
        await config.ValidateAsync(config.ApplicationType, CancellationToken.None).ConfigureAwait(false);
        var app = new ApplicationInstance(config, (ITelemetryContext)null);
        // The 2048 minimum key size matches MinimumCertificateKeySize above. A false result
        // becomes an exception, so callers never receive an instance without a usable certificate.
        if (!await app.CheckApplicationInstanceCertificatesAsync(false, (ushort)2048, CancellationToken.None).ConfigureAwait(false))
            throw new InvalidOperationException("Could not create the OPC UA application certificate.");
        return app;
    }

    public static MessageSecurityMode Mode(OpcUaSecurity mode)
    {
        if (mode == OpcUaSecurity.None) return MessageSecurityMode.None;
        if (mode == OpcUaSecurity.Sign) return MessageSecurityMode.Sign;
        // Any value other than None or Sign falls through to SignAndEncrypt.
        return MessageSecurityMode.SignAndEncrypt;
    }

    /// <summary>
    /// This overload ignores the policy choice, so every secured mode yields Basic256Sha256.
    /// </summary>
    public static string Policy(OpcUaSecurity mode)
    {
        return mode == OpcUaSecurity.None
            ? "http://opcfoundation.org/UA/SecurityPolicy#None"
            : "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256";
    }

    public static string Policy(OpcUaSecurity mode, OpcUaSecurityPolicy policy)
    {
        // The None mode wins over whatever policy is passed.
        if (mode == OpcUaSecurity.None)
            return "http://opcfoundation.org/UA/SecurityPolicy#None";

        return policy switch
        {
            OpcUaSecurityPolicy.Basic256Sha256 => "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256",
            OpcUaSecurityPolicy.Aes128Sha256RsaOaep => "http://opcfoundation.org/UA/SecurityPolicy#Aes128_Sha256_RsaOaep",
            OpcUaSecurityPolicy.Aes256Sha256RsaPss => "http://opcfoundation.org/UA/SecurityPolicy#Aes256_Sha256_RsaPss",
            _ => throw new ArgumentException("Invalid OPC UA security policy.")
        };
    }

    public static ServerSecurityPolicyCollection ServerPolicies(OpcUaSettings settings)
    {
        var policies = new ServerSecurityPolicyCollection();
        // None yields exactly one unsecured entry and ignores every Enable flag.
        if (settings.Security == OpcUaSecurity.None)
        {
            policies.Add(new ServerSecurityPolicy { SecurityMode = MessageSecurityMode.None, SecurityPolicyUri = "http://opcfoundation.org/UA/SecurityPolicy#None" });
            return policies;
        }

        // All policies share the one mode from settings. The default arm maps every value other
        // than the first two onto the Aes256 flag. For example, Sign with Basic256Sha256 and
        // Aes256Sha256RsaPss enabled gives two Sign entries. With no flag set, the collection
        // comes back empty.
        foreach (OpcUaSecurityPolicy policy in Enum.GetValues<OpcUaSecurityPolicy>())
        {
            bool enabled = policy switch
            {
                OpcUaSecurityPolicy.Basic256Sha256 => settings.EnableBasic256Sha256,
                OpcUaSecurityPolicy.Aes128Sha256RsaOaep => settings.EnableAes128Sha256RsaOaep,
                _ => settings.EnableAes256Sha256RsaPss
            };
            if (enabled)
                policies.Add(new ServerSecurityPolicy { SecurityMode = Mode(settings.Security), SecurityPolicyUri = Policy(settings.Security, policy) });
        }
        return policies;
    }

    public static string Format(object value)
    {
        // byte[] is also an Array, so it must be tested first to get Base64 instead of a number
        // list.
        if (value is byte[] bytes)
            return Convert.ToBase64String(bytes);
        if (value is DateTime time)
            return time.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        if (value is Array array)
            return "[" + string.Join(", ", array.Cast<object>().Take(100).Select(Format)) + (array.Length > 100 ? ", …]" : "]");
        // A null value ends up as an empty string.
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    public static object Parse(OpcUaValueType type, string text)
    {
        CultureInfo culture = CultureInfo.InvariantCulture;
        // Malformed text throws from the framework parsers. Boolean and Guid parse without the
        // culture. String turns null into "". DateTime keeps any zone suffix and then converts to
        // UTC. ByteString expects Base64, matching Format.
        return type switch
        {
            OpcUaValueType.Boolean => bool.Parse(text),
            OpcUaValueType.SByte => sbyte.Parse(text, culture),
            OpcUaValueType.Byte => byte.Parse(text, culture),
            OpcUaValueType.Int16 => short.Parse(text, culture),
            OpcUaValueType.UInt16 => ushort.Parse(text, culture),
            OpcUaValueType.Int32 => int.Parse(text, culture),
            OpcUaValueType.UInt32 => uint.Parse(text, culture),
            OpcUaValueType.Int64 => long.Parse(text, culture),
            OpcUaValueType.UInt64 => ulong.Parse(text, culture),
            OpcUaValueType.Float => float.Parse(text, culture),
            OpcUaValueType.Double => double.Parse(text, culture),
            OpcUaValueType.String => text ?? "",
            OpcUaValueType.DateTime => DateTime.Parse(text, culture, DateTimeStyles.RoundtripKind).ToUniversalTime(),
            OpcUaValueType.Guid => Guid.Parse(text),
            OpcUaValueType.ByteString => Convert.FromBase64String(text),
            _ => throw new ArgumentException("Unsupported OPC UA data type.")
        };
    }

    public static NodeId TypeId(OpcUaValueType type)
    {
        // This relies on each OpcUaValueType name matching a BuiltInType name; an unmatched name
        // makes Enum.Parse throw. The enum number becomes a numeric NodeId in namespace 0, so
        // Int32 gives 6.
        return new NodeId((uint)Enum.Parse<BuiltInType>(type.ToString()));
    }

    public static X509Certificate2 LoadCertificate(string path)
    {
        return X509CertificateLoader.LoadCertificateFromFile(path);
    }
}
