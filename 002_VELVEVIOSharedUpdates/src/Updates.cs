using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VELVEVIO.Shared.Updates;

/// <summary>
/// Bounded foreground improvement without weakening the owner-only implementation contract.
/// The caller still owns the child for its complete wall-clock and interruption lifetime.
/// </summary>
public static class OwnedUpdateWorker
{
    /// <summary>
    /// Both lifetime expiry and caller cancellation end in the same stop path, so the result cannot
    /// tell them apart.
    /// </summary>
    public static async Task<OwnedWorkerResult> RunAsync(
        string installedExecutable,
        IReadOnlyList<string> arguments,
        TimeSpan maximumLifetime,
        CancellationToken token = default,
        Func<Process, CancellationToken, Task>? gracefulStop = null,
        TimeSpan? stopGrace = null)
    {
        string executable = Path.GetFullPath(installedExecutable);
        TimeSpan grace = stopGrace ?? TimeSpan.FromSeconds(5);
        // The original string must be fully qualified; resolving it first does not let a relative
        // path through.
        if (!Path.IsPathFullyQualified(installedExecutable) || !File.Exists(executable) ||
            arguments.Count > 100 || maximumLifetime <= TimeSpan.Zero ||
            maximumLifetime > TimeSpan.FromDays(1) || grace < TimeSpan.Zero || grace > TimeSpan.FromSeconds(30))
        {
            throw new ArgumentException("invalid-owned-worker-job");
        }
        token.ThrowIfCancellationRequested();

        // CreateProcess has a bounded ~32K character command line. Validate the complete worker
        // line before spawning so a valid approved job or large relative path cannot fail late.
        if (arguments.Sum(x => (long)x.Length) > 16000) throw new ArgumentException("worker-command-line-too-long");

        ProcessStartInfo psi = new(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            // Redirect stdin so the child cannot wait on an interactive console prompt.
            RedirectStandardInput = true
        };
        foreach (string value in arguments)
        {
            // Every argument is checked before Process.Start, so a rejected job never spawns a
            // child.
            if (value.Length > 8192) throw new ArgumentException("worker-argument-too-long");
            psi.ArgumentList.Add(value);
        }
        using Process process = Process.Start(psi) ?? throw new IOException("owned-worker-start-failed");

        // Drain both redirected pipes while Exited can fire. Serially reading one pipe to EOF
        // can deadlock a verbose child used by the console-capable worker.
        Task<(string Text, bool Truncated)> output = DrainAsync(process.StandardOutput);
        // These readers keep draining after the size cap, so a chatty child never blocks on a full
        // pipe.
        Task<(string Text, bool Truncated)> error = DrainAsync(process.StandardError);
        using CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        lifetime.CancelAfter(maximumLifetime);
        bool interrupted = false;
        try { await process.WaitForExitAsync(lifetime.Token); }
        catch (OperationCanceledException)
        {
            interrupted = true;
            using CancellationTokenSource deadline = new(grace);
            if (gracefulStop is not null)
            {
                // WaitAsync bounds a callback that ignores its token; any failure falls through to
                // the wait and Kill below.
                try { await gracefulStop(process, deadline.Token).WaitAsync(deadline.Token); }
                catch { /* the bounded fallback below owns child lifetime */ }
            }
            try { await process.WaitForExitAsync(deadline.Token); }
            catch (OperationCanceledException)
            {
                // Kill(true) ends the whole descendant tree, which also releases inherited output
                // pipes.
                if (!process.HasExited) process.Kill(true);
                // If the tree is still alive after five seconds, TimeoutException propagates to
                // the caller.
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
            }
        }
        // A descendant that inherited the output pipes can hold them open after the child exits; a
        // stream still open after the bounded wait is reported as truncated.
        try { await Task.WhenAll(output, error).WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (TimeoutException) { }
        (string Text, bool Truncated) stdout = output.IsCompleted ? await output : (string.Empty, true);
        (string Text, bool Truncated) stderr = error.IsCompleted ? await error : (string.Empty, true);
        // After a kill, ExitCode is whatever the kill produced, so Interrupted is the reliable
        // signal.
        return new(process.ExitCode, interrupted, stdout.Text, stderr.Text, stdout.Truncated, stderr.Truncated);
    }

    private static async Task<(string Text, bool Truncated)> DrainAsync(StreamReader reader)
    {
        StringBuilder text = new();
        char[] buffer = new char[4096];
        bool truncated = false;
        for (int read; (read = await reader.ReadAsync(buffer)) > 0;)
        {
            // Caps each stream at 65536 chars. With 63000 already kept, a 4096-char read keeps
            // 2536 and marks the stream truncated.
            int allowed = Math.Min(read, Math.Max(0, 65536 - text.Length));
            text.Append(buffer, 0, allowed);
            if (allowed != read) truncated = true;
        }
        return (text.ToString(), truncated);
    }
}

public sealed record OwnedWorkerResult(
    int ExitCode,
    bool Interrupted,
    string Output,
    string Error,
    bool OutputTruncated,
    bool ErrorTruncated);

/// <summary>Expected target and the attempt identifier assigned for that epoch.</summary>
public sealed record ExpectedNodeResult(
    StoreUpdateIdentity Identity,
    string NodeId,
    string AttemptId);

/// <summary>
/// Canonical aggregation of accepted required-target receipts. Attempt IDs are explicit,
/// so a local "attempted" status cannot be mistaken for a remote outcome.
/// </summary>
public sealed record StoreUpdateAggregate(
    bool AllRequiredSucceeded,
    int MissingRequired,
    int FailedRequired,
    IReadOnlyList<StoreUpdateNodeResult> Results);

public static class StoreUpdateAggregateProjection
{
    public static StoreUpdateAggregate Project(
        IReadOnlyList<ExpectedNodeResult> required,
        IReadOnlyList<StoreUpdateNodeResult> receipts)
    {
        int requiredCount = required.Count;
        if (requiredCount is < 1 or > 1000 || receipts.Count > 10000) throw new ArgumentException("aggregate-size-limit");
        // The key leaves out operation, approval, release and digests, so two required entries
        // that differ only there are rejected as ambiguous.
        HashSet<(string Store, string Product, string Node, string Attempt)> seen = new();
        foreach (ExpectedNodeResult expected in required)
        {
            expected.Identity.Validate();
            if (string.IsNullOrWhiteSpace(expected.NodeId) || string.IsNullOrWhiteSpace(expected.AttemptId) ||
                !seen.Add((expected.Identity.StoreId, expected.Identity.ProductId, expected.NodeId,
                    expected.AttemptId)))
                throw new ArgumentException("ambiguous-required-attempt");
        }

        Dictionary<(string Store, string Product, string Node, string Attempt), StoreUpdateNodeResult> exact = new();
        foreach (StoreUpdateNodeResult receipt in receipts)
        {
            receipt.Validate();
            (string, string, string, string) ack = (
                receipt.Identity.StoreId,
                receipt.Identity.ProductId,
                receipt.NodeId,
                receipt.AttemptId);
            // Identical duplicate receipts are skipped, and any unequal receipt under the same key
            // throws.
            if (exact.TryGetValue(ack, out StoreUpdateNodeResult? previous))
            {
                // Historical/current predecessors are separate identities. Any disagreement
                // for the same identity is corruption, not permission to overwrite evidence.
                if (previous != receipt) throw new InvalidDataException("attempt-result-replay-conflict");
                continue;
            }
            exact.Add(ack, receipt);
        }

        int missing = 0;
        int failed = 0;
        foreach (ExpectedNodeResult expected in required)
        {
            if (!exact.TryGetValue((expected.Identity.StoreId, expected.Identity.ProductId, expected.NodeId, expected.AttemptId), out StoreUpdateNodeResult? result))
            {
                missing++;
                continue;
            }
            // The lookup used only four fields, so a receipt for another operation, release or
            // digest throws instead of counting as failed.
            if (!expected.Identity.Matches(result.Identity)) throw new InvalidDataException("aggregate-target-identity-mismatch");
            if (result.Outcome != StoreUpdateOutcome.Succeeded) failed++;
        }
        // Results holds every accepted receipt, including ones for targets that were not required.
        // With 3 required, 1 missing and 1 failed, this gives (false, 1, 1).
        return new(missing == 0 && failed == 0, missing, failed, Array.AsReadOnly(exact.Values.ToArray()));
    }
}
