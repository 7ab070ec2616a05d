/*
 * Scans up to 1000 outcome files and, for each one still in phase "started" with consistent
 * fields, queues a "started" update observation; returns how many were queued. Invalid or
 * unreadable files are skipped silently by the filtered catch, while other exception types
 * propagate.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorvaRix.EtcEngine;

public static class InstallerStartedObservations
{
    /// <summary>
    /// outcomes is read from and observations is the queue directory; protect is passed through to
    /// Enqueue unchanged.
    /// </summary>
    public static int Capture(string outcomes, string observations, Action<string> protect)
    {
        if (!Directory.Exists(outcomes)) return 0;
        int captured = 0;
        // At most 1000 files are examined per call, in enumeration order.
        foreach (var file in Directory.EnumerateFiles(outcomes, "*.json").Take(1000))
        {
            try
            {
                LocalUpdateRetirement.SafePath(file);
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (stream.Length > 16384) throw new InvalidDataException("installer-started-size");
                var bytes = new byte[stream.Length]; stream.ReadExactly(bytes);
                using var document = JsonDocument.Parse(bytes);
                // Other phases are skipped without counting; a missing Phase throws
                // KeyNotFoundException, which the catch swallows.
                if (document.RootElement.GetProperty("Phase").GetString() != "started") continue;
                var operation = document.RootElement.GetProperty("OperationId").GetString();
                // A started outcome must be named after its operation and show no files installed,
                // not ready and no finish time; anything else is skipped as invalid.
                if (!UpdateObservationReporting.ValidId(operation) || Path.GetFileNameWithoutExtension(file) != operation
                    || document.RootElement.GetProperty("FilesInstalled").GetBoolean()
                    || document.RootElement.GetProperty("LocalReady").GetBoolean()
                    || document.RootElement.GetProperty("FinishedAt").ValueKind != JsonValueKind.Null)
                    throw new InvalidDataException("installer-started-invalid");
                var startedAt = document.RootElement.GetProperty("StartedAt").GetDateTimeOffset();
                // The "installer-started-v1:" prefix gives the started observation a different id
                // from the outcome report, which hashes the bare operation id.
                var digest = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes("installer-started-v1:" + operation!)))[..32].ToLowerInvariant();
                // ExistingDeviceId is optional; a missing or non-string value passes null to
                // Enqueue.
                string? existingDevice = document.RootElement.TryGetProperty("ExistingDeviceId", out var existing) && existing.ValueKind == JsonValueKind.String ? existing.GetString() : null;
                UpdateObservationReporting.Enqueue(new(1, digest, operation!, 0, "review", "started", "unknown", "not-attempted", "none", startedAt, null, null), observations, protect, existingDevice);
                captured++;
            }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or InvalidOperationException or KeyNotFoundException or FormatException) { }
        }
        return captured;
    }
}
