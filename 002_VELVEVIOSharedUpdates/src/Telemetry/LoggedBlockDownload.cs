/*
 * Wraps the two BlockTransfer receive paths so that each block reported as durable first appends
 * one TransferLogEvent to the log segments and then runs the caller's optional per-block hook.
 * Both methods build that record the same way, from a caller-supplied template record. Reused
 * blocks get phase Reused and zero payload bytes, while newly stored blocks get DurableStored and
 * their own length. The observed variant also passes a failure context and forwards each failure
 * observation to the caller's observer; the plain variant passes only the durable-block callback.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using VELVEVIO.Shared.Updates.Blocks;

namespace VELVEVIO.Shared.Updates.Telemetry;

public static class LoggedBlockDownload
{
    /// <summary>
    /// Receives and durably verifies a manifest, emitting receive/store segments only for durable blocks and
    /// one failure observation for the host's single update-failure owner when complete proof is impossible.
    /// </summary>
    public static async Task<int> ReceiveObservedAsync(
        HttpClient authenticatedClient,
        BlockManifest manifest,
        VerifiedBlockFile destination,
        Func<BlockDescriptor, Uri>? approvedBlockUri,
        TransferLogEvent metricContext,
        TransferLogSegments logs,
        TransferObservationContext failureContext,
        Action<TransferFailureObservation> failureObserver,
        Func<int, CancellationToken, Task>? onDurableBlock = null,
        CancellationToken token = default)
    {
        // Only the telemetry arguments are checked here; the client, manifest and destination are
        // handed to BlockTransfer as given.
        ArgumentNullException.ThrowIfNull(metricContext);
        ArgumentNullException.ThrowIfNull(logs); ArgumentNullException.ThrowIfNull(failureContext);
        ArgumentNullException.ThrowIfNull(failureObserver);
        var failureObserved = false;
        // Runs once per durable block and builds the record with a with expression on
        // metricContext, so every block gets a fresh sample id and UTC timestamp without altering
        // the caller's template.
        async Task OnDurable(DurableBlockObservation observation, CancellationToken cancellation)
        {
            // Worked case: a block with Length 4096 that is stored gives PayloadBytes 4096 and
            // ReasonCode verified-block-stored, while a reused block of the same length gives 0
            // and verified-block-reused; BlockBytes always comes from the manifest, not the
            // observation.
            var metric = metricContext with
            {
                SampleId = Guid.NewGuid().ToString("N"),
                RecordedAt = DateTimeOffset.UtcNow,
                Phase = observation.Reused ? TransferLogPhase.Reused : TransferLogPhase.DurableStored,
                ReasonCode = observation.Reused ? "verified-block-reused" : "verified-block-stored",
                PayloadBytes = observation.Reused ? 0 : observation.Length,
                DurationSeconds = observation.Duration.TotalSeconds,
                BlockIndex = observation.Index,
                BlockBytes = manifest.BlockBytes,
                MeasurementEnvironment = "actual-transfer",
                ResourceMeasurementScope = "receive-verify-store-walltime"
            };
            // The append is awaited before onDurableBlock runs, so the caller's hook only sees
            // blocks whose record was written; if the append throws, the hook for that block does
            // not run.
            await logs.AppendAsync([metric], cancellation);
        }

        // The returned int is whatever BlockTransfer produces; the lambda chains logging and then
        // the optional hook, passing it only the block index.
        return await BlockTransfer.ReceiveObservedAsync(
            authenticatedClient, manifest, destination, approvedBlockUri, token,
            async (observation, cancellation) => { await OnDurable(observation, cancellation); if (onDurableBlock is not null) { await onDurableBlock(observation.Index, cancellation); } },
            observation =>
            {
                failureObserved = true;
                // Each failure observation is handed synchronously to the caller's observer as
                // BlockTransfer reports it.
                failureObserver(observation);
            },
            failureContext);
    }

    /// <summary>
    /// Receives and durably verifies a complete manifest, emitting one sanitized failure record
    /// before rethrowing. It never rollback-commits, resumes, or falls back to another source.
    /// </summary>
    public static async Task<int> ReceiveAsync(
        HttpClient authenticatedClient,
        BlockManifest manifest,
        VerifiedBlockFile destination,
        Func<BlockDescriptor, Uri>? approvedBlockUri,
        TransferLogEvent context,
        TransferLogSegments logs,
        Func<int, CancellationToken, Task>? onDurableBlock = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(logs);
        async Task OnDurable(DurableBlockObservation observation, CancellationToken cancellation)
        {
            // Same record shape as the observed variant, built from context instead of
            // metricContext.
            var metric = context with
            {
                SampleId = Guid.NewGuid().ToString("N"),
                RecordedAt = DateTimeOffset.UtcNow,
                Phase = observation.Reused ? TransferLogPhase.Reused : TransferLogPhase.DurableStored,
                ReasonCode = observation.Reused ? "verified-block-reused" : "verified-block-stored",
                PayloadBytes = observation.Reused ? 0 : observation.Length,
                DurationSeconds = observation.Duration.TotalSeconds,
                BlockIndex = observation.Index,
                BlockBytes = manifest.BlockBytes,
                MeasurementEnvironment = "actual-transfer",
                ResourceMeasurementScope = "receive-verify-store-walltime"
            };
            await logs.AppendAsync([metric], cancellation);
        }

        // No failure observer or failure context is passed on this path, so failures surface only
        // through the awaited call.
        return await BlockTransfer.ReceiveVerifiedAsync(
            authenticatedClient, manifest, destination, approvedBlockUri, token,
            async (observation, cancellation) => { await OnDurable(observation, cancellation); if (onDurableBlock is not null) { await onDurableBlock(observation.Index, cancellation); } });
    }
}
