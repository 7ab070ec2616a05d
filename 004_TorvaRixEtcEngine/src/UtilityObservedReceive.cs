/*
 * Receives one verified block file through VerifiedBlockDownload.ReceiveObservedAsync while
 * recording telemetry. Each stored or reused block and the final whole-file completion are
 * appended as log segments built from the same metric. On failure, a JSON-lines evidence file and
 * its SHA-256 sidecar are written under failureRoot. The emitted flag ties the download's failure
 * callback to the catch block, so evidence is written at most once per call.
 */
using VELVEVIO.Shared.Updates.Blocks;
using VELVEVIO.Shared.Updates.Telemetry;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorvaRix.EtcEngine;

internal static class UtilityObservedReceive
{
    internal static async Task ReceiveAsync(
        UtilityBlockTransport transport,
        BlockManifest manifest,
        VerifiedBlockFile file,
        Func<BlockDescriptor, Uri> route,
        TransferLogEvent metric,
        TransferLogSegments logs,
        TransferObservationContext context,
        string failureRoot,
        Func<int, CancellationToken, Task> durable,
        CancellationToken token)
    {
        context.Validate();
        metric.Validate();
        // All seven identity fields must agree; a mismatch throws before any transfer, so log
        // records copied from metric cannot describe another operation.
        if (context.ProductId != metric.ProductId || context.StoreId != metric.StoreId
            || context.NodeId != metric.NodeId || context.OperationId != metric.OperationId
            || context.AttemptId != metric.AttemptId || context.FileSha256 != metric.FileSha256
            || context.ManifestSha256 != metric.ManifestSha256)
            throw new InvalidDataException("observation-context-conflict");
        // Set by every Failure call, whether it comes from the download or from the catch below.
        var emitted = false;
        // Failure writes take a cross-process owner file. Directory capacity is
        // checked and the evidence file itself is durably flushed before the
        // original error unwinds.
        void Failure(TransferFailureObservation failure)
        {
            // Set before any I/O, so a failed evidence write is not retried by the catch block.
            emitted = true;
            Directory.CreateDirectory(failureRoot);
            // The exclusive share mode serialises evidence writers across processes; the lock is
            // held until Failure returns.
            using var owner = new FileStream(Path.Combine(failureRoot, ".failure-owner"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Take(1001) bounds the enumeration. Writing stops at 1000 existing files or more than
            // 16 MiB (16,777,216 bytes) in total.
            var prior = Directory.EnumerateFiles(failureRoot, "*.jsonl").Take(1001).ToArray();
            if (prior.Length >= 1000 || prior.Sum(p => new FileInfo(p).Length) > 16L * 1024 * 1024)
                throw new IOException("failure-evidence-capacity-hold");
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(failure,
                new JsonSerializerOptions(JsonSerializerDefaults.Web)) + "\n");
            // CreateNew throws if a file with this SampleId already exists, so evidence is never
            // overwritten.
            var temp = Path.Combine(failureRoot, failure.SampleId + ".jsonl");
            using (var w = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { w.Write(bytes); w.Flush(true); }
            using var h = new FileStream(temp + ".sha256", FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // The sidecar holds the uppercase hex SHA-256 of exactly the bytes written above.
            h.Write(Encoding.ASCII.GetBytes(Convert.ToHexString(SHA256.HashData(bytes))));
            h.Flush(true);
        }
        try
        {
            await VerifiedBlockDownload.ReceiveObservedAsync(transport.Client, manifest, file,
                route, context, Failure, durable, token, null, BlockObserved);
            // Logged only after the whole download returns, with a fresh SampleId and timestamp.
            await logs.AppendAsync([metric with { SampleId = Guid.NewGuid().ToString("N"), RecordedAt = DateTimeOffset.UtcNow,
                Phase = TransferLogPhase.ReceiveComplete, ReasonCode = "whole-file-verified" }], token);
        }
        catch (Exception ex)
        {
            // If the download already reported its own failure, the catch writes no second record.
            if (!emitted) try
            {
                Failure(TransferFailureObservations.FromException(context, TransferFailureStage.Receive,
                    ex, token.IsCancellationRequested));
            }
            catch (Exception evidence) { throw new AggregateException("transfer-and-failure-evidence-write-failed", ex, evidence); }
            // A bare rethrow keeps the original exception and stack; a failed evidence write
            // instead wraps both errors.
            throw;
        }
        // Reused blocks report zero payload bytes, while stored blocks report their own length.
        async Task BlockObserved(DurableBlockObservation observation, CancellationToken ct)
            => await logs.AppendAsync([metric with { SampleId = Guid.NewGuid().ToString("N"), RecordedAt = DateTimeOffset.UtcNow,
                Phase = observation.Reused ? TransferLogPhase.Reused : TransferLogPhase.DurableStored,
                ReasonCode = observation.Reused ? "verified-block-reused" : "verified-block-stored",
                PayloadBytes = observation.Reused ? 0 : observation.Length, DurationSeconds = observation.Duration.TotalSeconds,
                BlockIndex = observation.Index, BlockBytes = manifest.BlockBytes }], ct);
    }
}
