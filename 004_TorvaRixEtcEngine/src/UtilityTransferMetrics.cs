using System.Text.Json;
using VELVEVIO.Shared.Updates.Telemetry;

namespace TorvaRix.EtcEngine;

/// <summary>
/// Uploads one transfer's log segments (&lt;guid&gt;.jsonl with .sha256 and .acks.jsonl siblings)
/// through part 002's TransferLogSegments/BenchmarkUploadPump. Failure evidence is written under
/// its own ".failure-owner" lock, which the upload holds too.
/// </summary>
public static class UtilityTransferMetrics
{
    public static async Task FlushAsync(string directory, Uri endpoint, UtilityBlockTransport transport, UtilityTransferIdentity identity,
        string fileSha256, string manifestSha256, CancellationToken ct, bool failures)
    {
        if (!Directory.Exists(directory)) return;
        ManualUtilityUpdate.CheckPath(directory);
        using var owner = failures ? new FileStream(Path.Combine(directory, ".failure-owner"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None) : null;
        // Every row must belong to this attempt and file before anything is sent.
        foreach (var segment in Directory.EnumerateFiles(directory, "*.jsonl").Where(path => Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out _)))
            foreach (var line in File.ReadLines(segment))
            {
                using var document = JsonDocument.Parse(line);
                var row = failures ? document.RootElement.GetProperty("context") : document.RootElement;
                if (row.GetProperty("operationId").GetString() != identity.OperationId || row.GetProperty("attemptId").GetString() != identity.AttemptId
                    || !string.Equals(row.GetProperty("fileSha256").GetString(), fileSha256, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(row.GetProperty("manifestSha256").GetString(), manifestSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("transfer-metrics-scope-conflict");
            }
        // Each call uploads at most 4 segments (one per stored block), so it repeats until none is left unacknowledged.
        while (await new TransferLogSegments(directory).FlushAsync(endpoint, transport.Client, 4, ct) > 0) { }
    }
}
