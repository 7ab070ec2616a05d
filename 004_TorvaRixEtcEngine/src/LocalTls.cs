using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TorvaRix.EtcEngine;

/// <summary>
/// The server's TLS certificate with its RSA private key, kept as a DPAPI (LocalMachine)
/// protected PKCS#12 file in the transport directory. Peers trust it by its SHA-256 pin, not a CA.
/// </summary>
public static class LocalTls
{
    private const string FileName = "server-tls.pfx.dpapi";

    /// <summary>Uppercase hex SHA-256 of the certificate's DER bytes; null for no certificate.</summary>
    public static string? Fingerprint(X509Certificate? cert)
        => cert is null ? null : EngineJson.Hash(cert.GetRawCertData());

    public static bool Matches(string? expectedSha256, X509Certificate cert)
        => expectedSha256 is not null && string.Equals(expectedSha256, Fingerprint(cert), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only allowCreate lets a missing certificate be made. Creation is serialised on tls.lock,
    /// and a certificate another process made meanwhile is loaded instead of replaced.
    /// </summary>
    public static X509Certificate2 LoadOrCreate(string directory, bool allowCreate)
    {
        var path = Path.Combine(directory, FileName);
        if (File.Exists(path)) return LoadExisting(directory);
        if (!allowCreate) throw new FileNotFoundException("서버 보안 인증서가 없습니다. Agent 설치 또는 복구가 필요합니다.", path);
        Directory.CreateDirectory(directory);
        using (Lock(Path.Combine(directory, "tls.lock")))
        {
            if (!File.Exists(path))
            {
                using var rsa = new RSACryptoServiceProvider(2048);
                var request = new CertificateRequest("CN=TorvaRix ETC Store Server", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Backdated five minutes to tolerate clock skew between servers.
                using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(10));
                SettingsStore.AtomicWrite(path, ProtectedData.Protect(created.Export(X509ContentType.Pkcs12, ""), null, DataProtectionScope.LocalMachine));
            }
        }
        return LoadExisting(directory);
    }

    public static X509Certificate2 LoadExisting(string directory)
    {
        var pfx = ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(directory, FileName)), null, DataProtectionScope.LocalMachine);
        var certificate = new X509Certificate2(pfx, "");
        if (!certificate.HasPrivateKey)
        {
            certificate.Dispose();
            throw new CryptographicException("서버 보안 인증서의 개인 키가 없습니다.");
        }
        return certificate;
    }

    private static FileStream Lock(string path)
    {
        // Another process creating the certificate holds the lock for a few seconds at most.
        var deadline = Environment.TickCount64 + 30_000;
        while (true)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (Environment.TickCount64 < deadline) { Thread.Sleep(50); }
        }
    }
}
