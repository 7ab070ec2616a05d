/*
 * Describes an earlier core update whose result is still unsettled, and defines an IOException
 * that carries that description to whoever catches it. The record holds what is known about the
 * earlier attempt and its processes, paths, hashes and outcome. The exception also has a settable
 * release manifest slot that starts null and is filled only by code that assigns it after
 * construction.
 */
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using TorvaRix.EtcEngine;

namespace TorvaRix.EtcAgentUpdater;

/// <summary>
/// Every field except the two set by the parameterless constructor is nullable, so a reader can
/// record only what it managed to recover.
/// </summary>
internal sealed record PendingCoreUpdateEvidence
{
    /// <summary>
    /// A new instance starts with an empty claim path and the "record-unreadable" classification,
    /// and every other reference or nullable property is null until an initializer sets it.
    /// </summary>
    public PendingCoreUpdateEvidence() { ClaimPath = ""; Classification = "record-unreadable"; }
    /// <summary>
    /// Declaring this constructor replaces the one the compiler would generate, and `with`
    /// expressions call it. It copies each property by hand, so a property added to the record but
    /// not copied here would come back as its default in every `with` copy.
    /// </summary>
    private PendingCoreUpdateEvidence(PendingCoreUpdateEvidence original)
    {
        ClaimPath = original.ClaimPath; ReceiptPath = original.ReceiptPath; ClaimSha256 = original.ClaimSha256; ReceiptSha256 = original.ReceiptSha256;
        Classification = original.Classification; CommandId = original.CommandId; AttemptId = original.AttemptId; DeviceId = original.DeviceId;
        TargetVersion = original.TargetVersion; ExpectedSha256 = original.ExpectedSha256; Phase = original.Phase; HandoffRegistered = original.HandoffRegistered; Reported = original.Reported; ReceiptProtocol = original.ReceiptProtocol;
        UpdaterPid = original.UpdaterPid; UpdaterStartTicks = original.UpdaterStartTicks; ReporterPid = original.ReporterPid; OriginalPid = original.OriginalPid;
        OriginalStartTicks = original.OriginalStartTicks; OriginalPath = original.OriginalPath; OriginalSha256 = original.OriginalSha256; CanonicalPath = original.CanonicalPath;
        UpdaterPath = original.UpdaterPath; EtcRoot = original.EtcRoot; Outcome = original.Outcome; FailureCode = original.FailureCode; FinishedAt = original.FinishedAt;
        CoreRecipient = original.CoreRecipient;
        ErrorType = original.ErrorType; HResult = original.HResult;
    }
    public string ClaimPath { get; init; }
    public string ReceiptPath { get; init; }
    public string ClaimSha256 { get; init; }
    public string ReceiptSha256 { get; init; }
    public string Classification { get; init; }
    public string CommandId { get; init; }
    public Guid? AttemptId { get; init; }
    public string DeviceId { get; init; }
    public string TargetVersion { get; init; }
    public string ExpectedSha256 { get; init; }
    public string Phase { get; init; }
    public bool? HandoffRegistered { get; init; }
    public bool? Reported { get; init; }
    public bool? ReceiptProtocol { get; init; }
    public int? UpdaterPid { get; init; }
    public long? UpdaterStartTicks { get; init; }
    public int? ReporterPid { get; init; }
    public int? OriginalPid { get; init; }
    public long? OriginalStartTicks { get; init; }
    public string OriginalPath { get; init; }
    public string OriginalSha256 { get; init; }
    public string CanonicalPath { get; init; }
    public string UpdaterPath { get; init; }
    public string EtcRoot { get; init; }
    public string Outcome { get; init; }
    public string FailureCode { get; init; }
    public DateTimeOffset? FinishedAt { get; init; }
    public CoreTransferRecipient CoreRecipient { get; init; }
    public string ErrorType { get; init; }
    public int? HResult { get; init; }
    /// <summary>
    /// This value is computed on each read and never stored, so it is false for every instance,
    /// including copies made with `with`.
    /// </summary>
    public bool ResetAllowed => false;
}

internal sealed class CorePendingUpdateException : IOException
{
    /// <summary>
    /// The fixed Korean message tells the user the earlier result is unconfirmed, that it should be
    /// checked before installing, that the existing records are kept, and that the earlier command
    /// and attempt numbers can be found under details.
    /// </summary>
    public CorePendingUpdateException(PendingCoreUpdateEvidence evidence) : base(
        "기존 업데이트 결과가 미확정입니다. 원래 결과를 확인한 뒤 설치하세요. 기존 기록은 보존합니다. 자세히 보기의 이전 명령·시도 번호로 검토하세요.")
    { Evidence = evidence; }
    internal PendingCoreUpdateEvidence Evidence { get; }
    /// <summary>
    /// This stays null unless code assigns it after construction, so readers must handle the unset
    /// case.
    /// </summary>
    internal CoreInstaller.Manifest? VerifiedRelease { get; set; }
}
