/*
 * Polls a central HTTP relay control endpoint and keeps downloaded relay blocks durably on disk.
 * RelayControlClient posts to fixed relay paths, treats 204 No Content as "nothing available", and
 * funnels every reply through ReadAsync, which caps the body size before JSON parsing.
 * ReadOriginBlockAsync fetches one manifest block straight from the origin, checking the transfer
 * grant state before and after the download and checking the block's length and hash.
 * RelayDurableBlocks pairs a partial block file with a JSON ledger of committed indexes; after
 * reopening, ledger entries must be re-verified before new commits are accepted, and one semaphore
 * serializes all access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VELVEVIO.Shared.Updates;

namespace TorvaRix.EtcEngine;
// Outbound poll-only relay protocol.
public sealed class RelayControlClient : IRelayControlPlane
{
    private readonly HttpClient _client;
    private readonly Action<HttpClient>? _beforeRequest;
    private const string Prefix = "/api/v1/etc-agent/relay/";
    /// <summary>
    /// The optional callback receives the shared client before each request made by the instance
    /// methods; the static ReadOriginBlockAsync does not call it.
    /// </summary>
    public RelayControlClient(HttpClient central, Action<HttpClient>? beforeRequest = null) { _client = central; _beforeRequest = beforeRequest; }
    public async Task<RelaySignedEnvelope[]?> DiscoverMembersAsync(CancellationToken token)
    {
        _beforeRequest?.Invoke(_client);
        using var response = await _client.PostAsync(Prefix + "member-discovery-poll", null, token);
        // A 204 reply means no member envelopes and yields null; any other status goes to
        // ReadAsync, which throws on non-success codes.
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        var reply = await ReadAsync<RelayMemberReply>(response, token, 8 * 1024 * 1024);
        // A reply is accepted only with schema version 1, the contract protocol and at most 64
        // items, and its body may be up to 8 MiB.
        if (reply.SchemaVersion != 1 || reply.Protocol != OrderedRelayContract.Protocol || reply.Items.Length > 64) throw new InvalidDataException("relay-member-reply");
        return reply.Items;
    }
    public async Task<RelaySignedEnvelope[]> BootstrapAsync(CancellationToken token)
    {
        _beforeRequest?.Invoke(_client);
        using var response = await _client.PostAsync(Prefix + "source-bootstrap-poll", null, token);
        // Unlike discovery, an empty bootstrap poll yields an empty array rather than null;
        // replies are capped at 32 items and 4 MiB.
        if (response.StatusCode == HttpStatusCode.NoContent) return Array.Empty<RelaySignedEnvelope>();
        var reply = await ReadAsync<RelayBootstrapReply>(response, token, 4 * 1024 * 1024);
        if (reply.SchemaVersion != 1 || reply.Protocol != OrderedRelayContract.Protocol || reply.Items.Length > 32) throw new InvalidDataException("relay-bootstrap-reply");
        return reply.Items;
    }
    public async Task<RelaySignedEnvelope?> PollAsync(CancellationToken token)
    {
        _beforeRequest?.Invoke(_client);
        using var response = await _client.PostAsync(Prefix + "prefetch-poll", null, token);
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        // No limit is passed here, so a single envelope is held to the default 128 KiB.
        return await ReadAsync<RelaySignedEnvelope>(response, token);
    }
    public async Task<RelaySourceState> StateAsync(VerifiedRelay relay, bool sourceSelf, CancellationToken token)
    {
        _beforeRequest?.Invoke(_client);
        var e = relay.Envelope;
        // Only the envelope's session id and source device id form the path; the device id is
        // URL-escaped and the session id is inserted as it is.
        using var response = await _client.GetAsync(Prefix + $"sessions/{e.RelaySessionId}/sources/{Uri.EscapeDataString(e.Source.DeviceId)}/status", token);
        return await ReadAsync<RelaySourceState>(response, token);
    }
    public async Task<RelayReportAck> ReportAsync(string session, RelaySourceReport report, CancellationToken token)
    {
        _beforeRequest?.Invoke(_client);
        using var response = await _client.PostAsJsonAsync(Prefix + $"sessions/{session}/source-reports", report, OrderedRelayContract.Json, token);
        return await ReadAsync<RelayReportAck>(response, token);
    }
    /// <summary>
    /// Throws on a non-success status, then copies the body into memory in 8 KiB chunks and passes
    /// the same limit on to the parser.
    /// </summary>
    internal static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct, int limit = 128 * 1024)
    {
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var data = new MemoryStream();
        var buffer = new byte[8192]; int read;
        // The check runs before each write, so a body of exactly limit bytes passes; with the
        // default 131072, sixteen full chunks fill the limit and any further byte throws.
        while ((read = await stream.ReadAsync(buffer, ct)) > 0) { if (data.Length + read > limit) throw new InvalidDataException("relay-control-response-limit"); data.Write(buffer, 0, read); }
        return OrderedRelayContract.Parse<T>(data.ToArray(), limit);
    }
    /// <summary>Origin-selected operation GET for one verified manifest block. The grant state
    /// is checked as current before and after the block is read.</summary>
    public static async Task<byte[]> ReadOriginBlockAsync(HttpClient central, VerifiedRelayBootstrap verified, int index, CancellationToken ct)
    {
        var b = verified.Bootstrap;
        var p = b.OriginTransferPlan;
        var source = b.Source;
        // A cache-only bootstrap may never fetch from the origin.
        if (b.CacheOnly) throw new UnauthorizedAccessException("relay-bootstrap-cache-only-no-origin-get");
        if (index < 0 || index >= verified.Manifest.Blocks.Count) throw new InvalidDataException("relay-origin-index");
        // Re-check the same state around every single block download.
        var stateUri = $"/api/v1/etc-agent/commands/{Uri.EscapeDataString(source.CommandId)}/transfer-grants/{Uri.EscapeDataString(b.SourceGrantId)}/state";
        // The grant counts as current only if its schema, operation, attempt (the bootstrap's
        // origin attempt id, else the source's), approval reference and expiry match. Its revision
        // must not be older than the plan's, it must be active, the server's observed time must
        // lie within 15 seconds of local UTC, and the bootstrap must not have expired. A state
        // observed 20 seconds ago is rejected.
        async Task CurrentAsync()
        {
            using var response = await central.GetAsync(stateUri, ct);
            var state = await ReadAsync<UtilityTransferState>(response, ct);
            if (state.SchemaVersion != 1 || state.OperationId != source.CommandId ||
                state.RegisteredAttemptId != (b.OriginTransferAttemptId ?? source.TransferAttemptId) ||
                state.ApprovalReference != b.SourceGrantId || state.StateRevision < p.StateRevision ||
                !state.Active || state.ExpiresAt != p.ExpiresAt || !DateTimeOffset.TryParse(state.ServerObservedAt, out var observed) ||
                Math.Abs((DateTimeOffset.UtcNow - observed).TotalSeconds) > 15 || DateTimeOffset.UtcNow >= DateTimeOffset.Parse(b.ExpiresAt))
                throw new UnauthorizedAccessException("relay-origin-grant-not-current");
        }
        await CurrentAsync();
        var block = verified.Manifest.Blocks[index];
        // Reading only the headers first lets the status, length and Location checks reject a
        // reply before its body is consumed.
        using var reply = await central.GetAsync(p.BlockUrls[index], HttpCompletionOption.ResponseHeadersRead, ct);
        // HTTP 425 becomes RelayNotReadyException, separate from the authorization failures below.
        if ((int)reply.StatusCode == 425) throw new RelayNotReadyException();
        // Only a plain 200 whose Content-Length equals the manifest block length and that carries
        // no Location header is accepted.
        if (reply.StatusCode != HttpStatusCode.OK || reply.Content.Headers.ContentLength != block.Length || reply.Headers.Location != null) throw new UnauthorizedAccessException("relay-origin-block-response");
        using var stream = await reply.Content.ReadAsStreamAsync(ct);
        var bytes = new byte[block.Length];
        // Exactly the block length is read, then one more byte is tried; surplus data or a SHA-256
        // mismatch is an integrity error, while a stream that ends early raises an IOException
        // that is reported as incomplete.
        try { await stream.ReadExactlyAsync(bytes, ct); var extra = new byte[1]; if (await stream.ReadAsync(extra, ct) != 0 || OrderedRelayContract.Hash(bytes) != block.Sha256) throw new InvalidDataException("relay-origin-block-integrity"); }
        catch (IOException e) { throw new InvalidDataException("relay-origin-block-incomplete", e); }
        // A second check makes sure the grant did not lapse during the download; if it did, the
        // bytes are not returned.
        await CurrentAsync();
        return bytes;
    }
}
// A crash between data flush and ledger replacement can only leave extra hash-proven bytes;
// the ledger is authoritative.
static class RelayPersistence
{
    /// <summary>
    /// Access-denied errors are turned into IOException, so callers handle every failed record
    /// write as an I/O failure.
    /// </summary>
    internal static void AtomicWrite(string path, byte[] bytes)
    {
        try { SettingsStore.AtomicWrite(path, bytes); }
        catch (UnauthorizedAccessException e) { throw new IOException("relay-record-write-unavailable", e); }
    }
}
/// <summary>
/// Holds the blocks of one manifest in a file and records committed indexes in a ledger; only
/// indexes in the ready set are served.
/// </summary>
public sealed class RelayDurableBlocks : IDisposable
{
    private readonly VELVEVIO.Shared.Updates.Blocks.VerifiedBlockFile file;
    private readonly VELVEVIO.Shared.Updates.Blocks.BlockManifest manifest;
    /// <summary>
    /// Indexes that were verified and may be served; being sorted, snapshots and ledger contents
    /// come out in ascending order.
    /// </summary>
    private readonly SortedSet<int> ready = new();
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly string ledger;
    /// <summary>
    /// Indexes read from the ledger, with restoreIndex counting how many of them have been
    /// re-verified so far.
    /// </summary>
    private int[] restoreIndexes = Array.Empty<int>();
    private int restoreIndex;
    /// <summary>
    /// Collects restored block bytes, used only when the ledger lists every block, to check the
    /// whole-file hash.
    /// </summary>
    private readonly System.Security.Cryptography.IncrementalHash restoreHash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
    public RelayDurableBlocks(string directory, VELVEVIO.Shared.Updates.Blocks.BlockManifest manifest, CancellationToken restoreCancellation = default, bool deferValidation = false)
    {
        // Validates the manifest, then uses a copy whose Blocks are a fresh array.
        manifest.Validate(); manifest = manifest with { Blocks = manifest.Blocks.ToArray() };
        ManualUtilityUpdate.CheckPath(directory); Directory.CreateDirectory(directory);
        Path = System.IO.Path.Combine(directory, "blocks.partial"); ledger = System.IO.Path.Combine(directory, "durable.json");
        ManualUtilityUpdate.CheckPath(Path); ManualUtilityUpdate.CheckPath(ledger);
        this.manifest = manifest;
        // A ledger without its payload file is rejected; a payload without a ledger is opened with
        // no blocks ready.
        if (File.Exists(ledger) && !File.Exists(Path)) throw new InvalidDataException("relay-ledger-payload-missing");
        // An existing payload file that is sparse, a reparse point or compressed is refused.
        if (File.Exists(Path) && (File.GetAttributes(Path) & (FileAttributes.SparseFile | FileAttributes.ReparsePoint | FileAttributes.Compressed)) != 0) throw new IOException("relay-unsafe-file");
        file = new VELVEVIO.Shared.Updates.Blocks.VerifiedBlockFile(Path, manifest);
        try
        {
            if (File.Exists(ledger))
            {
                var state = OrderedRelayContract.ReadFile<Ledger>(ledger, 1024 * 1024);
                // The ledger is tied to this manifest by the hash of its JSON form, so a ledger
                // written for another manifest is rejected.
                if (state.ManifestSha256 != OrderedRelayContract.Hash(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(manifest, OrderedRelayContract.Json))) throw new InvalidDataException("relay-ledger-layout");
                // Indexes must be in range and strictly ascending: [1,3,3] differs from its
                // distinct sorted form [1,3] and is rejected.
                if (state.Indexes.Any(index => index < 0 || index >= manifest.Blocks.Count) || !state.Indexes.SequenceEqual(state.Indexes.Distinct().Order()))
                    throw new InvalidDataException("relay-ledger-index");
                restoreIndexes = state.Indexes;
                // With deferValidation the caller must call VerifyRestoreBatchAsync until
                // RestoreComplete is true, otherwise CommitAsync throws.
                if (!deferValidation) VerifyRestoreBatchAsync(int.MaxValue, restoreCancellation).GetAwaiter().GetResult();
            }
        }
        catch { file.Dispose(); throw; }
    }
    public string Path { get; }
    public bool WholeHashVerified { get; private set; }
    /// <summary>
    /// Also true when there was no ledger, since both values are then zero.
    /// </summary>
    public bool RestoreComplete => restoreIndex == restoreIndexes.Length;
    // Bounded restore phase: verifies at most maximumBlocks cached blocks per call so that
    // progress carries across cancellation and repeated calls.
    public async Task VerifyRestoreBatchAsync(int maximumBlocks, CancellationToken token)
    {
        if (maximumBlocks < 1) throw new ArgumentOutOfRangeException(nameof(maximumBlocks));
        await gate.WaitAsync(token);
        try
        {
            var processed = 0;
            // Re-read every remaining ledger entry; a dropped/corrupt block must never
            // become advertised.
            while (processed < maximumBlocks && restoreIndex < restoreIndexes.Length)
            {
                token.ThrowIfCancellationRequested();
                var index = restoreIndexes[restoreIndex]; var bytes = new byte[manifest.Blocks[index].Length];
                if (!await file.ReadVerifiedAsync(index, bytes, token)) throw new InvalidDataException("relay-reopen-hash");
                // Ledger indexes are ascending, so a full ledger feeds the hash in block order
                // 0..n-1, the same order as the whole file.
                if (restoreIndexes.Length == manifest.Blocks.Count) restoreHash.AppendData(bytes);
                ready.Add(index); restoreIndex++; processed++;
            }
            // A partial ledger never sets WholeHashVerified here; that waits until CommitAsync
            // fills the last block.
            if (RestoreComplete && restoreIndexes.Length == manifest.Blocks.Count && !WholeHashVerified)
            {
                if (Convert.ToHexString(restoreHash.GetHashAndReset()) != manifest.Sha256) throw new InvalidDataException("relay-reopen-whole-hash");
                WholeHashVerified = true;
            }
        }
        finally { gate.Release(); }
    }
    public async Task CommitAsync(int index, byte[] bytes, CancellationToken token)
    {
        await gate.WaitAsync(token);
        try
        {
            if (index < 0 || index >= manifest.Blocks.Count) throw new InvalidDataException("relay-block-index");
            // Committing before the restore finishes would write a ledger from the ready set alone
            // and drop ledger entries not yet verified.
            if (!RestoreComplete) throw new IOException("relay-cache-revalidation-pending");
            await file.WriteVerifiedAsync(index, bytes, token);
            // The ledger is replaced before the index joins the ready set, so if the write fails
            // the block is kept on disk but never served.
            var next = ready.Append(index).Distinct().Order().ToArray();
            RelayPersistence.AtomicWrite(ledger, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new Ledger(OrderedRelayContract.Hash(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(manifest, OrderedRelayContract.Json)), next), OrderedRelayContract.Json));
            ready.Add(index);
            // When the last missing block arrives, the whole file is verified once.
            if (ready.Count == manifest.Blocks.Count) { await file.VerifyCompleteAsync(token); WholeHashVerified = true; }
        }
        finally { gate.Release(); }
    }
    public async Task<byte[]?> ReadAsync(int index, CancellationToken token)
    {
        await gate.WaitAsync(token);
        try
        {
            if (index < 0 || index >= manifest.Blocks.Count) throw new InvalidDataException("relay-block-index");
            // A block that is not ready yields null; a ready block is re-hashed on every read.
            if (!ready.Contains(index)) return null;
            var bytes = new byte[manifest.Blocks[index].Length];
            if (!await file.ReadVerifiedAsync(index, bytes, token)) throw new InvalidDataException("relay-provider-hash");
            return bytes;
        }
        finally { gate.Release(); }
    }
    public async Task<int[]> SnapshotAsync(CancellationToken token)
    { await gate.WaitAsync(token); try { return ready.ToArray(); } finally { gate.Release(); } }
    public async Task RevalidateAsync(CancellationToken token)
    {
        await gate.WaitAsync(token);
        // Every ready block must still hash correctly; a complete cache is also
        // checked as a whole.
        try
        {
            // Any ready block that no longer hashes correctly aborts the check with an exception.
            foreach (var index in ready) { var bytes = new byte[manifest.Blocks[index].Length]; if (!await file.ReadVerifiedAsync(index, bytes, token)) throw new InvalidDataException("relay-report-revalidation-hash"); }
            if (ready.Count == manifest.Blocks.Count) await file.VerifyCompleteAsync(token);
        }
        finally { gate.Release(); }
    }
    public void Dispose() { file.Dispose(); restoreHash.Dispose(); gate.Dispose(); }
    private sealed record Ledger(string ManifestSha256, int[] Indexes);
}
/// <summary>
/// Each of these IOException subclasses carries a fixed message so callers can tell these cases
/// apart by type.
/// </summary>
public sealed class RelayNotReadyException : IOException { public RelayNotReadyException() : base("relay-source-not-ready") { } }
public sealed class RelayControlPendingException : IOException { public RelayControlPendingException() : base("relay-control-pending") { } }
public sealed class RelayPeerInterruptedException : IOException { public RelayPeerInterruptedException(Exception inner) : base("relay-peer-transport-interrupted", inner) { } }
