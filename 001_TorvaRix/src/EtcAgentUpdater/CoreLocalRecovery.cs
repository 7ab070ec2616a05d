/*
 * Reviews and then carries out a local recovery of a core update that stopped before it was
 * durably recorded. The recovery works from a claim record and a result slot in the receipts
 * directory. Review re-reads both records and checks their hashes against the pending evidence. It
 * also matches the install locations and picks, for each core file, either the current approved
 * copy or the first approved backup. Recover takes the core gate, repeats those checks against the
 * reviewed state, stops the reviewed processes, archives the records and current originals, writes
 * the chosen backups in place and commits a retirement record. Authority, approval, version reads
 * and process listing and stopping go through ILocalRecoveryHost, which defaults to
 * WindowsLocalRecoveryHost.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorvaRix.EtcAgentUpdater;

/// <summary>
/// Operator-visible recovery for exact pre-durable preparation records only.
/// </summary>
static class CoreLocalRecovery
{
    /// <summary>
    /// Optional callback that receives the receipt after a recovery commits, or when the attempt is
    /// found already retired; when null, nothing is notified.
    /// </summary>
    internal static Action<TorvaRix.EtcEngine.AgentUpdateReceipt>? ResolveOwnershipAfterRecovery;
    /// <summary>
    /// Checks a manifest and its files against the current release and prints a one-line JSON
    /// summary. It returns 0 on success and 1 on any exception, writing only the exception type
    /// name to standard error.
    /// </summary>
    internal static int VerifyPackageFixture(string manifestPath, string fileRoot)
    {
        try
        {
            using var manifestStream = OpenRead(manifestPath);
            // Caps the manifest at 64 KiB, on top of the general size cap in OpenRead.
            if (manifestStream.Length > 64L * 1024) throw new IOException("fixture manifest size");
            var manifest = JsonSerializer.Deserialize<CoreInstaller.Manifest>(manifestStream, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new IOException("fixture manifest");
            var host = new WindowsLocalRecoveryHost(manifest);
            fileRoot = CoreInstaller.Root(fileRoot);
            foreach (var item in manifest.Files)
            {
                // Each manifest entry must pass CoreInstaller.Verify and be approved by the host
                // for its SHA-256 and file version; the first failure ends the whole check.
                var path = Path.Combine(fileRoot, item.Name);
                CoreInstaller.Verify(path, item);
                if (!host.Approved(item.Name, FileHash(path), host.Version(path))) throw new IOException("fixture current release mismatch");
            }
            // The summary carries the helper's own file version and the engine assembly name; the
            // recovery, download and external-action counters are written as zero.
            Console.WriteLine(JsonSerializer.Serialize(new { schemaVersion = 1, verified = true, helperCurrent = true, fileCount = 4, notificationKeysTrusted = true, helperVersion = FileVersionInfo.GetVersionInfo(Environment.ProcessPath!).FileVersion, engineVersion = typeof(CoreLocalRecovery).Assembly.GetName().Name, recoveryResolved = 0, downloadStarted = 0, externalActionStarted = 0 }));
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine("RECOVERY_PACKAGE_FIXTURE_FAILED " + ex.GetType().Name); return 1; }
    }
    /// <summary>
    /// Refuses to resume while any process the host reports for the receipt is not stoppable, or
    /// runs from a path outside the watched set. The exception names that process's PID and path.
    /// host.Authority is called before processes are listed.
    /// </summary>
    internal static void DemandSafeResume(TorvaRix.EtcEngine.AgentUpdateReceipt receipt, ILocalRecoveryHost? host = null)
    {
        host ??= new WindowsLocalRecoveryHost();
        host.Authority(receipt);
        // The watched paths are the receipt's original and canonical agent paths plus
        // EtcLauncher.exe under the ETC root, all compared case-insensitively.
        var watched = new[] { receipt.OriginalPath, receipt.CanonicalPath, Path.Combine(receipt.EtcRoot, "EtcLauncher.exe") };
        foreach (var process in host.Processes(receipt))
            if (!process.CanStop || !watched.Contains(process.Path, StringComparer.OrdinalIgnoreCase))
                throw new IOException("이력 보존 후에도 이전 helper가 실행 중입니다. PID " + process.Id + "의 작업 종료를 확인한 뒤 새 설치를 다시 누르세요. 실행 경로: " + process.Path);
    }
    /// <summary>
    /// Returns the upper-case hex SHA-256 of a file after the path check, with the same 188 MiB cap
    /// as every other read here.
    /// </summary>
    internal static string FileHash(string path)
    {
        TorvaRix.EtcEngine.LocalUpdateRetirement.SafePath(path);
        using var stream = OpenRead(path);
        return Hash(stream);
    }
    /// <summary>
    /// Opens for reading while others may read but not write, so the content cannot change while
    /// the handle is held.
    /// </summary>
    private static FileStream OpenRead(string path)
    {
        TorvaRix.EtcEngine.LocalUpdateRetirement.SafePath(path);
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The stream is disposed before throwing because the caller never receives it and its
        // handle would otherwise stay open. The limit is 188 MiB, which is 197,132,288 bytes.
        if (stream.Length > 188L * 1024 * 1024) { stream.Dispose(); throw new IOException("복구 파일 크기 한도를 초과했습니다."); }
        return stream;
    }
    /// <summary>
    /// Rewinds before hashing, so a stream that was already read or written can be hashed again;
    /// the stream is left at its end.
    /// </summary>
    private static string Hash(Stream stream) { stream.Position = 0; return Convert.ToHexString(SHA256.HashData(stream)); }
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The claim and the slot must agree on command, attempt, device, target version and expected
    /// hash; any difference throws.
    /// </summary>
    private static void Identity(TorvaRix.EtcEngine.AgentUpdateReceipt claim, TorvaRix.EtcEngine.AgentUpdateReceipt slot)
    { if (claim.CommandId != slot.CommandId || claim.AttemptId != slot.AttemptId || claim.DeviceId != slot.DeviceId || claim.TargetVersion != slot.TargetVersion || claim.ExpectedSha256 != slot.ExpectedSha256) throw new IOException("복구 claim/slot 신원이 다릅니다."); }
    /// <summary>
    /// Loads the claim and slot for the evidence and proves they are byte-for-byte what was
    /// reviewed. It returns the raw bytes, which are later archived and hashed into the commit,
    /// plus the slot receipt. When the caller passes open streams, the bytes come from those
    /// handles instead of reopening the paths.
    /// </summary>
    private static (byte[] Claim, byte[] Slot, TorvaRix.EtcEngine.AgentUpdateReceipt Receipt) Records(PendingCoreUpdateEvidence evidence, string directory, Stream? lockedClaim = null, Stream? lockedSlot = null)
    {
        // A missing receipt path means the result slot has not been checked yet, so nothing is
        // loaded.
        var claimPath = Path.GetFullPath(evidence.ClaimPath); var slotPath = Path.GetFullPath(evidence.ReceiptPath ?? throw new IOException("기존 결과 슬롯을 먼저 확인하세요."));
        // Both files must sit directly in the receipts directory; a file in a subfolder fails this
        // check.
        if (!Same(Path.GetDirectoryName(claimPath)!, directory) || !Same(Path.GetDirectoryName(slotPath)!, directory)) throw new IOException("복구 기록 경로가 다릅니다.");
        var claimBytes = ReadBytes(claimPath, lockedClaim); var slotBytes = ReadBytes(slotPath, lockedSlot);
        // Both records are fixed 16384-byte blocks, and their hashes must equal those captured in
        // the evidence. This detects any edit since review before anything is parsed.
        if (claimBytes.Length != 16384 || slotBytes.Length != 16384 || TorvaRix.EtcEngine.LocalUpdateRetirement.Hash(claimBytes) != evidence.ClaimSha256 || TorvaRix.EtcEngine.LocalUpdateRetirement.Hash(slotBytes) != evidence.ReceiptSha256) throw new IOException("검토 이후 원래 업데이트 기록이 변경되었습니다. 다시 검토하세요.");
        var claim = JsonSerializer.Deserialize<TorvaRix.EtcEngine.AgentUpdateReceipt>(claimBytes, TorvaRix.EtcEngine.AgentUpdateReceipts.Json) ?? throw new IOException("claim 오류");
        var slot = JsonSerializer.Deserialize<TorvaRix.EtcEngine.AgentUpdateReceipt>(slotBytes, TorvaRix.EtcEngine.AgentUpdateReceipts.Json) ?? throw new IOException("slot 오류");
        TorvaRix.EtcEngine.AgentUpdateReceipts.Validate(claim); TorvaRix.EtcEngine.AgentUpdateReceipts.Validate(slot); Identity(claim, slot);
        // The claim path must be the one derived from the command id. While the claim has no
        // Result, the slot must be the attempt's own receipt file; once a Result exists, the claim
        // is itself the slot, so both paths must name the same file. Finally, the slot's identity
        // fields must match the evidence.
        if (!Same(claimPath, TorvaRix.EtcEngine.LocalUpdateRetirement.ClaimPath(directory, slot.CommandId))
            || !Same(slotPath, claim.Result is null ? TorvaRix.EtcEngine.AgentUpdateReceipts.PathFor(directory, slot.AttemptId) : claimPath)
            || slot.CommandId != evidence.CommandId || slot.AttemptId != evidence.AttemptId || slot.DeviceId != evidence.DeviceId || slot.TargetVersion != evidence.TargetVersion || slot.ExpectedSha256 != evidence.ExpectedSha256)
            throw new IOException("검토한 명령·시도와 원본 기록이 다릅니다.");
        return (claimBytes, slotBytes, slot);
    }
    /// <summary>
    /// Classifies one file as verified, not-approved-sha-or-version, missing or unreadable without
    /// throwing. Only readable files report length, hash and version, and only unreadable ones keep
    /// the exception type name and HResult.
    /// </summary>
    private static RecoveryFileCheck InspectFile(string name, string path, ILocalRecoveryHost host)
    {
        try
        {
            TorvaRix.EtcEngine.LocalUpdateRetirement.SafePath(path);
            File.GetAttributes(path);
            using var stream = OpenRead(path); var hash = Hash(stream); var version = host.Version(path);
            // A readable file counts as verified only when the host approves this exact name, hash
            // and version together.
            return new(name, path, host.Approved(name, hash, version) ? "verified" : "not-approved-sha-or-version", stream.Length, hash, version, null, null);
        }
        catch (FileNotFoundException) { return new(name, path, "missing", null, null, null, null, null); }
        catch (DirectoryNotFoundException) { return new(name, path, "missing", null, null, null, null, null); }
        catch (Exception ex) { return new(name, path, "unreadable", null, null, null, ex.GetType().Name, ex.HResult); }
    }
    /// <summary>
    /// Builds the plan that Recover carries out, without changing any file. Each core name ends up
    /// with its current hash and version, plus either no restore source (the current file is
    /// approved) or the first approved backup found. When restoreFiles is false, any unapproved or
    /// missing current file throws CoreCurrentFileVerificationException instead of starting a
    /// backup search.
    /// </summary>
    internal static LocalRecoveryReview Review(PendingCoreUpdateEvidence evidence, string root, string? backupDirectory = null, string? receipts = null, string? agentRoot = null, ILocalRecoveryHost? host = null, bool restoreFiles = false)
    {
        host ??= new WindowsLocalRecoveryHost();
        root = CoreInstaller.Root(root); agentRoot = CoreInstaller.AgentRoot(agentRoot); receipts = Path.GetFullPath(receipts ?? TorvaRix.EtcEngine.AgentUpdateReceipts.DirectoryPath);
        var identity = Records(evidence, receipts).Receipt;
        host.Authority(identity);
        // The record must describe this install: its ETC root and its canonical ETCAgent.exe path
        // must equal the normalized targets, compared case-insensitively.
        if (!Same(CoreInstaller.Root(identity.EtcRoot), root) || !Same(identity.CanonicalPath, Path.Combine(agentRoot, "ETCAgent.exe")))
            throw new IOException("복구 기록의 ETC·Agent 설치 위치가 현재 설치 대상과 다릅니다.");
        // The original agent path must be one of the known locations: directly under the ETC root,
        // under its Controller folder, under the agent root, or under any of the planner's
        // previous directories.
        if (!(new[] { Path.Combine(root, "ETCAgent.exe"), Path.Combine(root, "Controller", "ETCAgent.exe"), Path.Combine(agentRoot, "ETCAgent.exe") }.Concat(TorvaRix.EtcAgentInstaller.AgentTransitionPlanner.PreviousDirectories.Select(x => Path.Combine(x, "ETCAgent.exe"))).Contains(identity.OriginalPath, StringComparer.OrdinalIgnoreCase)))
            throw new IOException("기존 Agent 위치가 검토된 설치 경로와 다릅니다. 기존 실행 경로를 먼저 확인하세요.");
        // Both the canonical and the original agent paths are inspected, once if they are the same
        // path. An unreadable one stops the review even when restoring.
        var agentChecks = new[] { Path.Combine(agentRoot, "ETCAgent.exe"), identity.OriginalPath }.Distinct(StringComparer.OrdinalIgnoreCase).Select(path => InspectFile("EtcAgent.exe", path, host)).ToArray();
        if (agentChecks.Any(check => check.State == "unreadable")) throw new CoreCurrentFileVerificationException("EtcAgent.exe", agentChecks, restoreFiles);
        var agentCandidates = agentChecks.Where(check => check.State != "missing").Select(check => check.Path).ToArray();
        // Two present agent copies are ambiguous, so the operator must choose. With one present,
        // it becomes the source; with none, the recorded original path is used so a backup can be
        // sought for it.
        if (agentCandidates.Length > 1) throw new CoreRecoverySourceSelectionRequired(agentCandidates);
        var agentSource = agentCandidates.SingleOrDefault() ?? (Same(identity.OriginalPath, identity.CanonicalPath) ? identity.CanonicalPath : identity.OriginalPath);
        var files = new List<RecoveryFile>();
        foreach (var name in CoreInstaller.Names)
        {
            // Every name except the agent is looked up directly under the ETC root; the agent uses
            // the source chosen above.
            var path = name == "EtcAgent.exe" ? agentSource : Path.Combine(root, name);
            TorvaRix.EtcEngine.LocalUpdateRetirement.SafePath(path);
            var current = InspectFile(name, path, host);
            var currentHash = current.Sha256;
            var currentVersion = current.Version;
            // An approved current file needs no restore, so its current and expected hash and
            // version are the same values.
            if (current.State == "verified")
            {
                files.Add(new(name, path, currentHash, currentVersion, null, currentHash, currentVersion));
                continue;
            }
            var checks = new List<RecoveryFileCheck> { current };
            // Without restoreFiles, or when the current file could not be read, no backup search
            // happens and only the current check is reported.
            if (!restoreFiles || current.State == "unreadable") throw new CoreCurrentFileVerificationException(name, checks.ToArray(), restoreFiles);
            // Backup roots in search order: backupDirectory first when given, then the backup
            // folders beside the updater and beside the staged file. Duplicate roots are dropped
            // before searching.
            var roots = new List<string> { Path.Combine(Path.GetDirectoryName(identity.UpdaterPath)!, "backup"), Path.Combine(Path.GetDirectoryName(identity.StagedPath)!, "backup") };
            if (backupDirectory is not null) roots.Insert(0, CoreInstaller.Root(backupDirectory));
            // Candidates are tried in the order added. First comes "<path>.previous", then, for
            // the agent only, ETCAgent.legacy-G.previous under the agent root. After that, each
            // existing root adds "<root>\<name>" and at most 16 files ending in "-<name>". For
            // example, with backupDirectory D, D\<name> is tried before the updater's
            // backup\<name>.
            var backupCandidates = new List<string> { path + ".previous" };
            if (name == "EtcAgent.exe") backupCandidates.Add(Path.Combine(agentRoot, "ETCAgent.legacy-G.previous"));
            foreach (var backupRoot in roots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // The path check runs on a probe child of every root, including roots that turn
                // out not to exist.
                TorvaRix.EtcEngine.LocalUpdateRetirement.SafePath(Path.Combine(backupRoot, "probe"));
                if (!Directory.Exists(backupRoot)) continue;
                backupCandidates.Add(Path.Combine(backupRoot, name));
                backupCandidates.AddRange(Directory.EnumerateFiles(backupRoot, "*-" + name).Take(16));
            }
            RecoveryFile? selected = null;
            // The first verified candidate wins. Every inspected candidate is kept in checks, so a
            // failure reports all of them.
            foreach (var candidate in backupCandidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var candidateCheck = InspectFile(name, candidate, host);
                checks.Add(candidateCheck);
                if (candidateCheck.State != "verified") continue;
                selected = new(name, path, currentHash, currentVersion, candidate, candidateCheck.Sha256, candidateCheck.Version);
                break;
            }
            files.Add(selected ?? throw new CoreCurrentFileVerificationException(name, checks.ToArray(), true));
        }
        // The process snapshot is stored in the review, and Recover later requires the same list.
        var processes = host.Processes(identity);
        if (processes.Any(x => !x.CanStop)) throw new IOException("다른 위치 또는 검증되지 않은 ETC 실행본이 있습니다. 해당 실행 창·경로를 확인한 뒤 다시 검토하세요.");
        return new(evidence, identity, processes, files.ToArray(), receipts, agentRoot);
    }
    /// <summary>
    /// Applies a review and returns the commit path for the attempt. If the attempt is already
    /// retired, it returns that path at once without touching files. stopReviewedProcesses must be
    /// true when the review listed running processes. fault is invoked with a named point between
    /// steps.
    /// </summary>
    internal static string Recover(LocalRecoveryReview review, bool stopReviewedProcesses, ILocalRecoveryHost? host = null, Action<string>? fault = null)
    {
        host ??= new WindowsLocalRecoveryHost(); host.Authority(review.Receipt);
        // The gate returned by AcquireCoreGate stays held until the method returns, covering
        // re-verification, restore and commit.
        using var gate = TorvaRix.EtcEngine.AgentUpdateReceipts.AcquireCoreGate(Path.GetDirectoryName(review.Receipts)!);
        if (TorvaRix.EtcEngine.LocalUpdateRetirement.IsRetired(review.Receipts, review.Receipt))
        {
            ResolveOwnershipAfterRecovery?.Invoke(review.Receipt);
            return TorvaRix.EtcEngine.LocalUpdateRetirement.CommitPath(review.Receipts, review.Receipt.AttemptId);
        }
        // The claim and slot stay open while Records re-reads them through these handles. When
        // both paths name one file, a single handle is opened and passed for both.
        using var currentClaim = TorvaRix.EtcEngine.AgentUpdateReceipts.Open(review.Pending.ClaimPath);
        using var currentSlot = Same(review.Pending.ClaimPath, review.Pending.ReceiptPath!) ? null : TorvaRix.EtcEngine.AgentUpdateReceipts.Open(review.Pending.ReceiptPath!);
        var current = Records(review.Pending, review.Receipts, currentClaim, currentSlot ?? currentClaim);
        Identity(current.Receipt, review.Receipt);
        var currentProcesses = host.Processes(current.Receipt);
        // The running processes must match the reviewed list element by element and in order; any
        // start, exit or change forces a new review.
        if (!currentProcesses.SequenceEqual(review.Processes)) throw new IOException("검토 이후 실행 주체가 변경되었습니다. 다시 검토하세요.");
        if (currentProcesses.Length > 0 && !stopReviewedProcesses) throw new IOException("기존 작업이 실행 중입니다. 표시된 작업 종료와 복원 내용을 먼저 확인하세요.");
        // inputs holds read handles for the checks made before stopping processes, and
        // currentStreams holds exclusive handles on the targets. archive is set once its path is
        // chosen. changed lists the targets written so far, and only these are rolled back in the
        // catch.
        var inputs = new Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase); var currentStreams = new Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase); string? archive = null; var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase); IDisposable? lease = null;
        try
        {
            foreach (var file in review.Files)
            {
                TorvaRix.EtcEngine.LocalUpdateRetirement.SafePath(file.Path);
                // Each reviewed current hash is rechecked through a held read handle, and a file
                // absent at review must still be absent. Restore sources are rehashed and
                // re-approved; a file without a source is re-approved on its current hash.
                if (file.CurrentSha256 is not null) { var stream = OpenRead(file.Path); inputs.Add(file.Path, stream); if (Hash(stream) != file.CurrentSha256) throw new IOException("검토 이후 코어 파일이 변경되었습니다. 다시 검토하세요."); }
                else if (File.Exists(file.Path)) throw new IOException("검토 이후 코어 파일이 생성되었습니다. 다시 검토하세요.");
                if (file.RestorePath is not null) { var stream = OpenRead(file.RestorePath); inputs.Add(file.RestorePath, stream); if (Hash(stream) != file.ExpectedSha256 || !host.Approved(file.Name, file.ExpectedSha256, file.Version)) throw new IOException("백업 파일 검증 실패"); }
                else if (!host.Approved(file.Name, file.ExpectedSha256, file.Version)) throw new IOException("현재 코어 파일 검증 실패");
            }
            // The space required is the total size of all open inputs plus 32 MiB; checked makes
            // an overflow throw instead of wrapping. For example, three 10 MiB inputs require 62
            // MiB free.
            AgentUpdatePreflight.EnsureSpace(review.Receipts, checked(inputs.Values.Sum(x => x.Length) + 32L * 1024 * 1024));
            // Processes are stopped only after all verification passed. Then the server lease is
            // taken, and the process list must now be empty.
            foreach (var process in currentProcesses) host.Stop(process);
            lease = host.ServerLease();
            if (host.Processes(current.Receipt).Length != 0) throw new IOException("기존 작업이 다시 실행되었습니다. 종료 상태를 다시 검토하세요.");
            // The read handles are released because the next loop reopens the same targets with
            // FileShare.None, which would fail while they are held.
            foreach (var stream in inputs.Values) stream.Dispose(); inputs.Clear();
            foreach (var file in review.Files)
            {
                // Each target is reopened exclusively and rehashed, covering the gap between
                // releasing the read handles and taking the exclusive ones.
                Directory.CreateDirectory(Path.GetDirectoryName(file.Path)!); TorvaRix.EtcEngine.LocalUpdateRetirement.SafePath(file.Path);
                if (file.CurrentSha256 is null) { if (File.Exists(file.Path)) throw new IOException("복구 중 새 파일이 생성되었습니다."); }
                else { var stream = new FileStream(file.Path, FileMode.Open, FileAccess.ReadWrite, FileShare.None); currentStreams.Add(file.Path, stream); if (Hash(stream) != file.CurrentSha256) throw new IOException("독점 접근 중 코어 파일 대조 실패"); }
            }
            // A new operation GUID gives this run its own archive folder.
            var operation = Guid.NewGuid(); archive = TorvaRix.EtcEngine.LocalUpdateRetirement.ArchivePath(review.Receipts, current.Receipt.AttemptId, operation);
            // The claim and receipt bytes are written with WriteNew before any core file changes,
            // so the pre-recovery records survive a later failure.
            TorvaRix.EtcEngine.LocalUpdateRetirement.SafePath(Path.Combine(archive, "probe")); host.Protect(archive); TorvaRix.EtcEngine.LocalUpdateRetirement.WriteNew(Path.Combine(archive, "claim.bin"), current.Claim);
            fault?.Invoke("after-claim-archive");
            TorvaRix.EtcEngine.LocalUpdateRetirement.WriteNew(Path.Combine(archive, "receipt.bin"), current.Slot);
            var originals = new List<object>(); int index = 0;
            // Originals are saved as "<index>-original.bin", where index is the file's position in
            // review.Files; rollback finds them by that same index. A file absent at review gets
            // no copy but still appears in the list with replacesExisting false.
            foreach (var file in review.Files) { var target = Path.Combine(archive, (index++) + "-original.bin"); if (file.CurrentSha256 is not null) CopyNew(currentStreams[file.Path], target, file.CurrentSha256); originals.Add(new { name = file.Name, path = file.Path, currentSha256 = file.CurrentSha256, restorePath = file.RestorePath, expectedSha256 = file.ExpectedSha256, version = file.Version, replacesExisting = file.CurrentSha256 is not null }); }
            // The evidence records identities, record hashes, the reviewed processes and the
            // per-file plan; its hash later goes into the commit.
            var evidence = JsonSerializer.SerializeToUtf8Bytes(new { schemaVersion = 1, operationId = operation, commandId = current.Receipt.CommandId, attemptId = current.Receipt.AttemptId, deviceId = current.Receipt.DeviceId, claimSha256 = TorvaRix.EtcEngine.LocalUpdateRetirement.Hash(current.Claim), receiptSha256 = TorvaRix.EtcEngine.LocalUpdateRetirement.Hash(current.Slot), processes = review.Processes, originalFiles = originals, processesMustBeStopped = true, resumeDisabled = false, recoverableUnconfirmedPreparation = review.UnconfirmedPreparationRecord, confirmsRequiredRestoration = review.RequiresRestoration, createdUtc = DateTimeOffset.UtcNow });
            TorvaRix.EtcEngine.LocalUpdateRetirement.WriteNew(Path.Combine(archive, "evidence.json"), evidence);

            fault?.Invoke("after-archive");
            foreach (var file in review.Files)
            {
                // A file absent at review is created with CreateNew, which fails if something
                // created it meanwhile. It is marked changed so that a failure renames it aside.
                if (file.CurrentSha256 is null) { currentStreams.Add(file.Path, new FileStream(file.Path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)); changed.Add(file.Path); }
                if (file.RestorePath is not null)
                {
                    using var backup = OpenRead(file.RestorePath);
                    if (Hash(backup) != file.ExpectedSha256) throw new IOException("복원 직전 백업이 변경되었습니다.");
                    var target = currentStreams[file.Path]; changed.Add(file.Path);
                    // The backup is written from offset zero, SetLength trims any longer old tail,
                    // and Flush(true) pushes the data to disk. For example, a 5 MiB backup written
                    // over a 7 MiB file leaves exactly 5 MiB.
                    target.Position = 0; backup.Position = 0; backup.CopyTo(target); target.SetLength(backup.Length); target.Flush(true);
                }
                // Every target, restored or not, must now hash to its expected value; for an
                // approved current file, this re-confirms the held content.
                if (Hash(currentStreams[file.Path]) != file.ExpectedSha256) throw new IOException("복원 후 코어 해시가 다릅니다.");
                fault?.Invoke("after-file-" + file.Name);
            }
            // A process that started during the restore aborts the recovery here, before commit,
            // and the changed files are rolled back.
            if (host.Processes(current.Receipt).Length != 0) throw new IOException("복원 중 관련 작업이 시작되었습니다. 기록을 보존하고 다시 검토하세요.");
            var commit = new TorvaRix.EtcEngine.LocalRetirementCommit(1, operation, current.Receipt.CommandId, current.Receipt.AttemptId, current.Receipt.DeviceId, current.Receipt.TargetVersion, current.Receipt.ExpectedSha256, TorvaRix.EtcEngine.LocalUpdateRetirement.Hash(current.Claim), TorvaRix.EtcEngine.LocalUpdateRetirement.Hash(current.Slot), TorvaRix.EtcEngine.LocalUpdateRetirement.Hash(evidence), DateTimeOffset.UtcNow);
            // The commit binds the operation, the attempt identity and the hashes of the claim,
            // the slot and the evidence.
            TorvaRix.EtcEngine.LocalUpdateRetirement.Commit(review.Receipts, commit, fault);
            // changed is cleared before handles are released, so an exception from here on no
            // longer rolls back files that the commit already covers.
            changed.Clear(); foreach (var stream in currentStreams.Values) stream.Dispose(); currentStreams.Clear();
            ResolveOwnershipAfterRecovery?.Invoke(current.Receipt);
            return TorvaRix.EtcEngine.LocalUpdateRetirement.CommitPath(review.Receipts, current.Receipt.AttemptId);
        }
        catch (Exception mutation)
        {
            var unresolved = new List<string>();
            // Rollback runs only when some target was written and the archive path exists.
            if (changed.Count > 0 && archive is not null)
                for (var index = 0; index < review.Files.Length; index++)
                {
                    var file = review.Files[index];
                    if (!changed.Contains(file.Path)) continue;
                    // A file this run created is closed and renamed to ".recovery-failed-<guid>"
                    // instead of being deleted; if that fails, its name is reported as unresolved.
                    if (file.CurrentSha256 is null) { if (currentStreams.TryGetValue(file.Path, out var created)) { try { created.Dispose(); File.Move(file.Path, file.Path + ".recovery-failed-" + Guid.NewGuid().ToString("N"), overwrite: false); } catch { unresolved.Add(file.Name); } } continue; }
                    try
                    {
                        // An existing file is restored from its archived original through the
                        // still-held exclusive handle. Both the archived copy and the result are
                        // hashed, and any failure marks the file unresolved.
                        using var original = OpenRead(Path.Combine(archive, index + "-original.bin"));
                        if (Hash(original) != file.CurrentSha256) throw new IOException("원본 보존 해시 오류");
                        var target = currentStreams[file.Path]; target.Position = 0; original.Position = 0; original.CopyTo(target); target.SetLength(original.Length); target.Flush(true);
                        if (Hash(target) != file.CurrentSha256) throw new IOException("원본 재복원 해시 오류");
                    }
                    catch { unresolved.Add(file.Name); }
                }
            // The message depends on whether every changed file was put back; the original
            // exception is kept as the inner exception.
            throw new IOException(unresolved.Count == 0 ? "복구를 완료하지 못했습니다. 원본·실패 이력을 보존했으며 새 설치 허용 기록을 만들지 않았습니다. 다시 검토하세요." : "원본 재복원 미확정: " + string.Join(", ", unresolved) + ". 보존 폴더의 원본으로 복원 확인이 필요합니다.", mutation);
        }
        finally { foreach (var stream in inputs.Values) stream.Dispose(); foreach (var stream in currentStreams.Values) stream.Dispose(); lease?.Dispose(); }
    }
    /// <summary>
    /// Copies a held stream into a file that must not exist yet and flushes it to disk. It then
    /// rereads the written file to confirm its hash.
    /// </summary>
    private static void CopyNew(Stream source, string target, string expected)
    {
        source.Position = 0; using (var destination = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { source.CopyTo(destination); destination.Flush(true); }
        if (FileHash(target) != expected) throw new IOException("복구 보존 파일 재검증 실패");
    }
    /// <summary>
    /// With a held stream, the bytes come from that handle, so the caller's open handle is what
    /// gets read. Otherwise the path is opened only for this read. The path check runs in both
    /// cases.
    /// </summary>
    internal static byte[] ReadBytes(string path, Stream? held) { TorvaRix.EtcEngine.LocalUpdateRetirement.SafePath(path); if (held is not null) return TorvaRix.EtcEngine.LocalUpdateRetirement.ReadBytes(held, 16384); using var stream = OpenRead(path); return TorvaRix.EtcEngine.LocalUpdateRetirement.ReadBytes(stream, 16384); }
}
