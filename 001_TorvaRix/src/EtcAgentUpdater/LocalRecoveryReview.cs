using TorvaRix.EtcEngine;

namespace TorvaRix.EtcAgentUpdater;

/// <summary>
/// What a review established: the evidence and receipt it read, the processes that must stop and
/// the core files in manifest order (Recover numbers its archive entries by that order).
/// </summary>
internal sealed record LocalRecoveryReview(
    PendingCoreUpdateEvidence Pending,
    AgentUpdateReceipt Receipt,
    RecoveryProcess[] Processes,
    RecoveryFile[] Files,
    string Receipts,
    string AgentRoot)
{
    /// <summary>
    /// True when at least one file is to be restored from a verified backup rather than kept.
    /// </summary>
    public bool RequiresRestoration => Files.Any(file => file.RestorePath is not null);
    /// <summary>
    /// True for a record prepared but never handed off (see CoreInstallOwnership.Describe).
    /// </summary>
    public bool UnconfirmedPreparationRecord => Pending.Classification == "admission-unconfirmed-before-dispatch";
}

/// <summary>
/// One inspected file. State is verified, not-approved-sha-or-version, missing or unreadable;
/// only unreadable carries ErrorType and HResult.
/// </summary>
internal sealed record RecoveryFileCheck(
    string Name,
    string Path,
    string State,
    long? Length,
    string? Sha256,
    string? Version,
    string? ErrorType,
    int? HResult);

/// <summary>
/// One core file of a review. A null CurrentSha256 means the file is absent; a null RestorePath
/// means it is kept as it is, with ExpectedSha256 equal to CurrentSha256.
/// </summary>
internal sealed record RecoveryFile(
    string Name,
    string Path,
    string? CurrentSha256,
    string? CurrentVersion,
    string? RestorePath,
    string? ExpectedSha256,
    string? Version);
