/*
 * Immutable record holding an update attempt's identifiers, file paths with SHA-256 hashes, and
 * process identities as pid plus start ticks; the trailing parameters have defaults, so an
 * instance can be built without any handoff, result or reporter values.
 */
using VELVEVIO.Shared;

namespace TorvaRix.EtcEngine;

/// <summary>
/// As a record, it gives value equality, and a changed copy is made with a with expression.
/// </summary>
public sealed record AgentUpdateReceipt(
    string CommandId,
    Guid AttemptId,
    string DeviceId,
    string TargetVersion,
    string ExpectedSha256,
    string StagedPath,
    string OriginalPath,
    string CanonicalPath,
    string UpdaterPath,
    string UpdaterSha256,
    string EtcRoot,
    string LauncherVersion,
    string LauncherSha256,
    string UpdaterVersion,
    int OriginalPid,
    long OriginalStartTicks,
    DateTimeOffset CreatedAt,
    string Phase = "prepared",
    bool HandoffRegistered = false,
    int UpdaterPid = 0,
    long UpdaterStartTicks = 0,
    bool ReceiptProtocol = false,
    AgentUpdateOutcome? Result = null,
    bool Reported = false,
    string? ReporterPath = null,
    string? ReporterSha256 = null,
    string OriginalSha256 = "",
    int ReporterPid = 0,
    long ReporterStartTicks = 0)
{
    /// <summary>
    /// CoreStage is not a constructor parameter, so it holds its default until set in an
    /// initializer or a with expression.
    /// </summary>
    public CoreUpdateStage CoreStage { get; init; }
}
