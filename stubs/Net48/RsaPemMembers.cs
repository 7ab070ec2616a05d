// Stands in for RSA.ImportFromPem and RSA.ExportSubjectPublicKeyInfo (.NET 5+/Core 3+), which net48 lacks:
// the PEM (PUBLIC KEY, RSA PUBLIC KEY or RSA PRIVATE KEY) is read with BouncyCastle.Cryptography and
// imported as RSAParameters; the public key is exported as DER SubjectPublicKeyInfo.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace System;

internal static class RsaPemMembers
{
    extension(RSA rsa)
    {
        public void ImportFromPem(string input)
        {
            using var reader = new IO.StringReader(input);
            var parameters = new Org.BouncyCastle.OpenSsl.PemReader(reader).ReadObject() switch
            {
                AsymmetricCipherKeyPair pair when pair.Private is RsaPrivateCrtKeyParameters key => DotNetUtilities.ToRSAParameters(key),
                RsaPrivateCrtKeyParameters key => DotNetUtilities.ToRSAParameters(key),
                RsaKeyParameters key => DotNetUtilities.ToRSAParameters(key),
                _ => throw new ArgumentException("No supported key formats were found.", nameof(input))
            };
            rsa.ImportParameters(parameters);
        }

        public byte[] ExportSubjectPublicKeyInfo()
        {
            var parameters = rsa.ExportParameters(false);
            var key = new RsaKeyParameters(false, new Org.BouncyCastle.Math.BigInteger(1, parameters.Modulus), new Org.BouncyCastle.Math.BigInteger(1, parameters.Exponent));
            return SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(key).GetDerEncoded();
        }
    }
}
