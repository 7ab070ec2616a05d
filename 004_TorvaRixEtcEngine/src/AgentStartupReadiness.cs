/*
 * Turns the ready file that the agent writes at startup into a readiness snapshot, and returns
 * Unknown on any doubt or error. ObserveFile checks the path and the file, then ties the recorded
 * pid to a live process whose image matches the expected executable. It can also hash that
 * executable and compare the recorded data root. It then hands the parsed JSON to Read, which
 * validates the schema-2 fields or accepts a legacy file that has no schema.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorvaRix.EtcEngine;

/// <summary>
/// Display-and-gating snapshot from the agent's own startup attestation.
/// Unknown or unreadable observations fail closed.
/// </summary>
public sealed record AgentStartupReadiness(
    bool StartupVerified,
    bool OperationalReady,
    string Readiness,
    string RegistrationState,
    string? ReasonCode)
{
    /// <summary>
    /// Both flags are false. Each access builds a new instance, and every rejection in this type
    /// returns it.
    /// </summary>
    public static AgentStartupReadiness Unknown => new(false, false, "unknown",
        "unknown", null);

    /// <summary>Legacy schema-1 startup proof with no registration disposition.</summary>
    public static AgentStartupReadiness LegacyAttested => new(true, true,
        "legacy-compatible", "legacy-schema", null);

    /// <summary>
    /// Each optional argument that is left null skips its own check.
    /// </summary>
    public static AgentStartupReadiness ObserveFile(string readyPath, string executable,
        DateTimeOffset? since = null, int? expectedPid = null, string? expectedSha256 = null,
        string? expectedRoot = null)
    {
        try
        {
            // Walks from the file's directory up to the root, and rejects the file if any existing
            // ancestor is a reparse point.
            var directory = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(readyPath))!);
            for (DirectoryInfo? ancestor = directory; ancestor is not null; ancestor = ancestor.Parent)
                if (ancestor.Exists && (ancestor.Attributes & FileAttributes.ReparsePoint) != 0)
                    return Unknown;
            // Rejects a file that is itself a reparse point, is larger than 64 KiB, or was last
            // written before since.
            if ((File.GetAttributes(readyPath) & FileAttributes.ReparsePoint) != 0
                || new FileInfo(readyPath).Length > 65536
                || since is { } freshness && File.GetLastWriteTimeUtc(readyPath) < freshness.UtcDateTime)
                return Unknown;
            using FileStream stream = new(readyPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using JsonDocument document = JsonDocument.Parse(stream);
            JsonElement value = document.RootElement;
            // A missing or non-integer pid throws, and the catch below turns that into Unknown.
            int pid = value.GetProperty("pid").GetInt32();
            if (expectedPid is { } expected && pid != expected) return Unknown;
            // Throws when no process has that pid, which also ends in Unknown.
            using var process = Process.GetProcessById(pid);
            // The claimed executable and the process image must both equal executable, ignoring
            // case. The start time may precede since by at most two seconds: with since at
            // 10:00:00, a start at 09:59:59 passes and one at 09:59:57 fails.
            if (process.HasExited || value.GetProperty("executable").GetString()
                    is not { } claimed || !string.Equals(claimed, executable,
                        StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(process.ImageFileName, executable,
                        StringComparison.OrdinalIgnoreCase)
                    || since is { } earliest && process.StartTime.ToUniversalTime() <
                        earliest.UtcDateTime.AddSeconds(-2)) return Unknown;
            if (expectedSha256 is not null)
            {
                using var file = File.OpenRead(executable);
                // ToHexString yields uppercase hex and the comparison is ordinal, so
                // expectedSha256 must be uppercase.
                if (Convert.ToHexString(SHA256.HashData(file)) != expectedSha256) return Unknown;
            }
            // Schema files must record startedAt equal to the process HostStartTime to the tick,
            // and must carry etcRoot whenever expectedRoot is given.
            if (value.TryGetProperty("schemaVersion", out _))
            {
                if (!value.TryGetProperty("startedAt", out var started)
                    || !DateTimeOffset.TryParse(started.GetString(), out var startedAt)
                    || startedAt.UtcTicks != process.HostStartTime.ToUniversalTime().Ticks
                    || (expectedRoot is not null
                        && (!value.TryGetProperty("etcRoot", out var root)
                            || !Path.GetFullPath(root.GetString()!).Equals(Path.GetFullPath(expectedRoot),
                                StringComparison.OrdinalIgnoreCase))))
                    return Unknown;
            }
            else if (expectedRoot is not null)
            {
                // A legacy file without etcRoot falls back to the data root derived from the
                // executable's directory.
                if (value.TryGetProperty("etcRoot", out var root))
                {
                    if (!Path.GetFullPath(root.GetString()!).Equals(Path.GetFullPath(expectedRoot),
                        StringComparison.OrdinalIgnoreCase))
                        return Unknown;
                }
                else if (!Path.GetFullPath(AgentInstallation.DataRoot(Path.GetDirectoryName(executable)!))
                    .Equals(Path.GetFullPath(expectedRoot), StringComparison.OrdinalIgnoreCase))
                    return Unknown;
            }
            // Passes true because the process identity has been checked above.
            return Read(value, true);
        }
        catch
        {
            return Unknown;
        }
    }

    public static AgentStartupReadiness Read(JsonElement value, bool processAttested)
    {
        if (!processAttested) return Unknown;
        // A schemaless file counts as legacy only if no schema-2 field name appears in any casing,
        // so a stray "Readiness" makes it Unknown.
        if (!value.TryGetProperty("schemaVersion", out var schemaProperty))
            return value.EnumerateObject().Any(p => new[] { "schemaVersion", "readiness",
                "operationalReady", "registrationState", "reasonCode" }.Contains(p.Name,
                StringComparer.OrdinalIgnoreCase)) ? Unknown : LegacyAttested;
        // Only the number 2 is accepted; 3 or the string "2" fails.
        if (!schemaProperty.TryGetInt32(out int schema) || schema != 2) return Unknown;
        try
        {
            string readiness = value.GetProperty("readiness").GetString()!;
            bool ready = value.GetProperty("operationalReady").GetBoolean();
            string registration = value.GetProperty("registrationState").GetString()!;
            string? reason = value.TryGetProperty("reasonCode", out var reasonElement)
                && reasonElement.ValueKind == JsonValueKind.String ? reasonElement.GetString() : null;
            // operationalReady must be true exactly when readiness is not diagnostic-only, so
            // "operational" with false fails.
            if (readiness is not ("operational" or "legacy-compatible" or "diagnostic-only")
                || ready != (readiness != "diagnostic-only")) return Unknown;
            if (registration is not ("candidate" or "healthy" or "revoked" or "rebind-pending"
                or "continuity-unavailable" or "key-missing" or "record-conflict"
                or "hardware-mismatch" or "conflict")) return Unknown;
            // A diagnostic-only state needs a reason code that starts with "identity-".
            if (readiness == "diagnostic-only" && (reason is null || !reason.StartsWith("identity-",
                StringComparison.Ordinal))) return Unknown;
            return new(true, ready, readiness, registration, reason);
        }
        catch
        {
            // A missing required property or a wrong value kind throws here.
            return Unknown;
        }
    }
}
