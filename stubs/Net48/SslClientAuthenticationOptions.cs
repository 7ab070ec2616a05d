// Stands in for System.Net.Security.SslClientAuthenticationOptions (.NET Core 2.1+), which net48 lacks:
// the client-side TLS settings (target host, protocols, revocation mode, server certificate check).
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace System.Net.Security;

public sealed class SslClientAuthenticationOptions
{
    public string? TargetHost { get; set; }
    public SslProtocols EnabledSslProtocols { get; set; }
    public X509RevocationMode CertificateRevocationCheckMode { get; set; }
    public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback { get; set; }
}
