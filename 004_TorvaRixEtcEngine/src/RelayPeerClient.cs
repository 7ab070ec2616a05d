/*
 * Fetches one manifest block of a verified relay from its source peer over HTTPS and returns its
 * bytes only after the length and SHA-256 checks pass. The request proves that the caller holds
 * the recipient certificate's RSA key. ReadAsync builds a handler pinned to the source
 * certificate, then loops on signed GETs. It retries 425 replies within a ten-second readiness
 * window and turns 423 replies and TLS rejections into their own exceptions. The caller's
 * `current` callback is checked before each request and again after the body is read. Path and
 * proof bytes come from RelayPeerProvider, so both sides sign the same text.
 */
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using VELVEVIO.Shared.Updates.Blocks;
namespace TorvaRix.EtcEngine;

public static class RelayPeerClient
{
    public static async Task<byte[]> ReadAsync(
        VerifiedRelay verified,
        int index,
        X509Certificate2 recipient,
        Func<CancellationToken, Task<bool>> current,
        CancellationToken token,
        Func<SocketsHttpHandler>? socketFactory = null)
    {
        var envelope = verified.Envelope;
        // The proof below is signed with this certificate's key, so it must match the envelope's
        // recipient pin and actually carry a private key.
        if (!LocalTls.Matches(envelope.Recipient.CertificateSha256, recipient) || !recipient.HasPrivateKey)
            throw new UnauthorizedAccessException("relay-local-recipient-key");
        if (index < 0 || index >= verified.Manifest.Blocks.Count)
            throw new InvalidDataException("relay-index");
        var block = verified.Manifest.Blocks[index];
        var path = RelayPeerProvider.BlockPath(envelope, index);
        var uri = new Uri(new Uri(envelope.Source.SourceUrl), path);
        // A handler from the factory is overwritten with the settings below and disposed when this
        // method returns.
        using var sockets = socketFactory?.Invoke() ?? new SocketsHttpHandler();
        sockets.AllowAutoRedirect = false;
        sockets.UseProxy = false;
        sockets.UseCookies = false;
        sockets.ConnectTimeout = TimeSpan.FromSeconds(5);
        sockets.SslOptions.EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
        // Acceptance rests on the certificate hash matching the envelope's source pin, the
        // certificate lying within its validity dates and the envelope being unexpired.
        sockets.SslOptions.RemoteCertificateValidationCallback = (_, cert, _, _) =>
        {
            if (cert is null) return false;
            using var assertedSource = new X509Certificate2(cert);
            return LocalTls.Matches(envelope.Source.CertificateSha256, assertedSource)
                && DateTime.UtcNow >= assertedSource.NotBefore.ToUniversalTime()
                && DateTime.UtcNow < assertedSource.NotAfter.ToUniversalTime()
                && DateTimeOffset.UtcNow < DateTimeOffset.Parse(envelope.ExpiresAt);
        };
        // Each attempt gets its own deadline through a linked token, so the client-wide timeout is
        // disabled.
        using var http = new HttpClient(sockets) { Timeout = Timeout.InfiniteTimeSpan };
        // MinValue means no 425 has been seen yet; after the first one, every later attempt is
        // capped to ten seconds measured from it.
        var readinessStart = DateTimeOffset.MinValue;
        for (var retry = 0; ; retry++)
        {
            token.ThrowIfCancellationRequested();
            if (DateTimeOffset.UtcNow >= DateTimeOffset.Parse(envelope.ExpiresAt)) throw new RelayNotReadyException();
            if (!await current(token)) throw new RelayControlPendingException();
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            var nowUnix = DateTimeOffset.UtcNow;
            var timestamp = nowUnix.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
            var nonce = Guid.NewGuid().ToString("N");
            // The signed envelope and the recipient certificate travel with each request, so the
            // provider can verify them without prior state.
            request.Headers.Add("X-Relay-Envelope", Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(verified.Signed, OrderedRelayContract.Json)));
            request.Headers.Add("X-Relay-Certificate", Convert.ToBase64String(recipient.Export(X509ContentType.Cert)));
            request.Headers.Add("X-Relay-Time", timestamp);
            request.Headers.Add("X-Relay-Nonce", nonce);
            using var key = recipient.GetRSAPrivateKey() ?? throw new UnauthorizedAccessException("relay-rsa-key-required");
            request.Headers.Add("X-Relay-Proof", Convert.ToBase64String(key.SignData(
                RelayPeerProvider.ProofBytes(path, verified.EnvelopeSha256, envelope.Recipient.CertificateSha256, timestamp, nonce),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pss)));
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The deadline is the smaller of the time to envelope expiry and what remains of the
            // readiness window; with expiry 60 s away and the first 425 four seconds ago, it is 6
            // s.
            var remaining = DateTimeOffset.Parse(envelope.ExpiresAt) - DateTimeOffset.UtcNow;
            if (readinessStart != DateTimeOffset.MinValue)
            {
                var retention = TimeSpan.FromSeconds(10) - (DateTimeOffset.UtcNow - readinessStart);
                remaining = retention < remaining ? retention : remaining;
            }
            if (remaining <= TimeSpan.Zero) throw new RelayNotReadyException();
            deadline.CancelAfter(remaining);
            using var response = await SendAsync(http, request, deadline.Token);
            if (response.StatusCode == (HttpStatusCode)425)
            {
                if (readinessStart == DateTimeOffset.MinValue) readinessStart = DateTimeOffset.UtcNow;
                // A Retry-After delta is used first, then its date minus now, else 250 ms; a date
                // already past clamps to zero.
                var delay = response.Headers.RetryAfter?.Delta
                    ?? response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow
                    ?? TimeSpan.FromMilliseconds(250);
                if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
                // Retry 5 is the sixth request, so at most five waits happen; a wait that would
                // cross the ten-second window or envelope expiry also gives up.
                if (retry >= 5
                    || DateTimeOffset.UtcNow - readinessStart + delay >= TimeSpan.FromSeconds(10)
                    || DateTimeOffset.UtcNow + delay >= DateTimeOffset.Parse(envelope.ExpiresAt))
                    throw new RelayNotReadyException();
                await Task.Delay(delay, token);
                continue;
            }
            // The provider answers 423 when its source confirmation fails; that is reported the
            // same way as a false `current`.
            if (response.StatusCode == HttpStatusCode.Locked) throw new RelayControlPendingException();
            // Redirects are disabled, so any non-200 reply, a changed request URI or a Location
            // header is rejected instead of followed.
            if (response.StatusCode != HttpStatusCode.OK || response.RequestMessage?.RequestUri != uri || response.Headers.Location is not null)
                throw new UnauthorizedAccessException("relay-status-or-redirect");
            // A missing Content-Length is null and fails this check too.
            if (response.Content.Headers.ContentLength != block.Length) throw new InvalidDataException("relay-block-length");
            var bytes = new byte[block.Length];
            try
            {
                using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
                await stream.ReadExactlyAsync(bytes, deadline.Token);
                // A further read must return 0 so trailing bytes are rejected;
                // InvalidDataException is not an IOException, so a hash failure passes the catch
                // below unchanged.
                if (await stream.ReadAsync(new byte[1], deadline.Token) != 0 || OrderedRelayContract.Hash(bytes) != block.Sha256)
                    throw new InvalidDataException("relay-block-hash");
            }
            catch (HttpIOException error) when (error.HttpRequestError == HttpRequestError.ResponseEnded)
            {
                throw new RelayPeerInterruptedException(error);
            }
            catch (IOException error)
            {
                throw new InvalidDataException("relay-block-body-incomplete", error);
            }
            // The bytes are released only if control is still current and the envelope is still
            // unexpired after the transfer.
            if (!await current(token) || DateTimeOffset.UtcNow >= DateTimeOffset.Parse(envelope.ExpiresAt))
                throw new RelayControlPendingException();
            return bytes;
        }
    }

    /// <summary>
    /// Completing on headers lets the body be streamed under the per-attempt deadline.
    /// </summary>
    private static async Task<HttpResponseMessage> SendAsync(HttpClient http, HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            return await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException error) when (IsTlsFailure(error))
        {
            // Preserve temporal retry for ordinary relay/availability failures, but recognise
            // an asserted source whose published certificate no longer matches the signed pin.
            throw new UnauthorizedAccessException("relay-peer-tls-rejected", error);
        }
    }

    /// <summary>
    /// A TLS handshake rejection may be wrapped at any depth, so the whole inner-exception chain is
    /// searched.
    /// </summary>
    private static bool IsTlsFailure(Exception? error)
    {
        for (; error is not null; error = error.InnerException)
            if (error is AuthenticationException) return true;
        return false;
    }
}
