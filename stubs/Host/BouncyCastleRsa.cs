// Stand-in for the host's RSA (Windows CNG RSA behind RSA.Create()): Mono's RSA refuses RSA-PSS padding.
// Under Mono only, a module initializer maps "RSA" to this class, so RSA.Create() returns it and PSS and
// PKCS#1 sign/verify run on BouncyCastle.Cryptography. On Windows nothing is registered.
// CryptoConfig.AddAlgorithm takes only types visible outside their assembly, so the class is public, in its
// own namespace; each assembly that compiles this file registers its own copy (the last one loaded wins).
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace HostStubs.Cryptography;

internal static class BouncyCastleRsaRegistration
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        if (Type.GetType("Mono.Runtime") != null)
            CryptoConfig.AddAlgorithm(typeof(BouncyCastleRsa), "RSA", "System.Security.Cryptography.RSA");
    }
}

public sealed class BouncyCastleRsa : RSA
{
    private static readonly SecureRandom Random = new();
    private RsaKeyParameters? publicKey;
    private RsaPrivateCrtKeyParameters? privateKey;
    private readonly object sync = new();

    public BouncyCastleRsa()
    {
        LegalKeySizesValue = [new KeySizes(512, 16384, 8)];
        KeySizeValue = 2048;
    }

    public override int KeySize
    {
        get => KeySizeValue;
        set
        {
            // A new size drops the current key; the next use generates one of that size.
            if (value == KeySizeValue) return;
            lock (sync) { base.KeySize = value; publicKey = privateKey = null; }
        }
    }

    public override string SignatureAlgorithm => "RSA";
    public override string KeyExchangeAlgorithm => "RSA";

    private RsaKeyParameters Public()
    {
        // A key is generated on first use, once, even when several threads use the instance at once.
        lock (sync)
        {
            if (publicKey is null)
            {
                var generator = new RsaKeyPairGenerator();
                generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), Random, KeySizeValue, 100));
                var pair = generator.GenerateKeyPair();
                privateKey = (RsaPrivateCrtKeyParameters)pair.Private;
                publicKey = (RsaKeyParameters)pair.Public;
            }
            return publicKey;
        }
    }

    private RsaPrivateCrtKeyParameters Private()
    {
        lock (sync) { Public(); return privateKey ?? throw new CryptographicException("rsa-private-key-missing"); }
    }

    public override void ImportParameters(RSAParameters parameters)
    {
        if (parameters.Modulus is null || parameters.Exponent is null) throw new CryptographicException("rsa-parameters-invalid");
        static BigInteger Value(byte[] bytes) => new(1, bytes);
        var modulus = Value(parameters.Modulus);
        var exponent = Value(parameters.Exponent);
        var secret = parameters.D is null ? null : new RsaPrivateCrtKeyParameters(modulus, exponent, Value(parameters.D),
            Value(parameters.P), Value(parameters.Q), Value(parameters.DP), Value(parameters.DQ), Value(parameters.InverseQ));
        lock (sync) { privateKey = secret; publicKey = new RsaKeyParameters(false, modulus, exponent); KeySizeValue = modulus.BitLength; }
    }

    public override RSAParameters ExportParameters(bool includePrivateParameters)
    {
        var key = Public();
        var result = new RSAParameters { Modulus = key.Modulus.ToByteArrayUnsigned(), Exponent = key.Exponent.ToByteArrayUnsigned() };
        if (!includePrivateParameters) return result;
        var secret = Private();
        // Each value at its own length, not padded to the host's: Mono's PKCS#8 encoder (a certificate's PKCS#12 export)
        // writes the bytes as they are, and BoringSSL refuses an INTEGER that starts 00 before a byte below 80, so the
        // private key of about one key in fifty was lost on reading the file back.
        result.D = secret.Exponent.ToByteArrayUnsigned();
        result.P = secret.P.ToByteArrayUnsigned();
        result.Q = secret.Q.ToByteArrayUnsigned();
        result.DP = secret.DP.ToByteArrayUnsigned();
        result.DQ = secret.DQ.ToByteArrayUnsigned();
        result.InverseQ = secret.QInv.ToByteArrayUnsigned();
        return result;
    }

    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
    {
        using var hash = IncrementalHash.CreateHash(hashAlgorithm);
        hash.AppendData(data, offset, count);
        return hash.GetHashAndReset();
    }

    private static IDigest Digest(HashAlgorithmName name) =>
        DigestUtilities.GetDigest(name.Name ?? throw new CryptographicException("rsa-hash-algorithm-required"));

    // PKCS#1 v1.5 signs the DER DigestInfo (hash algorithm identifier and hash) as one block.
    private static byte[] DigestInfo(byte[] hash, HashAlgorithmName name) =>
        new DigestInfo(new AlgorithmIdentifier(DigestUtilities.GetObjectIdentifier(name.Name), DerNull.Instance), hash).GetDerEncoded();

    public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        if (hash is null) throw new ArgumentNullException(nameof(hash));
        var digest = Digest(hashAlgorithm);
        if (hash.Length != digest.GetDigestSize()) throw new CryptographicException("rsa-hash-length-mismatch");
        if (padding == RSASignaturePadding.Pss)
        {
            // The salt is as long as the hash, as the host's PSS uses.
            var signer = PssSigner.CreateRawSigner(new RsaBlindedEngine(), digest);
            signer.Init(true, new ParametersWithRandom(Private(), Random));
            signer.BlockUpdate(hash, 0, hash.Length);
            return signer.GenerateSignature();
        }
        if (padding != RSASignaturePadding.Pkcs1) throw new CryptographicException("rsa-padding-unsupported");
        var block = new Pkcs1Encoding(new RsaBlindedEngine());
        block.Init(true, new ParametersWithRandom(Private(), Random));
        var info = DigestInfo(hash, hashAlgorithm);
        return Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray((KeySizeValue + 7) / 8,
            new BigInteger(1, block.ProcessBlock(info, 0, info.Length)));
    }

    public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        if (hash is null) throw new ArgumentNullException(nameof(hash));
        if (signature is null) throw new ArgumentNullException(nameof(signature));
        var digest = Digest(hashAlgorithm);
        if (hash.Length != digest.GetDigestSize() || signature.Length != (KeySizeValue + 7) / 8) return false;
        if (padding == RSASignaturePadding.Pss)
        {
            var signer = PssSigner.CreateRawSigner(new RsaBlindedEngine(), digest);
            signer.Init(false, Public());
            signer.BlockUpdate(hash, 0, hash.Length);
            // A signature not below this key's modulus (made with another key) is a wrong signature, as on the host.
            try { return signer.VerifySignature(signature); }
            catch (DataLengthException) { return false; }
        }
        if (padding != RSASignaturePadding.Pkcs1) throw new CryptographicException("rsa-padding-unsupported");
        var block = new Pkcs1Encoding(new RsaBlindedEngine());
        block.Init(false, Public());
        try { return Org.BouncyCastle.Utilities.Arrays.FixedTimeEquals(block.ProcessBlock(signature, 0, signature.Length), DigestInfo(hash, hashAlgorithm)); }
        catch (Exception error) when (error is InvalidCipherTextException or DataLengthException) { return false; }
    }
}
