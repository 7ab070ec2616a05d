/*
 * Hands out fixed-size byte buffers through disposable leases: a semaphore caps how many are
 * leased at once, and a locked stack keeps returned buffers for reuse, allocating only when the
 * stack is empty.
 */
namespace VELVEVIO.Shared.Updates.Relay.Http;

/// <summary>
/// A bounded pool of block-sized buffers. RentAsync waits while every buffer is leased, a disposed
/// lease hands its buffer back, and TrimIdle frees the buffers that nobody holds.
/// </summary>
public sealed class AdaptiveTransferBuffers
{
    private readonly SemaphoreSlim available;
    private readonly Stack<byte[]> idle = new();
    private readonly object gate = new();

    public AdaptiveTransferBuffers(int bufferBytes, int maximumBuffers = 2)
    {
        if (bufferBytes <= 0) throw new ArgumentOutOfRangeException(nameof(bufferBytes));
        if (maximumBuffers <= 0) throw new ArgumentOutOfRangeException(nameof(maximumBuffers));
        BufferBytes = bufferBytes;
        // Initial and maximum counts match, so with the default 2 a third RentAsync waits until a
        // lease is disposed.
        available = new SemaphoreSlim(maximumBuffers, maximumBuffers);
    }

    public int BufferBytes { get; }

    public async ValueTask<Lease> RentAsync(CancellationToken token)
    {
        await available.WaitAsync(token).ConfigureAwait(false);
        byte[]? buffer;
        lock (gate) buffer = idle.Count > 0 ? idle.Pop() : null;
        return new Lease(this, buffer ?? new byte[BufferBytes]);
    }

    public void TrimIdle() { lock (gate) idle.Clear(); }

    private void Return(byte[] buffer)
    {
        lock (gate) idle.Push(buffer);
        // Pushing before Release means a waiter woken by this slot finds the buffer idle.
        available.Release();
    }

    public sealed class Lease : IDisposable
    {
        private AdaptiveTransferBuffers? owner;
        private readonly byte[] buffer;
        internal Lease(AdaptiveTransferBuffers owner, byte[] buffer) { this.owner = owner; this.buffer = buffer; }
        public Memory<byte> Memory => owner is null ? throw new ObjectDisposedException(nameof(Lease)) : buffer;
        /// <summary>
        /// Exchange clears owner once, so a repeated Dispose cannot release the semaphore twice.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref owner, null)?.Return(buffer);
    }
}
