/*
 * Declares the host contract for a manual utility update and the records around it: the
 * acknowledgement a report returns, the interface giving a clock, admission, file receipt,
 * quiescence and launch checks and reporting, and two records summarising an operation. No
 * behaviour is defined here.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TorvaRix.EtcEngine;

public sealed record UtilityUpdateAck(
    string OperationId,
    string ReceiptId,
    string ReceiptSha256,
    string State);

public interface IUtilityUpdateOperationHost
{
    DateTimeOffset Now { get; }

    string AuthorityKind { get; }

    void Protect(string directory);

    Task<UtilityUpdateGrant> AdmitAsync(UtilityUpdateAdmission request, CancellationToken ct);

    void DemandNoManualStop();

    Task ReceiveAsync(ManualUtilityUpdate.Manifest release,
        ManualUtilityUpdate.Item file, string destination,
        CancellationToken ct);

    void DemandQuiescent(string targetRoot, ManualUtilityUpdate.Manifest release);

    Task<string> ObserveLaunchAsync(string targetRoot,
        ManualUtilityUpdate.Manifest release,
        CancellationToken ct);

    /// <summary>
    /// Its result is the UtilityUpdateAck record, which carries the operation and receipt
    /// identifiers.
    /// </summary>
    Task<UtilityUpdateAck> ReportAsync(UtilityUpdateReceipt receipt, CancellationToken ct);
}

public sealed record UtilityUpdateOperationResult(
    string Outcome,
    string ReportState,
    bool FilesVerified,
    string LaunchObservation,
    string RecoveryState,
    int ReceivedFiles,
    int ReusedFiles,
    string StatePath);

/// <summary>
/// The review keeps the identifying fields (operation id, utility, release hash) with the outcome,
/// recovery and report states, but no file counts or state path.
/// </summary>
public sealed record UtilityUpdateOperationReview(
    string OperationId,
    string Utility,
    string ReleaseSha256,
    string Outcome,
    string RecoveryState,
    string ReportState);
