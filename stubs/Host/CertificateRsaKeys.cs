// Stand-in for the host's certificate RSA keys (RSACertificateExtensions.GetRSAPrivateKey/GetRSAPublicKey):
// under Mono they return RSACryptoServiceProvider, which refuses RSA-PSS. Declared inside TorvaRix.EtcEngine,
// these are found before the host's, so the engine's certificate signing and checks reach them. On Windows
// they return the host's key; under Mono they copy the key into RSA.Create() (BouncyCastleRsa, which does PSS).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TorvaRix.EtcEngine;

internal static class CertificateRsaKeys
{
    private static readonly bool Mono = Type.GetType("Mono.Runtime") is not null;

    public static RSA? GetRSAPrivateKey(this X509Certificate2 certificate)
        => Copy(RSACertificateExtensions.GetRSAPrivateKey(certificate), true);

    public static RSA? GetRSAPublicKey(this X509Certificate2 certificate)
        => Copy(RSACertificateExtensions.GetRSAPublicKey(certificate), false);

    private static RSA? Copy(RSA? host, bool includePrivate)
    {
        if (!Mono || host is null) return host;
        // Mono hands out the certificate's own key object, so it is copied, never disposed here.
        var copy = RSA.Create();
        copy.ImportParameters(host.ExportParameters(includePrivate));
        return copy;
    }
}
