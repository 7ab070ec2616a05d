// Stand-in for the host's CertificateRequest (System.Security.Cryptography.X509Certificates), which Mono's
// System.Core lacks (TypeLoadException). It takes that name inside TorvaRix.EtcEngine, so LocalTls and
// CngDeviceKeyProof reach it. On Windows it hands the work to the real CertificateRequest; under Mono it builds
// the self-signed certificate with BouncyCastle.Cryptography and returns it with its RSA private key attached.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace TorvaRix.EtcEngine;

internal sealed class CertificateRequest(string subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
{
    public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
        => Type.GetType("Mono.Runtime") is null ? Host(notBefore, notAfter) : Mono(notBefore, notAfter);

    // Kept apart so Mono never compiles a method that names the type it lacks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private X509Certificate2 Host(DateTimeOffset notBefore, DateTimeOffset notAfter)
        => new System.Security.Cryptography.X509Certificates.CertificateRequest(subjectName, key, hashAlgorithm, padding)
            .CreateSelfSigned(notBefore, notAfter);

    private X509Certificate2 Mono(DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        var random = new SecureRandom();
        var p = key.ExportParameters(true);
        static BigInteger Value(byte[] bytes) => new(1, bytes);
        var secret = new RsaPrivateCrtKeyParameters(Value(p.Modulus), Value(p.Exponent), Value(p.D), Value(p.P), Value(p.Q),
            Value(p.DP), Value(p.DQ), Value(p.InverseQ));
        var name = new X509Name(subjectName);
        var generator = new X509V3CertificateGenerator();
        // A positive random 64-bit serial, as the host's CertificateRequest gives.
        generator.SetSerialNumber(new BigInteger(63, random).Add(BigInteger.One));
        generator.SetIssuerDN(name);
        generator.SetSubjectDN(name);
        generator.SetNotBefore(notBefore.UtcDateTime);
        generator.SetNotAfter(notAfter.UtcDateTime);
        generator.SetPublicKey(new RsaKeyParameters(false, secret.Modulus, secret.PublicExponent));
        var algorithm = hashAlgorithm.Name + (padding == RSASignaturePadding.Pss ? "WITHRSAANDMGF1" : "WITHRSA");
        var certificate = generator.Generate(new Asn1SignatureFactory(algorithm, secret, random));
        // The certificate and key travel to the host as a PKCS#12 (3DES) under a one-time password.
        var store = new Pkcs12StoreBuilder().Build();
        store.SetKeyEntry("key", new AsymmetricKeyEntry(secret), [new X509CertificateEntry(certificate)]);
        var password = Convert.ToBase64String(SHA256.HashData(Guid.NewGuid().ToByteArray()));
        using var pfx = new MemoryStream();
        store.Save(pfx, password.ToCharArray(), random);
        return new X509Certificate2(pfx.ToArray(), password, X509KeyStorageFlags.Exportable);
    }
}
