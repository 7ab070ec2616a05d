// Stands in for the .NET Core 2.1+ SslStream members net48 lacks: SslServerAuthenticationOptions and the
// AuthenticateAsServerAsync/AuthenticateAsClientAsync overloads that take an options object and a
// CancellationToken. They hand the settings to net48's own overloads; cancellation closes the stream.
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace System.Net.Security;

public sealed class SslServerAuthenticationOptions
{
    public X509Certificate? ServerCertificate { get; set; }
    public bool ClientCertificateRequired { get; set; }
    public SslProtocols EnabledSslProtocols { get; set; }
}

internal static class SslStreamAuthenticationMembers
{
    extension(SslStream stream)
    {
        public Task AuthenticateAsServerAsync(SslServerAuthenticationOptions options, CancellationToken cancellationToken) =>
            Cancellable(stream, () => stream.AuthenticateAsServerAsync(options.ServerCertificate, options.ClientCertificateRequired,
                options.EnabledSslProtocols, false), cancellationToken);

        // net48 takes the certificate check only in the SslStream constructor, where LocalClient passes it.
        public Task AuthenticateAsClientAsync(SslClientAuthenticationOptions options, CancellationToken cancellationToken) =>
            Cancellable(stream, () => stream.AuthenticateAsClientAsync(options.TargetHost ?? "", null,
                options.EnabledSslProtocols, options.CertificateRevocationCheckMode != X509RevocationMode.NoCheck), cancellationToken);
    }

    private static async Task Cancellable(SslStream stream, Func<Task> handshake, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using (cancellationToken.Register(stream.Dispose))
        {
            try { await handshake().ConfigureAwait(false); }
            catch (Exception) when (cancellationToken.IsCancellationRequested) { throw new OperationCanceledException(cancellationToken); }
        }
    }
}
