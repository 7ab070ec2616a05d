/*
 * Receives a signed streaming transfer into a staging file and accepts records strictly in chain
 * order. Each record must carry the grant digest, the digest of the previous record's payload, the
 * next index and the current offset. A block is either written from supplied bytes or reused when
 * the bytes already staged hash correctly. A final Complete record is checked against the SHA-256
 * of the whole file before a receipt is returned. One semaphore serializes all three entry points
 * because they share the file position and the chain fields, and each step rechecks expiry and the
 * caller's admission callback before and after its work.
 */
using System.Security.Cryptography;
using VELVEVIO.Shared.Updates.Relay.Http;

namespace VELVEVIO.Shared.Updates.Blocks;

/// <summary>
/// FinalRecordSha256 is the digest of the Complete record's payload, and BlockCount is the number
/// of blocks committed.
/// </summary>
public sealed record StreamingTransferReceipt(string ProductId, string OperationId, string ApprovalReference, string SourceGeneration, string GrantSha256, string FinalRecordSha256, long Length, int BlockCount, string WholeSha256);

public sealed class StreamingBlockReceiver : IAsyncDisposable
{
    private readonly FileStream file;
    private readonly StreamingTransferGrant grant;
    private readonly string grantHash;
    private readonly Func<ReadOnlyMemory<byte>, ReadOnlyMemory<byte>, bool> verify;
    private readonly Func<CancellationToken, ValueTask> requireReceiveAdmission;
    private readonly TimeProvider time;
    /// <summary>
    /// A single-slot lock; every public operation holds it while it uses the file position or the
    /// chain fields.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// Starts as the grant digest, so block 0 must chain to the grant; after that it is the digest
    /// of the last committed record's payload.
    /// </summary>
    private string previous;
    /// <summary>
    /// next is the index expected next, and offset is the byte position where that block must
    /// start.
    /// </summary>
    private int next;
    private long offset;
    private bool completed;
    public bool IsComplete => completed;
    public int VerifiedBlockCount => next;

    public StreamingBlockReceiver(string stagingPath, SignedStreamingRecord signedGrant, StreamingExpectedIdentity expected, Func<ReadOnlyMemory<byte>, ReadOnlyMemory<byte>, bool> existingVerifier, Func<CancellationToken, ValueTask> requireCurrentReceiveAdmission, TimeProvider? timeProvider = null)
    {
        verify = existingVerifier;
        requireReceiveAdmission = requireCurrentReceiveAdmission ?? throw new ArgumentNullException(nameof(requireCurrentReceiveAdmission));
        time = timeProvider ?? TimeProvider.System;
        var snapshot = StreamingTransferRecords.Snapshot(signedGrant);
        // The grant is verified against the expected identity at the current time before any file
        // is opened.
        grant = StreamingTransferRecords.VerifyGrant(snapshot, expected, verify, time.GetUtcNow());
        grantHash = previous = StreamingTransferRecords.Digest(snapshot.Payload.AsSpan());
        // OpenOrCreate lets a resumed transfer reopen an existing staging file; FileShare.Read
        // lets others read the file but not write to it.
        file = new(stagingPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 64 * 1024, useAsync: true);
        try
        {
            // An empty file is sized to the grant length at once, so blocks can be written at
            // their offsets. A non-empty file of any other length is refused instead of being
            // truncated. On failure the stream is disposed here because no instance is returned to
            // own it.
            if (file.Length == 0) file.SetLength(grant.Length);
            else if (file.Length != grant.Length) throw new InvalidDataException("streaming-existing-length-conflict");
        }
        catch { file.Dispose(); throw; }
    }

    /// <summary>
    /// Expiry is checked both before and after the admission callback, because the grant can expire
    /// while the callback is awaited.
    /// </summary>
    private async ValueTask RequireLiveAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (time.GetUtcNow() >= grant.ExpiresAt) throw new UnauthorizedAccessException("streaming-approval-expired");
        await requireReceiveAdmission(token).ConfigureAwait(false);
        if (time.GetUtcNow() >= grant.ExpiresAt) throw new UnauthorizedAccessException("streaming-approval-expired");
    }

    private StreamingTransferRecord Validate(SignedStreamingRecord signed, StreamingRecordKind kind)
    {
        var record = StreamingTransferRecords.Verify<StreamingTransferRecord>("record", signed, verify);
        // Validate changes no state. A record must match the chain exactly, and once the transfer
        // is completed every later record is rejected.
        if (completed || record.SchemaVersion != 1 || record.Kind != kind || record.GrantSha256 != grantHash || record.PreviousRecordSha256 != previous || record.Index != next || record.Offset != offset) throw new UnauthorizedAccessException("streaming-record-chain-rejected");
        if (kind == StreamingRecordKind.Block)
        {
            // With BlockBytes 4096 and Length 10000, the blocks at offsets 0 and 4096 must be 4096
            // bytes long and the block at 8192 must be 1808 bytes.
            if (offset >= grant.Length || record.Length != Math.Min(grant.BlockBytes, grant.Length - offset) || record.BlockCount != 0 || record.WholeSha256 is not null) throw new InvalidDataException("streaming-block-layout-rejected");
            BlockManifest.Hash(record.BlockSha256);
        }
        else
        {
            // For the same example, the Complete record must sit at offset 10000 with length 0 and
            // BlockCount 3.
            if (offset != grant.Length || record.Length != 0 || record.BlockCount != next || record.BlockSha256 is not null) throw new InvalidDataException("streaming-final-coverage-rejected");
            BlockManifest.Hash(record.WholeSha256);
        }
        return record;
    }

    /// <summary>
    /// Commit runs only after the data is flushed and liveness is rechecked, so any earlier failure
    /// leaves the chain at the prior block and the same record can be tried again.
    /// </summary>
    private void Commit(StreamingTransferRecord record, SignedStreamingRecord signed)
    {
        offset += record.Length;
        next++;
        previous = StreamingTransferRecords.Digest(signed.Payload.AsSpan());
    }

    public async Task AcceptBlockAsync(SignedStreamingRecord signed, ReadOnlyMemory<byte> bytes, Func<SignedStreamingRecord, ReadOnlyMemory<byte>, CancellationToken, Task>? onDurableBlock = null, CancellationToken token = default)
    {
        // The snapshot is taken before waiting on the lock, and validation, commit and the
        // callback all use that snapshot instead of the caller's object.
        var snapshot = StreamingTransferRecords.Snapshot(signed);
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await RequireLiveAsync(token).ConfigureAwait(false);
            var record = Validate(snapshot, StreamingRecordKind.Block);
            if (bytes.Length != record.Length || StreamingTransferRecords.Digest(bytes.Span) != record.BlockSha256) throw new InvalidDataException("streaming-block-hash-mismatch");
            file.Position = record.Offset;
            await file.WriteAsync(bytes, token).ConfigureAwait(false);
            // Flush(true) forces the block to disk before it is counted as committed.
            file.Flush(true);
            await RequireLiveAsync(token).ConfigureAwait(false);
            Commit(record, snapshot);
        }
        finally { gate.Release(); }
        // The callback runs outside the lock after commit, so if it throws, the block stays
        // committed.
        if (onDurableBlock is not null) await onDurableBlock(snapshot, bytes, token).ConfigureAwait(false);
    }

    public async Task<bool> TryReuseBlockAsync(SignedStreamingRecord signed, CancellationToken token = default)
    {
        var snapshot = StreamingTransferRecords.Snapshot(signed);
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await RequireLiveAsync(token).ConfigureAwait(false);
            var record = Validate(snapshot, StreamingRecordKind.Block);
            file.Position = record.Offset;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // The scratch buffer is at most 64 KiB, so a 4096-byte block is hashed in a single
            // read.
            var scratch = new byte[Math.Min(64 * 1024, record.Length)];
            var remaining = record.Length;
            while (remaining > 0)
            {
                var count = Math.Min(scratch.Length, remaining);
                await file.ReadExactlyAsync(scratch.AsMemory(0, count), token).ConfigureAwait(false);
                hash.AppendData(scratch, 0, count);
                remaining -= count;
            }
            // The comparison is ordinal against uppercase hex. A mismatch returns false without
            // committing and leaves the chain unchanged.
            if (Convert.ToHexString(hash.GetHashAndReset()) != record.BlockSha256) return false;
            await RequireLiveAsync(token).ConfigureAwait(false);
            file.Flush(true);
            Commit(record, snapshot);
            return true;
        }
        finally { gate.Release(); }
    }

    public async Task<StreamingTransferReceipt> CompleteAsync(SignedStreamingRecord final, CancellationToken token = default)
    {
        var snapshot = StreamingTransferRecords.Snapshot(final);
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await RequireLiveAsync(token).ConfigureAwait(false);
            var record = Validate(snapshot, StreamingRecordKind.Complete);
            file.Flush(true);
            file.Position = 0;
            // The whole file is hashed from position 0, reused blocks included. Because the
            // comparison is ordinal, WholeSha256 must be uppercase hex to match.
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(file, token).ConfigureAwait(false));
            if (actual != record.WholeSha256) throw new InvalidDataException("streaming-whole-hash-mismatch");
            await RequireLiveAsync(token).ConfigureAwait(false);
            // completed is set only after the hash matches and liveness holds; from then on
            // Validate rejects every further record.
            completed = true;
            return new StreamingTransferReceipt(grant.ProductId, grant.OperationId, grant.ApprovalReference, grant.SourceGeneration, grantHash, StreamingTransferRecords.Digest(snapshot.Payload.AsSpan()), grant.Length, next, actual);
        }
        finally { gate.Release(); }
    }

    public async ValueTask DisposeAsync() { await file.DisposeAsync().ConfigureAwait(false); gate.Dispose(); }
}
