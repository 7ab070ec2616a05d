/*
 * Downloads a file block by block according to a manifest, reusing blocks the destination already
 * holds and fetching the rest over HTTP. Each fetched block passes a URI approval check before the
 * request and again on the response's URI, must match its descriptor's length exactly, and is
 * handed to the destination for verification and durable writing. Per-block callbacks run after
 * each block, and a whole-file check runs at the end. TransferRetryPolicy supplies bounded
 * exponential backoff for status 425 responses. The observed entry points track a failure stage
 * and reason, which the catch turns into a report for a caller-supplied observer.
 */
namespace VELVEVIO.Shared.Updates.Blocks;

using System.Diagnostics;
using System.Net;

/// <summary>
/// Outcome of one retry evaluation; every declining path in Evaluate returns a zero delay alongside
/// its reason code.
/// </summary>
public sealed record TransferRetryDecision(
    bool Retry,
    TimeSpan Delay,
    string Reason);

public sealed record TransferRetryPolicy(
    int MaximumAttempts,
    TimeSpan MaximumElapsed,
    TimeSpan BaseDelay,
    TimeSpan MaximumDelay,
    double JitterFraction = .2)
{
    /// <summary>
    /// Validates the policy and the observation, sorts out failures that must not be retried, then
    /// returns a capped, jittered exponential delay, or declines if the attempt or time budget
    /// would be used up.
    /// </summary>
    public TransferRetryDecision Evaluate(
        TransferFailureKind failure,
        int attempts,
        TimeSpan elapsed,
        double jitterUnit,
        bool verifiedAlternateSource = false)
    {
        // The policy's own fields are checked here rather than at construction, so a misconfigured
        // policy only throws on its first evaluation.
        if (MaximumAttempts is < 1 or > 100 ||
            MaximumElapsed <= TimeSpan.Zero ||
            MaximumElapsed > TimeSpan.FromDays(1) ||
            BaseDelay < TimeSpan.FromSeconds(1) ||
            MaximumDelay < BaseDelay ||
            MaximumDelay > TimeSpan.FromMinutes(10) ||
            !double.IsFinite(JitterFraction) ||
            JitterFraction is < 0 or > .5 ||
            !Enum.IsDefined(failure) ||
            attempts < 1 ||
            elapsed < TimeSpan.Zero ||
            !double.IsFinite(jitterUnit) ||
            jitterUnit is < 0 or > 1)
            throw new ArgumentException("invalid-retry-policy-or-observation");
        // A hash mismatch with no verified alternate source gets its own hold reason, separate
        // from the generic non-transient hold below.
        if (failure == TransferFailureKind.HashMismatch && !verifiedAlternateSource)
            return new(false, TimeSpan.Zero, "hash-mismatch-hold");
        if (failure is not (TransferFailureKind.Transport or
                TransferFailureKind.SourceNotReady or
                TransferFailureKind.Timeout or
                TransferFailureKind.Throttled or
                TransferFailureKind.ProviderTransient))
            return new(false, TimeSpan.Zero, "non-transient-transfer-hold");
        // attempts counts attempts already made, so with MaximumAttempts 3 the third failed
        // attempt ends retrying.
        if (attempts >= MaximumAttempts || elapsed >= MaximumElapsed)
            return new(false, TimeSpan.Zero, "transfer-retry-budget-exhausted");
        // Doubling per attempt: with BaseDelay 2s and attempts 3 this gives 2 × 2² = 8s, then it
        // is capped at MaximumDelay; the exponent cap of 30 keeps the product bounded.
        double seconds = Math.Min(
            MaximumDelay.TotalSeconds,
            BaseDelay.TotalSeconds *
                Math.Pow(2, Math.Min(attempts - 1, 30)));
        // jitterUnit in [0,1] maps to a factor in [1−J, 1+J]: with J = .2, 8s becomes 6.4s at 0,
        // 8s at .5 and 9.6s at 1, and the result is capped again.
        seconds = Math.Min(
            MaximumDelay.TotalSeconds,
            seconds * (1 + (JitterFraction * (jitterUnit * 2 - 1))));
        TimeSpan delay = TimeSpan.FromSeconds(seconds);
        // A retry is declined when the wait itself would reach the elapsed budget, not only when
        // that budget is already spent.
        return elapsed + delay >= MaximumElapsed
            ? new(false, TimeSpan.Zero, "transfer-retry-deadline-reached")
            : new(true, delay, "bounded-transfer-retry");
    }
}

/// <summary>
/// Duration runs from before the staging read to after the durable write, so it includes any 425
/// retry waits.
/// </summary>
public sealed record DurableBlockObservation(
    int Index,
    int Length,
    bool Reused,
    TimeSpan Duration);

public static class VerifiedBlockDownload
{
    /// <summary>
    /// These overloads pass no context or observer, so failures propagate without being reported;
    /// this one uses the HTTPS-only transport policy and no 425 retry.
    /// </summary>
    public static Task<int> ReceiveAsync(
        HttpClient client,
        BlockManifest manifest,
        VerifiedBlockFile destination,
        Func<BlockDescriptor, Uri> blockUri,
        Func<int, CancellationToken, Task>? onDurableBlock = null,
        CancellationToken token = default,
        TimeSpan? blockTimeout = null,
        Func<DurableBlockObservation, CancellationToken, Task>? observe = null) =>
        ReceiveCoreAsync(client, manifest, destination, blockUri,
            BlockTransportPolicy.HttpsOnly, null, onDurableBlock, token, blockTimeout,
            observe, null, null);

    public static Task<int> ReceiveAsync(
        HttpClient client,
        BlockManifest manifest,
        VerifiedBlockFile destination,
        Func<BlockDescriptor, Uri> blockUri,
        BlockTransportPolicy transportPolicy,
        Func<int, CancellationToken, Task>? onDurableBlock = null,
        CancellationToken token = default,
        TimeSpan? blockTimeout = null,
        Func<DurableBlockObservation, CancellationToken, Task>? observe = null) =>
        ReceiveCoreAsync(client, manifest, destination, blockUri, transportPolicy,
            null, onDurableBlock, token, blockTimeout, observe, null, null);

    public static Task<int> ReceiveAsync(
        HttpClient client,
        BlockManifest manifest,
        VerifiedBlockFile destination,
        Func<BlockDescriptor, Uri> blockUri,
        BlockTransportPolicy transportPolicy,
        TransferRetryPolicy? sourceNotReadyRetryPolicy,
        Func<int, CancellationToken, Task>? onDurableBlock = null,
        CancellationToken token = default,
        TimeSpan? blockTimeout = null,
        Func<DurableBlockObservation, CancellationToken, Task>? observe = null) =>
        ReceiveCoreAsync(client, manifest, destination, blockUri, transportPolicy,
            sourceNotReadyRetryPolicy, onDurableBlock, token, blockTimeout,
            observe, null, null);

    /// <summary>
    /// The context check and the hash-scope check run before ReceiveCoreAsync, so their exceptions
    /// are never passed to the failure observer.
    /// </summary>
    public static Task<int> ReceiveObservedAsync(
        HttpClient client,
        BlockManifest manifest,
        VerifiedBlockFile destination,
        Func<BlockDescriptor, Uri> blockUri,
        TransferObservationContext context,
        Action<TransferFailureObservation> failureObserver,
        Func<int, CancellationToken, Task>? onDurableBlock = null,
        CancellationToken token = default,
        TimeSpan? blockTimeout = null,
        Func<DurableBlockObservation, CancellationToken, Task>? observe = null)
    {
        context.Validate();
        ArgumentNullException.ThrowIfNull(failureObserver);
        // Observations must belong to this manifest's file; hex case differences are tolerated.
        if (!string.Equals(context.FileSha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("observation-file-scope-conflict");
        return ReceiveCoreAsync(client, manifest, destination, blockUri,
            BlockTransportPolicy.HttpsOnly, null, onDurableBlock, token, blockTimeout,
            observe, context, failureObserver);
    }

    public static Task<int> ReceiveObservedAsync(
        HttpClient client,
        BlockManifest manifest,
        VerifiedBlockFile destination,
        Func<BlockDescriptor, Uri> blockUri,
        BlockTransportPolicy transportPolicy,
        TransferObservationContext context,
        Action<TransferFailureObservation> failureObserver,
        Func<int, CancellationToken, Task>? onDurableBlock = null,
        CancellationToken token = default,
        TimeSpan? blockTimeout = null,
        Func<DurableBlockObservation, CancellationToken, Task>? observe = null)
    {
        context.Validate();
        ArgumentNullException.ThrowIfNull(failureObserver);
        if (!string.Equals(context.FileSha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("observation-file-scope-conflict");
        return ReceiveCoreAsync(client, manifest, destination, blockUri, transportPolicy,
            null, onDurableBlock, token, blockTimeout, observe, context, failureObserver);
    }

    public static Task<int> ReceiveObservedAsync(
        HttpClient client,
        BlockManifest manifest,
        VerifiedBlockFile destination,
        Func<BlockDescriptor, Uri> blockUri,
        BlockTransportPolicy transportPolicy,
        TransferRetryPolicy? sourceNotReadyRetryPolicy,
        TransferObservationContext context,
        Action<TransferFailureObservation> failureObserver,
        Func<int, CancellationToken, Task>? onDurableBlock = null,
        CancellationToken token = default,
        TimeSpan? blockTimeout = null,
        Func<DurableBlockObservation, CancellationToken, Task>? observe = null)
    {
        context.Validate();
        ArgumentNullException.ThrowIfNull(failureObserver);
        if (!string.Equals(context.FileSha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("observation-file-scope-conflict");
        return ReceiveCoreAsync(client, manifest, destination, blockUri, transportPolicy,
            sourceNotReadyRetryPolicy, onDurableBlock, token, blockTimeout, observe,
            context, failureObserver);
    }

    /// <summary>
    /// Stage and observedReason are updated ahead of each step so the catch can report where and
    /// why a failure happened.
    /// </summary>
    private static async Task<int> ReceiveCoreAsync(
        HttpClient client,
        BlockManifest manifest,
        VerifiedBlockFile destination,
        Func<BlockDescriptor, Uri> blockUri,
        BlockTransportPolicy transportPolicy,
        TransferRetryPolicy? sourceNotReadyRetryPolicy,
        Func<int, CancellationToken, Task>? onDurableBlock,
        CancellationToken token,
        TimeSpan? blockTimeout,
        Func<DurableBlockObservation, CancellationToken, Task>? observe,
        TransferObservationContext? context,
        Action<TransferFailureObservation>? failureObserver)
    {
        // Starts at Admission so failures in the timeout, layout or argument checks are reported
        // as admission failures.
        TransferFailureStage stage = TransferFailureStage.Admission;
        string? observedReason = null;
        try
        {
            ArgumentNullException.ThrowIfNull(transportPolicy);
            // The timeout defaults to 60s and is enforced per block, covering every attempt and
            // retry wait for that block.
            TimeSpan timeout = blockTimeout ?? TimeSpan.FromSeconds(60);
            if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(10))
                throw new ArgumentOutOfRangeException(nameof(blockTimeout));
            // The layout is checked before the block list is copied, so a caller mutating its
            // array afterward cannot change what is downloaded.
            destination.RequireLayout(manifest);
            // Bind the exact verified layout after this boundary; cannot alias
            // mutable caller descriptors into transport or receipt decisions.
            manifest = manifest with { Blocks = manifest.Blocks.ToArray() };
            // One buffer is reused for every block and sliced to each block's Length.
            byte[] buffer = new byte[manifest.BlockBytes];
            int downloaded = 0;
            foreach (BlockDescriptor block in manifest.Blocks)
            {
                stage = TransferFailureStage.StagingRead;
                // Cleared per block so a reason from an earlier block cannot be attached to a
                // later failure.
                observedReason = null;
                token.ThrowIfCancellationRequested();
                long started = Stopwatch.GetTimestamp();
                // A true result means the block is already present and verified, so no request is
                // made and downloaded is not incremented.
                bool reused = await destination.ReadVerifiedAsync(
                    block.Index, buffer.AsMemory(), token);
                if (!reused)
                {
                    // Linked to the caller's token, so either caller cancellation or this block's
                    // deadline stops the block's I/O.
                    using var bounded =
                        CancellationTokenSource.CreateLinkedTokenSource(token);
                    bounded.CancelAfter(timeout);
                    CancellationToken blockToken = bounded.Token;
                    Uri uri = blockUri(block);
                    stage = TransferFailureStage.Admission;
                    transportPolicy.RequireApproved(uri);
                    int attempts = 0;
                    // Shared across attempts so the retry policy sees total time spent on this
                    // block, not per-request time.
                    long requestStarted = Stopwatch.GetTimestamp();
                    HttpResponseMessage response;
                    while (true)
                    {
                        attempts++;
                        // A fresh request per attempt, because HttpClient refuses to send the same
                        // HttpRequestMessage twice.
                        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                        stage = TransferFailureStage.Connect;
                        response = await client.SendAsync(request,
                            HttpCompletionOption.ResponseHeadersRead, blockToken);
                        // Only 425 with a configured policy loops; any other status leaves the
                        // loop and is judged below.
                        if (response.StatusCode !=
                                (HttpStatusCode)425 ||
                            sourceNotReadyRetryPolicy is null)
                            break;
                        stage = TransferFailureStage.ResponseHeaders;
                        // jitterUnit .5 makes the jitter factor exactly 1, so delays are
                        // deterministic: base 1s gives 1s, 2s, 4s.
                        TransferRetryDecision retry =
                            sourceNotReadyRetryPolicy.Evaluate(
                                TransferFailureKind.SourceNotReady,
                                attempts,
                                Stopwatch.GetElapsedTime(requestStarted),
                                jitterUnit: .5);
                        // When retry is declined the 425 response is kept and then fails the OK
                        // check below.
                        if (!retry.Retry)
                            break;
                        // The rejected response is disposed before waiting so its connection is
                        // not held during the delay.
                        response.Dispose();
                        await Task.Delay(retry.Delay, blockToken);
                    }
                    using (response)
                    {
                        // Rechecks the response's request URI, which differs from uri if the
                        // handler followed a redirect.
                        transportPolicy.RequireApproved(
                            response.RequestMessage?.RequestUri ?? uri);
                        stage = TransferFailureStage.ResponseHeaders;
                        if (response.StatusCode != HttpStatusCode.OK)
                            throw HttpRequestExceptionStatus.Create(
                                "block-response-not-ok",
                                null,
                                response.StatusCode);
                        // The header check is only possible when Content-Length is sent; otherwise
                        // the exact read and trailing-byte probe below enforce the length.
                        if (response.Content.Headers.ContentLength is
                            { } exact && exact != block.Length)
                        {
                            observedReason = "response-length-mismatch";
                            throw new InvalidDataException(
                                "block-response-length-mismatch");
                        }
                        stage = TransferFailureStage.Receive;
                        using (Stream input =
                            await response.Content.ReadAsStreamAsync(blockToken))
                        {
                            // A short body makes ReadExactlyAsync throw EndOfStreamException.
                            await input.ReadExactlyAsync(
                                buffer.AsMemory(0, block.Length), blockToken);
                            // Any byte after the declared length means the body is larger than the
                            // block.
                            byte[] ack = new byte[1];
                            if (await input.ReadAsync(ack, blockToken) != 0)
                            {
                                observedReason = "response-oversized";
                                throw new InvalidDataException(
                                    "oversized-block-response");
                            }
                            stage = TransferFailureStage.BlockVerify;
                            // The callback moves the stage to DurableWrite once verification
                            // passes, so later failures are reported as write failures.
                            await destination.WriteVerifiedObservedAsync(
                                block.Index,
                                buffer.AsMemory(0, block.Length),
                                () => stage = TransferFailureStage.DurableWrite,
                                blockToken);
                        }
                    }
                    downloaded++;
                }
                // Both callbacks get the caller's token rather than blockToken, so they are not
                // bound by the block timeout and also run for reused blocks.
                stage = TransferFailureStage.ObservationWrite;
                if (observe is not null)
                    await observe(new DurableBlockObservation(
                        block.Index, block.Length, reused,
                        Stopwatch.GetElapsedTime(started)), token);
                stage = TransferFailureStage.DurableCallback;
                if (onDurableBlock is not null)
                    await onDurableBlock(block.Index, token);
            }
            // Runs only after every block is durable; the return value counts fetched blocks only,
            // so a fully reused file returns 0.
            stage = TransferFailureStage.WholeVerify;
            await destination.VerifyCompleteAsync(token);
            return downloaded;
        }
        catch (Exception failure) when (failureObserver is not null &&
            context is not null)
        {
            // The filter means failures propagate unreported when no observer is attached. Passing
            // the caller token's state lets a block timeout, which cancels only blockToken, be
            // told apart from caller cancellation.
            TransferFailureObservation observation =
                TransferFailureObservations.FromException(
                    context, stage, failure, token.IsCancellationRequested,
                    observedReason);
            // If the observer itself throws, both exceptions are raised together; otherwise the
            // rethrow below keeps the original stack.
            try { failureObserver(observation); }
            catch (Exception feedbackFailure)
            {
                throw new AggregateException(
                    "transfer-and-failure-observer-failed",
                    failure, feedbackFailure);
            }
            throw;
        }
    }
}
