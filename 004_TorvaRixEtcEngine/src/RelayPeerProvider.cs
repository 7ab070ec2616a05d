/*
 * Serves relay blocks over a raw HTTP/1.1 stream to peers using RelayPeerClient. HandleHttpAsync
 * admits two concurrent requests and reads the header block. It verifies the signed envelope
 * against the trust and ties the session either to a registered Entry or to localIdentity. It then
 * checks the path, the timestamp and nonce, and the recipient's RSA-PSS proof, and records the
 * nonce. The source is confirmed both before and after block storage is read. Missing local blocks
 * yield 425, an unconfirmed source 423, rejected requests 403 and other failures 409. Register
 * binds a session to a node, a manifest hash and a block store once.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using VELVEVIO.Shared.Updates.Blocks;
namespace TorvaRix.EtcEngine;

public sealed class RelayPeerProvider(
    UtilityTransferTrust trust,
    Func<VerifiedRelay, CancellationToken, Task<bool>> confirmSource,
    Func<RelayNode, bool>? localIdentity = null)
{
    private sealed record Entry(RelayNode Node, string ManifestSha256, RelayDurableBlocks Blocks);
    /// <summary>
    /// Keyed by relay session id; read without locking by concurrent requests.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys are "recipientPin:nonce" and values the request's unix time, so a nonce is refused only
    /// for the same recipient.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> nonces = new(StringComparer.Ordinal);
    /// <summary>
    /// At most two requests are in progress at once.
    /// </summary>
    private readonly SemaphoreSlim requests = new(2, 2);

    public void Register(string session, RelayNode node, string manifestSha256, RelayDurableBlocks blocks)
    {
        var added = new Entry(node, manifestSha256, blocks);
        // Registering the same session again succeeds only with a record-equal Entry; any
        // different binding throws.
        if (!entries.TryAdd(session, added) && entries[session] != added) throw new InvalidOperationException("relay-provider-binding-changed");
    }

    public static string BlockPath(RelayEnvelope e, int index)
        => $"/api/v1/etc-relay/sessions/{e.RelaySessionId}/blocks/{index}";
    /// <summary>
    /// Fields are joined by newlines, so client and provider must build identical bytes from
    /// identical strings.
    /// </summary>
    public static byte[] ProofBytes(string path, string envelopeHash, string recipientPin, string timestamp, string nonce)
        => Encoding.UTF8.GetBytes($"su-ordered-relay-peer-v1\nGET\n{path}\n{envelopeHash}\n{recipientPin}\n{timestamp}\n{nonce}");

    public async Task HandleHttpAsync(Stream stream, byte[] prefix, CancellationToken stop)
    {
        // A zero timeout never waits, so a third concurrent request gets 503 at once; the slot is
        // not taken, so nothing is released.
        if (!await requests.WaitAsync(0, stop)) { await Reply(stream, 503, [], stop); return; }
        try
        {
            var status = 0;
            try
            {
                // The prefix holds bytes already read by the caller; reading one byte at a time
                // stops exactly at CRLFCRLF without consuming anything beyond it.
                var bytes = new List<byte>(prefix);
                var one = new byte[1];
                while (bytes.Count < 131072)
                {
                    if (bytes.Count >= 4 && bytes.TakeLast(4).SequenceEqual<byte>([13, 10, 13, 10])) break;
                    if (await stream.ReadAsync(one, stop) == 0) throw new IOException("relay-http-eof");
                    bytes.Add(one[0]);
                }
                if (bytes.Count >= 131072) throw new InvalidDataException("relay-header-limit");
                var lines = Encoding.ASCII.GetString([.. bytes]).Split("\r\n");
                var parts = lines[0].Split(' ');
                // The request line must have exactly three space-separated parts.
                if (parts.Length != 3 || parts[0] != "GET" || parts[2] != "HTTP/1.1") throw new UnauthorizedAccessException("relay-method");
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in lines.Skip(1).Where(s => s.Length > 0))
                {
                    var colon = line.IndexOf(':');
                    // Header names compare case-insensitively, so a repeated name in any case, or
                    // a line with nothing before the colon, is rejected.
                    if (colon <= 0 || !headers.TryAdd(line[..colon], line[(colon + 1)..].Trim())) throw new InvalidDataException("relay-header");
                }
                // Peers issue ordinary temporal GETs and do not receive origin credentials.
                if (headers.ContainsKey("Authorization")
                    || headers.ContainsKey("Transfer-Encoding")
                    || headers.TryGetValue("Content-Length", out var body) && body != "0")
                    throw new UnauthorizedAccessException("relay-peer-bearer-or-body");
                var signed = OrderedRelayContract.Parse<RelaySignedEnvelope>(Convert.FromBase64String(RequiredHeader("X-Relay-Envelope", ref headers)), 100000);
                var verified = OrderedRelayContract.Verify(signed, trust, DateTimeOffset.UtcNow);
                var e = verified.Envelope;
                var expires = DateTimeOffset.Parse(e.ExpiresAt);
                // The edge token cancels at envelope expiry, which bounds source confirmation and
                // the storage read.
                var edgeLifetime = expires - DateTimeOffset.UtcNow;
                if (edgeLifetime <= TimeSpan.Zero) throw new UnauthorizedAccessException("relay-edge-expired");
                using var edge = CancellationTokenSource.CreateLinkedTokenSource(stop);
                edge.CancelAfter(edgeLifetime);
                var edgeToken = edge.Token;
                entries.TryGetValue(e.RelaySessionId, out var local);
                // && binds tighter than ||: a registered entry must match the source node and
                // manifest hash, an unregistered session needs localIdentity to accept the source,
                // and Host must equal the source URL's authority.
                if (local is not null
                        && (local.Node != e.Source || local.ManifestSha256 != e.ManifestSha256)
                    || local is null
                        && (localIdentity is null
                            || !localIdentity(e.Source))
                    || RequiredHeader("Host", ref headers) != new Uri(e.Source.SourceUrl).Authority)
                    throw new UnauthorizedAccessException("relay-provider-identity");
                // The path must round-trip through BlockPath, so "/blocks/03" parses as 3 but
                // fails against "/blocks/3".
                if (!int.TryParse(parts[1].Split('/').Last(), out var index)
                    || parts[1] != BlockPath(e, index)
                    || index < 0 || index >= verified.Manifest.Blocks.Count)
                    throw new UnauthorizedAccessException("relay-block-path");
                var timestamp = RequiredHeader("X-Relay-Time", ref headers);
                var nonce = RequiredHeader("X-Relay-Nonce", ref headers);
                // The timestamp may differ from local time by up to 30 s either way, and the nonce
                // must be 32 hex digits.
                if (!long.TryParse(timestamp, out var unix) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - unix) > 30 || !Guid.TryParseExact(nonce, "N", out _))
                    throw new UnauthorizedAccessException("relay-proof-expired");
                var cert = Convert.FromBase64String(RequiredHeader("X-Relay-Certificate", ref headers));
                if (cert.Length > 8192) throw new UnauthorizedAccessException("relay-certificate-size");
                using var recipient = new X509Certificate2(cert);
                using var rsa = recipient.GetRSAPublicKey();
                // The proof is verified over the path exactly as received, using a pinned,
                // currently valid certificate with an RSA key of at least 2048 bits.
                if (!LocalTls.Matches(e.Recipient.CertificateSha256, recipient)
                    || recipient.NotBefore.ToUniversalTime() > DateTime.UtcNow
                    || recipient.NotAfter.ToUniversalTime() < DateTime.UtcNow
                    || rsa is null || rsa.KeySize < 2048
                    || !rsa.VerifyData(ProofBytes(parts[1], verified.EnvelopeSha256, e.Recipient.CertificateSha256, timestamp, nonce),
                        Convert.FromBase64String(RequiredHeader("X-Relay-Proof", ref headers)),
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                    throw new UnauthorizedAccessException("relay-recipient-proof");
                // Pruning happens first; for unix 1000, entries stamped before 940 are dropped. A
                // full table of 4096 is refused like a replay.
                foreach (var pair in nonces) if (pair.Value < unix - 60) nonces.TryRemove(pair.Key, out _);
                if (nonces.Count >= 4096 || !nonces.TryAdd($"{e.Recipient.CertificateSha256}:{nonce}", unix)) throw new UnauthorizedAccessException("relay-proof-replay");
                // Do not begin any storage read until the source is confirmed.
                if (!await confirmSource(verified, edgeToken).WaitAsync(edgeToken)) { await Reply(stream, 423, [], stop); return; }
                // Without a registered entry there is nothing to read; the resulting 425 makes the
                // client retry.
                var content = local is null ? null : await local.Blocks.ReadAsync(index, edgeToken);
                // Recheck the source condition immediately before releasing any block bytes.
                if (!await confirmSource(verified, edgeToken).WaitAsync(edgeToken)) { await Reply(stream, 423, [], stop); return; }
                edgeToken.ThrowIfCancellationRequested();
                if (DateTimeOffset.UtcNow >= expires) throw new UnauthorizedAccessException("relay-edge-expired-before-send");
                await Reply(stream, content is null ? 425 : 200, content ?? [], edgeToken);
                return;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { throw; }
            catch (OperationCanceledException) { status = 1; }
            catch (UnauthorizedAccessException) { status = 2; }
            catch { status = 3; }
            await Reply(stream, status == 1 ? 403 : status == 2 ? 403 : 409, [], stop);
        }
        finally { requests.Release(); }
    }

    /// <summary>
    /// The exact Content-Length and Connection: close let the client detect trailing or missing
    /// bytes.
    /// </summary>
    private static async Task Reply(Stream s, int status, byte[] content, CancellationToken ct)
    {
        var reason = status switch { 200 => "OK", 425 => "Too Early", 423 => "Locked", 403 => "Forbidden", 503 => "Service Unavailable", _ => "Conflict" };
        await s.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} {reason}\r\nContent-Length: {content.Length}\r\nContent-Type: application/octet-stream\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n"), ct);
        if (content.Length > 0) await s.WriteAsync(content, ct);
        await s.FlushAsync(ct);
    }

    /// <summary>
    /// A missing header surfaces as an authorization failure and therefore answers 403.
    /// </summary>
    private static string RequiredHeader(string name, ref Dictionary<string, string> headers)
        => headers.TryGetValue(name, out var value) ? value : throw new UnauthorizedAccessException("relay-proof-missing");
}
