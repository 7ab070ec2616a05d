using System.Text.Json;

namespace TorvaRix.EtcEngine;

/// <summary>
/// Body of POST /api/v1/agent/installer-operation-outcomes. Payload is the outcome record exactly as
/// stored, SourceSha256 the hash of its file bytes, and Observation the operation's review event.
/// </summary>
public sealed record InstallerReportEnvelope(string ActorDeviceId, string OperationId, string SourceSha256, JsonElement Payload, UpdateObservation Observation);

/// <summary>
/// Operation classes an installer report files its outcome under. They are reason codes of the
/// observation schema (UpdateObservationReporting.Validate), so the report's observation stays valid.
/// </summary>
public static class InstalledUpdateRetirement
{
    /// <summary>
    /// Exit codes the updater documents, each with the class of the operation that ended with it:
    /// 0 success, 3 no administrator rights, 64 wrong arguments, 65 and 66 a rejected path, 68 a
    /// receipt that does not match the attempt.
    /// </summary>
    static readonly Dictionary<int, string> Classes = new() { [0] = "none", [3] = "permission-denied", [64] = "invalid-selection", [65] = "path-invalid", [66] = "path-invalid", [68] = "receipt-unconfirmed" };

    /// <summary>An installed operation reached every step, so it is filed like a clean exit.</summary>
    public static string CurrentMaximumOperationClass() => Classes[0];

    /// <summary>
    /// A failed operation is never filed as "none"; exit codes outside the table are bounded to
    /// unknown-error, so the class set stays fixed whatever code an installer returns.
    /// </summary>
    public static string BoundedOperationClass(int exitCode) => exitCode != 0 && Classes.TryGetValue(exitCode, out var value) ? value : "unknown-error";
}
