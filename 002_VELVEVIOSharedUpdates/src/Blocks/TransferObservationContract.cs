/*
 * Counts outstanding leases under one semaphore. The start delegate runs when the count leaves
 * zero, and the stop delegate runs when the last lease is disposed. If a stop fails, a flag is set
 * that makes every later acquire throw. A separate record checks the identifying fields, hashes
 * and attempt number of a transfer observation.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VELVEVIO.Shared.Updates.Blocks;

public sealed class TransferActivity {
  private readonly Func<CancellationToken, Task> start;
  private readonly Func<Task> stop;
  private readonly SemaphoreSlim gate = new(1);
  /// <summary>
  /// The number of leases not yet disposed; it only changes while the gate is held.
  /// </summary>
  private int count;
  private bool cleanupFailed;

  public TransferActivity(Func<CancellationToken, Task> start, Func<Task> stop) {
    this.start = start;
    this.stop = stop;
  }

  public async Task<IAsyncDisposable> AcquireAsync(CancellationToken token = default) {
    await gate.WaitAsync(token);
    try {
      if (cleanupFailed) throw new InvalidOperationException("transfer-cleanup-reconciliation-required");
      if (count == 0) {
        // Only the acquire that finds no outstanding leases starts the activity.
        try { await start(token); }
        catch (Exception activationError) {
          // A failed start is followed by stop to undo partial activation. The count is not
          // incremented, so the caller gets no lease; if stop also fails, both errors are thrown
          // together and the object is latched.
          try { await stop(); }
          catch (Exception cleanupError) { cleanupFailed = true; throw new AggregateException(activationError, cleanupError); }
          throw;
        }
      }
      count++;
      return new Lease(this);
    } finally {
      gate.Release();
    }
  }

  private async Task ReleaseAsync() {
    await gate.WaitAsync();
    try {
      // If stop throws here, the count has already reached zero and the flag blocks any further
      // acquire.
      if (--count != 0) return;
      try { await stop(); }
      catch {
        cleanupFailed = true;
        throw;
      }
    } finally {
      gate.Release();
    }
  }

  private sealed class Lease(TransferActivity owner) : IAsyncDisposable {
    private TransferActivity? current = owner;
    public async ValueTask DisposeAsync() {
      // Exchanging the owner for null means only the first dispose, even under concurrent calls,
      // releases the lease.
      var owner = Interlocked.Exchange(ref current, null);
      if (owner is not null) await owner.ReleaseAsync();
    }
  }
}

public sealed record TransferObservationContext(string ProductId, string StoreId, string NodeId, string OperationId, string ApprovalReference, string AttemptId, int AttemptNumber, string FileSha256, string ManifestSha256, string SelectedPath) {
  public TransferObservationContext Validate() {
    foreach (var value in new[] { ProductId, StoreId, NodeId, OperationId, ApprovalReference, AttemptId }) {
      if (string.IsNullOrWhiteSpace(value) || value.Length > 256 || value.Any(char.IsControl)) throw new ArgumentException("invalid-observation-context");
    }
    // SelectedPath is checked by TransferFailureObservations.Code rather than by the identifier
    // rules above.
    TransferFailureObservations.Code(SelectedPath);
    if (AttemptNumber is < 1 or > 1_000_000) throw new ArgumentException("invalid-attempt-number");
    BlockManifest.Hash(FileSha256);
    BlockManifest.Hash(ManifestSha256);
    return this;
  }
}
