/*
 * Reads a local file and streams it as a chain of signed block records. A producer task reads
 * fixed-size blocks into rented buffers and signs a record for each one that links to the previous
 * record's digest. It passes each block through a one-slot channel to the loop in TransmitAsync,
 * which calls the send delegate. The producer also builds a whole-file SHA-256 and returns a
 * signed Complete record, which TransmitAsync hands back after every block is sent. Expiry is
 * checked at construction, before each read and send, and before returning.
 */
using System.Security.Cryptography;
using System.Threading.Channels;
using VELVEVIO.Shared.Updates.Relay.Http;

namespace VELVEVIO.Shared.Updates.Blocks;

public sealed class StreamingBlockSource : IAsyncDisposable
{
    private readonly FileStream input;
    private readonly StreamingTransferGrant grant;
    private readonly Func<ReadOnlyMemory<byte>, byte[]> sign;
    private readonly TimeProvider time;
    private readonly SignedStreamingRecord signedGrant;
    /// <summary>
    /// A flag set atomically from 0 to 1, so that only one TransmitAsync call can ever run.
    /// </summary>
    private int started;
    public SignedStreamingRecord SignedGrant => StreamingTransferRecords.Snapshot(signedGrant);
    public long SourceBytesRead { get; private set; }

    public StreamingBlockSource(string path, StreamingTransferGrant approvedGrant, Func<ReadOnlyMemory<byte>, byte[]> existingSigner, TimeProvider? timeProvider = null)
    {
        StreamingTransferRecords.ValidateGrant(approvedGrant);
        // Targets is copied into a new array, so later changes to the caller's collection cannot
        // alter the grant that gets signed.
        grant = approvedGrant with { Targets = approvedGrant.Targets.ToArray() };
        sign = existingSigner;
        time = timeProvider ?? TimeProvider.System;
        RequireLive();
        // FileShare.Read lets other readers open the file but blocks writers while it is open.
        input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        try
        {
            if (input.Length != grant.Length) throw new InvalidDataException("streaming-source-length-conflict");
            signedGrant = StreamingTransferRecords.SignGrant(grant, sign);
        }
        catch { input.Dispose(); throw; }
    }

    private void RequireLive() { if (time.GetUtcNow() >= grant.ExpiresAt) throw new UnauthorizedAccessException("streaming-approval-expired"); }

    public async Task<SignedStreamingRecord> TransmitAsync(AdaptiveTransferBuffers buffers, Func<SignedStreamingRecord, ReadOnlyMemory<byte>, CancellationToken, Task> sendBlock, CancellationToken token = default)
    {
        // The buffer size must equal BlockBytes so that each block fits exactly in one lease.
        if (buffers.BufferBytes != grant.BlockBytes) throw new ArgumentException("streaming-buffer-layout-conflict");
        if (Interlocked.Exchange(ref started, 1) != 0) throw new InvalidOperationException("streaming-source-already-started");
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        // A capacity of 1 with Wait keeps the producer at most one queued block ahead of the
        // sender, which bounds the buffers held at once.
        var queue = Channel.CreateBounded<PendingBlock>(new BoundedChannelOptions(1) { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait });
        var producer = ProduceAsync(queue.Writer, buffers, stop.Token);
        try
        {
            await foreach (var block in queue.Reader.ReadAllAsync(stop.Token).ConfigureAwait(false))
            {
                using (block.Lease)
                { RequireLive(); await sendBlock(block.Record, block.Lease.Memory[..block.Length], stop.Token).ConfigureAwait(false); }
            }
            // Awaiting the producer after the channel drains yields the Complete record, or
            // rethrows the producer's failure.
            var final = await producer.ConfigureAwait(false);
            RequireLive();
            return final;
        }
        finally
        {
            // Cancelling stops a producer that is still running if the loop exited early. Its
            // exception is ignored here because any original error is already propagating, and
            // leases still queued are then returned to the pool.
            stop.Cancel();
            try { await producer.ConfigureAwait(false); } catch { }
            while (queue.Reader.TryRead(out var pending)) pending.Lease.Dispose();
            buffers.TrimIdle();
        }
    }

    private async Task<SignedStreamingRecord> ProduceAsync(ChannelWriter<PendingBlock> writer, AdaptiveTransferBuffers buffers, CancellationToken token)
    {
        using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Uses the same grant digest the receiver computes, so block 0 chains to the signed grant.
        var grantHash = StreamingTransferRecords.Digest(signedGrant.Payload.AsSpan());
        var previous = grantHash;
        long offset = 0;
        var index = 0;
        try
        {
            while (offset < grant.Length)
            {
                token.ThrowIfCancellationRequested();
                RequireLive();
                var lease = await buffers.RentAsync(token).ConfigureAwait(false);
                try
                {
                    // The length is checked again for every block so that a source file whose size
                    // changes during the transfer is detected.
                    if (input.Length != grant.Length) throw new InvalidDataException("streaming-source-changed");
                    // With BlockBytes 4096 and Length 10000, the reads are 4096, 4096 and then
                    // 1808 bytes.
                    var length = (int)Math.Min(grant.BlockBytes, grant.Length - offset);
                    var bytes = lease.Memory[..length];
                    await input.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
                    SourceBytesRead += length;
                    whole.AppendData(bytes.Span);
                    var record = StreamingTransferRecords.SignRecord(new StreamingTransferRecord(1, StreamingRecordKind.Block, grantHash, previous, index, offset, length, StreamingTransferRecords.Digest(bytes.Span), null, 0), sign);
                    previous = StreamingTransferRecords.Digest(record.Payload.AsSpan());
                    await writer.WriteAsync(new PendingBlock(record, lease, length), token).ConfigureAwait(false);
                    // Ownership of the lease passes to the channel here. Setting it to null stops
                    // the finally from disposing a buffer the sender still uses, while a failed
                    // WriteAsync leaves it set so it is disposed.
                    lease = null!;
                    offset += length; index++;
                }
                finally { lease?.Dispose(); }
            }
            if (input.Length != grant.Length) throw new InvalidDataException("streaming-source-changed");
            RequireLive();
            // index equals the number of blocks and offset equals the length. A zero-length grant
            // produces no blocks and a Complete record with index 0.
            var complete = StreamingTransferRecords.SignRecord(new StreamingTransferRecord(1, StreamingRecordKind.Complete, grantHash, previous, index, offset, 0, null, Convert.ToHexString(whole.GetHashAndReset()), index), sign);
            writer.TryComplete();
            return complete;
        }
        catch (Exception ex) { writer.TryComplete(ex); throw; }
    }

    private sealed record PendingBlock(SignedStreamingRecord Record, AdaptiveTransferBuffers.Lease Lease, int Length);
    public ValueTask DisposeAsync() => input.DisposeAsync();
}
