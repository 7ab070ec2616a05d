/*
 * Reviews and gates the update record files in the receipts directory before a core Agent file is
 * replaced. Inspect pairs each claim file with its result slot and turns each pair, or each read
 * failure, into evidence with a classification. Check throws when any claim other than the
 * admitted handoff is unfinished or unreported and not locally retired, then checks that the
 * single existing Agent executable is a known image. ConfirmTerminalAcknowledgementAsync accepts a
 * reviewed evidence record, checks that the records still hash to the reviewed values, resends the
 * outcome, keeps a backup and then marks the slot reported. Records are expected to be exactly 16
 * KiB, and reparse points are refused throughout.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using TorvaRix.EtcAgentInstaller;
using TorvaRix.EtcEngine;
using Mutex = System.Threading.Mutex;

namespace TorvaRix.EtcAgentUpdater;

internal static class CoreInstallOwnership
{
    /// <summary>
    /// Lists only the top-level *.claim files. A missing receipts directory yields an empty array,
    /// so no records means nothing is pending. A linked directory throws, and callers turn that
    /// into record-unreadable evidence or a CorePendingUpdateException.
    /// </summary>
    private static string[] ClaimFiles(string receipts)
    {
        try
        {
            if ((File.GetAttributes(receipts) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("링크된 업데이트 기록 폴더는 자동 검토하지 않습니다.");
            return Directory.GetFiles(receipts, "*.claim");
        }
        catch (DirectoryNotFoundException) { return []; }
        catch (FileNotFoundException) { return []; }
    }
    /// <summary>
    /// Opens with FileShare.Read, so no other writer can change the record while it is parsed.
    /// </summary>
    private static AgentUpdateReceipt ReadForInspection(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("링크된 업데이트 기록은 자동 검토하지 않습니다.");
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return AgentUpdateReceipts.Read(input);
    }
    /// <summary>
    /// Evidence is built even when nothing could be read, so an unreadable directory or claim still
    /// shows up in the review list with its error type and HResult.
    /// </summary>
    internal static PendingCoreUpdateEvidence Describe(
        string claimPath,
        AgentUpdateReceipt? claim = null,
        AgentUpdateReceipt? slot = null,
        Exception? error = null,
        string? receiptPath = null)
    {
        // The slot is preferred because it holds the later state; the claim is used alone only
        // when no slot was read.
        var owner = slot ?? claim;
        // The checks run in order: error, then a recorded result (acknowledged or awaiting ack),
        // then the untouched-prepared pattern. For example, no Result, Phase "prepared", no
        // handoff and both PIDs 0 gives admission-unconfirmed-before-dispatch. The same record
        // with UpdaterPid 4120, or a null owner, gives replacement-state-unconfirmed.
        string classification = error is not null ? "record-unreadable"
            : owner?.Result is not null ? owner.Reported ? "terminal-acknowledged" : "terminal-awaiting-ack"
            : owner is { Phase: "prepared", HandoffRegistered: false,
                  UpdaterPid: 0, ReporterPid: 0 }
                ? "admission-unconfirmed-before-dispatch" : "replacement-state-unconfirmed";
        return new PendingCoreUpdateEvidence
        {
            ClaimPath = claimPath,
            ReceiptPath = receiptPath,
            ClaimSha256 = Sha256(claimPath),
            ReceiptSha256 = receiptPath is null ? null : Sha256(receiptPath),
            Classification = classification,
            CommandId = owner?.CommandId,
            AttemptId = owner?.AttemptId,
            DeviceId = owner?.DeviceId,
            TargetVersion = owner?.TargetVersion,
            ExpectedSha256 = owner?.ExpectedSha256,
            Phase = owner?.Phase,
            HandoffRegistered = owner?.HandoffRegistered,
            Reported = owner?.Reported,
            ReceiptProtocol = owner?.ReceiptProtocol,
            UpdaterPid = owner?.UpdaterPid,
            UpdaterStartTicks = owner?.UpdaterStartTicks,
            ReporterPid = owner?.ReporterPid,
            OriginalPid = owner?.OriginalPid,
            OriginalStartTicks = owner?.OriginalStartTicks,
            OriginalPath = owner?.OriginalPath,
            OriginalSha256 = owner?.OriginalSha256,
            CanonicalPath = owner?.CanonicalPath,
            UpdaterPath = owner?.UpdaterPath,
            EtcRoot = owner?.EtcRoot,
            Outcome = owner?.Result?.Outcome,
            FailureCode = owner?.Result?.FailureCode is { } code ? UserOperationDisplay.SafeDetail(code) : null,
            FinishedAt = owner?.Result?.FinishedAt,
            CoreRecipient = owner?.CoreStage?.Release.Recipient,
            ErrorType = error?.GetType().Name,
            HResult = error?.HResult,
        };
    }
    /// <summary>
    /// The slot path is derived from the claim's AttemptId, so differing identity fields mean the
    /// slot does not describe this claim's update.
    /// </summary>
    private static void MatchClaim(AgentUpdateReceipt claim, AgentUpdateReceipt slot)
    {
        if (claim.AttemptId != slot.AttemptId || claim.CommandId != slot.CommandId ||
            claim.DeviceId != slot.DeviceId || claim.TargetVersion != slot.TargetVersion ||
            claim.ExpectedSha256 != slot.ExpectedSha256)
        {
            throw new IOException("업데이트 원본 claim과 결과 슬롯의 식별값이 다릅니다.");
        }
    }
    internal static PendingCoreUpdateEvidence[] Inspect(string receipts)
    {
        string[] claims;
        try { claims = ClaimFiles(receipts); }
        catch (Exception error) { return [Describe(receipts, null, null, error)]; }
        // At most 128 claims are examined. A failure on one claim becomes that claim's evidence
        // and does not stop the rest.
        return claims.Take(128).Select(path =>
        {
            AgentUpdateReceipt? claim = null; string? slotPath = null;
            try
            {
                claim = ReadForInspection(path);
                // A claim that already carries a Result is its own slot; otherwise the slot is the
                // per-attempt file.
                slotPath = claim.Result is not null
                    ? path : AgentUpdateReceipts.PathFor(receipts, claim.AttemptId);
                var slot = claim.Result is not null
                    ? claim : ReadForInspection(slotPath);
                MatchClaim(claim, slot);
                var evidence = Describe(path, claim, slot, receiptPath: slotPath);
                // Retirement overrides only the classification; every other field keeps the values
                // read from the records.
                return !LocalUpdateRetirement.IsRetired(receipts, slot) ? evidence
                    : evidence with { Classification = "locally-retired" };
            }
            catch (Exception error) { return Describe(path, claim, null, error, slotPath); }
        }).ToArray();
    }
    // 인증된 product 중복 ACK 뒤, 관리자가 확정된 원래 결과를 소비한다.
    // OS 파일 해시는 같은 product 발신자 권한에 의한 위조 방지가 아니므로 원본 메시지를 재전송할 수 없다면 보류한다.
    internal static async Task ConfirmTerminalAcknowledgementAsync(
        PendingCoreUpdateEvidence review,
        Func<AgentUpdateReceipt, Task> sendOriginalOutcome,
        Func<AgentUpdateReceipt, bool> updaterSettled,
        string? receiptsOverride = null)
    {
        // All paths below are resolved and revalidated as absolute paths; a restored
        // or changed working directory must not move admin's authority boundary.
        var directory = Path.GetFullPath(receiptsOverride ?? AgentUpdateReceipts.DirectoryPath);
        var claimPath = Resolve(review.ClaimPath, directory);
        var slotPath = Resolve(review.ReceiptPath, directory);
        // Only evidence that was read cleanly, is finished with an outcome and is still unreported
        // can be consumed; every other classification throws here.
        if (review.Classification != "terminal-awaiting-ack" || review.Phase != "finished" ||
            review.Outcome is null || review.Reported is not false || review.AttemptId is null ||
            review.ReceiptSha256 is null || review.ClaimSha256 is null)
        {
            throw new IOException("확정된 원래 결과가 없어 임의 초기화할 수 없습니다.");
        }
        // When the claim is its own slot, one stream serves both. Otherwise the claim stays open
        // with FileShare.Read until the end, which blocks other writers during the checks and the
        // rewrite.
        using var claimLock = slotPath.Equals(claimPath, StringComparison.OrdinalIgnoreCase)
            ? null : new FileStream(claimPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var slot = AgentUpdateReceipts.Open(slotPath);
        var original = ReadExactSlot(slot);
        var claimData = claimLock is null ? original : ReadExactSlot(claimLock);
        // Hex and Sha256 both produce uppercase hex, so this compares the current bytes with the
        // bytes the admin reviewed.
        if (Hex(original) != review.ReceiptSha256 || Hex(claimData) != review.ClaimSha256)
            throw new IOException("원래 결과가 검토 이후 변경되었습니다. 다시 확인하세요.");
        var value = AgentUpdateReceipts.Read(slot);
        MatchClaim(claimLock is null ? value : AgentUpdateReceipts.Read(claimLock), value);
        // The claim file name must be the uppercase hex SHA-256 of the CommandId's UTF-8 bytes
        // plus ".claim". A separate slot must be named by AttemptId in "N" format, 32 hex digits
        // without hyphens, plus ".json".
        var expectedName = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8
            .GetBytes(value.CommandId)));
        if (Path.GetFileName(claimPath) != expectedName + ".claim" ||
            (slotPath != claimPath &&
             Path.GetFileName(slotPath) != value.AttemptId.ToString("N") + ".json") ||
            value.CommandId != review.CommandId || value.AttemptId != review.AttemptId ||
            value.DeviceId != review.DeviceId || value.TargetVersion != review.TargetVersion ||
            value.ExpectedSha256 != review.ExpectedSha256 || value.Phase != "finished" ||
            value.Result is null || value.Reported || !value.HandoffRegistered ||
            !updaterSettled(value))
        {
            throw new IOException("원래 업데이트 결과와 종료 여부가 일치하지 않습니다.");
        }
        // The outcome is sent before anything on disk changes, so a failed send leaves the slot
        // unreported and the call can be retried.
        await sendOriginalOutcome(value);
        // 서명된 admin 메시지는 재생될 수 있으므로 원본 상태를 먼저 별도 보관한 뒤 소비한다.
        using (var backup = new FileStream(slotPath + ".before-ack-" + Guid.NewGuid().ToString("N")
            + ".bak", FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            // CreateNew with a fresh Guid never overwrites an earlier backup, and Flush(true) puts
            // the original bytes on disk before the slot is rewritten.
            backup.Write(original);
            backup.Flush(true);
        }
        // Writes through the slot stream that is still open, which keeps the file held from the
        // hash check to the rewrite.
        AgentUpdateReceipts.Write(slot, value with { Reported = true });
    }
    internal static bool SettledForAcknowledgement(AgentUpdateReceipt value)
    {
        // Without a recorded updater PID, only a finished record counts as settled.
        if (value.UpdaterPid <= 0) return value.Phase == "finished";
        try
        {
            using var process = Process.GetProcessById(value.UpdaterPid);
            // A live process whose start time differs from the recorded ticks holds a reused PID
            // and counts as settled. With UpdaterStartTicks 0 no comparison is possible, so any
            // live process with that PID blocks.
            return process.HasExited ||
                value.UpdaterStartTicks != 0 &&
                process.StartTime.ToUniversalTime().Ticks != value.UpdaterStartTicks;
        }
        catch (ArgumentException) { return true; }
        catch { return false; }
    }
    internal static void RequireServerMutexReleased(
        string name = "Global\\TorvaRix.ETCAgent.Server")
    {
        // 해제할 수 없으면 교체를 거부한다.
        if (!Mutex.TryOpenExisting(name, out var mutex))
        {
            // With no mutex present, no server is running, so replacement may go ahead.
            return;
        }
        using (mutex)
        {
            bool owned;
            // A zero timeout only probes. An abandoned mutex is acquired by the waiter, so it
            // counts as owned.
            try { owned = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; } // 비정상 종료로도 핸들이 풀린다.
            if (!owned)
                throw new CoreServerOwnershipException(
                    "기존 Agent의 서버 실행 잠금이 아직 사용 중입니다. 중복 실행을 차단했으며 파일 교체를 보류합니다. 실행 중인 Agent의 PID·경로와 설치 상세 기록을 확인하세요.");
            // The mutex was taken only to prove it is free, so it is released at once.
            mutex.ReleaseMutex();
        }
    }
    internal static void Check(
        string root,
        string agentRoot,
        bool startAgent,
        string targetVersion,
        string? receipts = null,
        IEnumerable<string>? previousDirectories = null,
        IReadOnlyDictionary<string, string>? reviewed = null,
        AgentUpdateReceipt? admittedReceipt = null,
        Action<AgentUpdateReceipt>? verifyRetiredSafety = null,
        bool explicitFileReplacement = false,
        Action? demandNoActiveUpdater = null)
    {
        receipts ??= AgentUpdateReceipts.DirectoryPath;
        // Explicit replacement demands a quiescent updater up front and then skips both the claim
        // scan and the known-image check.
        if (explicitFileReplacement)
        {
            (demandNoActiveUpdater ?? (() => CoreInstaller.DemandUpdaterQuiescent(root)))();
        }
        string[] claims;
        try { claims = explicitFileReplacement ? [] : ClaimFiles(receipts); }
        catch (Exception error) { throw new CorePendingUpdateException(
            Describe(receipts, null, null, error)); }
        foreach (var path in claims)
        {
            AgentUpdateReceipt claim;
            try { claim = AgentUpdateReceipts.Read(path); }
            catch (Exception error) { throw new CorePendingUpdateException(Describe(path, null, null, error)); }
            // The claim of the handoff being applied now is not pending. It must match the
            // admitted receipt, down to an identical serialized CoreStage and the same live
            // updater process, or the call throws.
            if (admittedReceipt is not null && claim.AttemptId == admittedReceipt.AttemptId)
            {
                CoreTransferContract.ValidateStage(admittedReceipt, verifyFiles: true);
                if (!admittedReceipt.HandoffRegistered || admittedReceipt.Phase != "applying" ||
                    claim.CommandId != admittedReceipt.CommandId ||
                    claim.DeviceId != admittedReceipt.DeviceId ||
                    claim.ExpectedSha256 != admittedReceipt.ExpectedSha256 ||
                    claim.CoreStage is null ||
                    JsonSerializer.Serialize(claim.CoreStage) != JsonSerializer.Serialize(admittedReceipt.CoreStage) ||
                    !AgentUpdateReceipts.ProcessMatches(admittedReceipt.UpdaterPid,
                        admittedReceipt.UpdaterStartTicks, admittedReceipt.UpdaterPath))
                    throw new IOException("현재 코어 인계 소유권을 확인하지 못했습니다.");
                continue;
            }
            // Same slot derivation as in Inspect, but any failure here aborts Check.
            var slotPath = claim.Result is not null ? path
                : AgentUpdateReceipts.PathFor(receipts, claim.AttemptId);
            AgentUpdateReceipt slot;
            try
            {
                slot = claim.Result is not null ? claim : AgentUpdateReceipts.Read(slotPath);
                MatchClaim(claim, slot);
            }
            catch (Exception error)
            {
                throw new CorePendingUpdateException(
                    Describe(path, claim, null, error, slotPath));
            }
            // A claim blocks replacement unless its result exists and was reported, or it is
            // locally retired and passes the retirement safety check.
            if (slot.Result is null || !slot.Reported)
            {
                if (LocalUpdateRetirement.IsRetired(receipts, slot))
                {
                    (verifyRetiredSafety ?? (value =>
                        CoreLocalRecovery.DemandSafeResume(value, null)))(slot);
                }
                else if (slot.Result is null || !slot.Reported)
                {
                    throw new CorePendingUpdateException(Describe(path, claim, slot, null, slotPath));
                }
            }
        }
        var currentAgent = Path.Combine(agentRoot, "ETCAgent.exe");
        // Candidates are deduplicated case-insensitively, and more than one candidate aborts, so
        // the loop below sees at most one executable.
        var existing = AgentInstallation.ExistingSources(root, previousDirectories)
            .Concat(File.Exists(currentAgent) ? [currentAgent] : Array.Empty<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (existing.Length > 1)
            throw new IOException("Agent 설치 후보가 여러 개입니다. 실행 경로와 소유권을 확인한 뒤 진행하세요.");
        foreach (var executable in existing)
        {
            CoreInstaller.Root(Path.GetDirectoryName(executable)!);
            if ((File.GetAttributes(executable) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("링크된 Agent 파일은 교체하지 않습니다.");
            var digest = InstallPlanner.HashFile(executable);
            var images = reviewed ?? AgentTransitionPlanner.KnownImages;
            var version = FileVersionInfo.GetVersionInfo(executable).FileVersion;
            if (!explicitFileReplacement &&
                (!images.TryGetValue(digest, out var image) ||
                 version != image ||
                 !Version.TryParse(version, out var current) ||
                 !Version.TryParse(targetVersion, out var target) ||
                 current > target))
            {
                throw new IOException("기존 Agent의 검증된 파일·버전 소유권을 확인하지 못했습니다. 원본을 보존합니다.");
            }
            // A candidate found in an earlier directory rather than agentRoot may be moved only
            // when the Agent is to be started.
            if (!executable.Equals(currentAgent, StringComparison.OrdinalIgnoreCase) && !startAgent)
                throw new IOException("기본 폴더 이전에는 기존 시작 등록과 로컬 준비 확인이 필요합니다. 실행을 해제한 상태에서는 원래 설치를 보존하고 이전하지 않습니다.");
        }
    }
    internal static string? Sha256(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Only 16 KiB records are hashed; any other size, a reparse point or any I/O error
            // yields null.
            if (info.Length != 16 * 1024 ||
                (info.Attributes & FileAttributes.ReparsePoint) != 0)
                return null;
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return Convert.ToHexString(SHA256.HashData(input));
        }
        catch { return null; }
    }
    private static string Resolve(string? path, string directory)
    {
        var full = path is null ? null : Path.GetFullPath(path);
        // The file must sit directly in the receipts directory; subfolders and paths outside it
        // are refused.
        if (full is null || !Path.GetDirectoryName(full)!.Equals(
            directory, StringComparison.OrdinalIgnoreCase))
            throw new IOException("검토한 원래 업데이트 기록 경로가 아닙니다.");
        // Every ancestor of the directory, up to the root, is checked, so no linked folder
        // anywhere in the path can redirect the records.
        for (var walk = new DirectoryInfo(directory); walk is not null; walk = walk.Parent)
        {
            if (walk.Exists && (walk.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("링크된 결과 경로는 확인할 수 없습니다.");
        }
        if ((File.GetAttributes(path!) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("링크된 결과 파일은 확인할 수 없습니다.");
        return full;
    }
    /// <summary>
    /// Rewinds and reads exactly 16 KiB; ReadExactly throws on a shorter stream and the length
    /// check rejects a longer one.
    /// </summary>
    internal static byte[] ReadExactSlot(Stream stream)
    {
        stream.Position = 0;
        var buffer = new byte[16 * 1024];
        stream.ReadExactly(buffer);
        if (stream.Length != buffer.Length) throw new IOException("결과 기록 크기가 변경되었습니다.");
        return buffer;
    }
    internal static string Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
}
/// <summary>
/// Identifies a process by PID together with start ticks, so a reused PID can be told apart, plus
/// an optional path and hash and whether it may be stopped.
/// </summary>
internal sealed record class RecoveryProcess(
    int Id,
    long StartTicks,
    string? Path,
    string? Sha256,
    bool CanStop);
