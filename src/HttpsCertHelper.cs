using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NexusM.Models;
using Serilog;

namespace NexusM.Services;

/// <summary>
/// Self-signed certificate generation and import for automatic HTTPS.
/// Generates a self-signed certificate and saves it as a PFX within the app's directory.
/// Supports optional importing of user-provided certificates via AppConfig.Https.
/// </summary>
public static class HttpsCertHelper
{
    /// <summary>Password used to protect the internal self-signed PFX.</summary>
    private const string InternalPfxPassword = "NexusM_SelfSigned";

    /// <summary>Default certificate file path relative to the executable directory.</summary>
    public static string DefaultCertPath(string exeDir)
        => Path.Combine(exeDir, "certs", "nexusm.pfx");

    /// <summary>Resolves the runtime certificate path from config or defaults.</summary>
    public static string ResolveCertPath(AppConfig cfg, string exeDir)
    {
        // An empty or null CertPath falls back to certs/nexusm.pfx under the executable directory.
        if (string.IsNullOrEmpty(cfg.Https.CertPath))
            return DefaultCertPath(exeDir);
        return cfg.Https.CertPath;
    }

    /// <summary>Resolves the runtime certificate password from config or internal default.</summary>
    public static string ResolveCertPassword(AppConfig cfg)
    {
        // A custom certificate path with no password set is opened with the internal password.
        if (string.IsNullOrEmpty(cfg.Https.CertPassword))
            return InternalPfxPassword;
        return cfg.Https.CertPassword;
    }

    /// <summary>
    /// Generates a self-signed X.509 certificate (SHA-256 RSA 2048) suitable for
    /// both TLS server authentication and local network use. Saved as a PFX.
    /// </summary>
    public static X509Certificate2 GenerateSelfSignedCert(string pfxPath, string pfxPassword)
    {
        using var rsa = RSA.Create(2048);

        var request = new CertificateRequest(
            "CN=NexusM, O=NexusM Media Server",
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // Basic constraints: not a CA, can't be used as CA
        request.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(
                certificateAuthority: false,
                hasPathLengthConstraint: false,
                pathLengthConstraint: 0,
                critical: true));

        // Key usage: digital signature + key encipherment
        request.CertificateExtensions.Add(
            new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
                critical: true));

        // Enhanced key usage: server authentication
        request.CertificateExtensions.Add(
            new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, // id-kp-serverAuth
                critical: true));

        // Subject Key Identifier
        request.CertificateExtensions.Add(
            new X509SubjectKeyIdentifierExtension(
                request.PublicKey,
                false));

        // Subject Alternative Names: localhost, machine hostname, all local IPs
        var sanBuilder = new SubjectAlternativeNameBuilder();
        sanBuilder.AddDnsName("localhost");
        sanBuilder.AddIpAddress(IPAddress.Loopback);
        sanBuilder.AddIpAddress(IPAddress.IPv6Loopback);

        var machineName = Environment.MachineName;
        if (!string.IsNullOrEmpty(machineName))
        {
            sanBuilder.AddDnsName(machineName);
            sanBuilder.AddDnsName(machineName + ".local");
        }

        // The same address can appear on several interfaces; it is added to the SAN list only
        // once, keyed by its text form.
        var seenIPs = new HashSet<string>();
        // Addresses are captured only at generation time. If the machine later gets a new IP, the
        // existing file is still loaded and will not list it.
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

            foreach (var addr in ni.GetIPProperties().UnicastAddresses)
            {
                var ip = addr.Address;
                if (IPAddress.IsLoopback(ip)) continue;
                if (ip.AddressFamily != AddressFamily.InterNetwork &&
                    ip.AddressFamily != AddressFamily.InterNetworkV6) continue;
                if (seenIPs.Add(ip.ToString()))
                    sanBuilder.AddIpAddress(ip);
            }
        }

        request.CertificateExtensions.Add(sanBuilder.Build());

        // Starting one day back keeps the certificate valid on clients whose clocks run slightly
        // behind. It lasts two years.
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        var notAfter = DateTimeOffset.UtcNow.AddYears(2);
        using var cert = request.CreateSelfSigned(notBefore, notAfter);

        // Generation only happens for the default path, which always has a certs directory.
        Directory.CreateDirectory(Path.GetDirectoryName(pfxPath)!);
        var pfxBytes = cert.Export(X509ContentType.Pfx, pfxPassword);
        File.WriteAllBytes(pfxPath, pfxBytes);

        // The certificate from CreateSelfSigned is disposed on return, so the caller gets a fresh
        // instance built from the exported PFX bytes.
        try
        {
            return new X509Certificate2(
                pfxBytes,
                pfxPassword,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }
        catch
        {
            // Machine-level key storage can throw, for example without the needed rights. The
            // retry keeps the key in user-level storage instead.
            return new X509Certificate2(
                pfxBytes,
                pfxPassword,
                X509KeyStorageFlags.Exportable);
        }
    }

    /// <summary>
    /// Loads an existing certificate from disk, or generates a self-signed one if the file
    /// doesn't exist. Uses the path from cfg.Https.CertPath if set, otherwise uses the
    /// internal default in the certs/ subdirectory.
    /// </summary>
    public static X509Certificate2? LoadOrGenerate(AppConfig cfg, string exeDir, Serilog.ILogger logger)
    {
        var pfxPath = ResolveCertPath(cfg, exeDir);
        var pfxPassword = ResolveCertPassword(cfg);
        // A user-supplied path is never generated into. A missing custom file returns null
        // instead.
        var isCustom = !string.IsNullOrEmpty(cfg.Https.CertPath);

        try
        {
            // An existing file is loaded as is, whatever its expiry or SAN list.
            if (!File.Exists(pfxPath))
            {
                if (isCustom)
                {
                    logger.Error("HTTPS: custom certificate not found at {Path}", pfxPath);
                    return null;
                }

                logger.Information("HTTPS: generating self-signed certificate at {Path}", pfxPath);
                var newCert = GenerateSelfSignedCert(pfxPath, pfxPassword);
                logger.Information("HTTPS: certificate generated, expires {Expiry:yyyy-MM-dd}", newCert.NotAfter);
                return newCert;
            }

            logger.Information("HTTPS: loading certificate from {Path}", pfxPath);

            X509Certificate2 cert;
            try
            {
                cert = new X509Certificate2(
                    pfxPath,
                    pfxPassword,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
            catch
            {
                // This fallback matches the one in GenerateSelfSignedCert: it is used when the
                // machine key set cannot be used.
                cert = new X509Certificate2(
                    pfxPath,
                    pfxPassword,
                    X509KeyStorageFlags.Exportable);
            }

            logger.Information("HTTPS: certificate loaded, subject={Subject}, expires {Expiry:yyyy-MM-dd}",
                cert.Subject, cert.NotAfter);
            return cert;
        }
        catch (Exception ex)
        {
            // Every failure, including a wrong password or a corrupt file, ends up here. Callers
            // must treat null as "no certificate available".
            logger.Error(ex, "HTTPS: failed to load certificate from {Path}", pfxPath);
            return null;
        }
    }

    /// <summary>Exports the certificate's public part as DER (.cer / .crt).</summary>
    public static byte[]? ExportPublicCert(string pfxPath, string pfxPassword)
    {
        // The file is not generated here. A wrong password throws rather than returning null.
        if (!File.Exists(pfxPath)) return null;
        using var cert = new X509Certificate2(pfxPath, pfxPassword);
        // DER holds only the public certificate, never the private key.
        return cert.Export(X509ContentType.Cert);
    }
}
