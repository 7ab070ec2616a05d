/*
 * Installs, updates and removes an agent executable under a data root, and keeps a JSON receipt in
 * a protected state directory as evidence of what it owns. Each public operation takes an
 * exclusive lock file in the state directory and captures an AgentState snapshot through the
 * injected runtime. It checks that snapshot against the receipt, then moves the receipt through
 * stages using atomic pending-file writes. Install backs up original files before running setup,
 * Uninstall verifies those backups and restores them, and UpdateExecutable records per-operation
 * evidence under agent-executable-updates. BeginAuthorizedCoreUpdate opens a journaled session
 * that lets an external core update move ownership to a new executable, and
 * ResolveAuthorizedCoreUpdate finishes or rolls back a journal left behind. Paths pass through
 * Safe, which requires absolute paths and rejects reparse points on every existing ancestor.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TorvaRix.UtilitySuiteInstaller.AgentMaintenance;

/// <summary>
/// Holds no state apart from the runtime. All persistent state lives in files under the caller's
/// state root and is re-read on every call, so one instance can serve any number of operations.
/// </summary>
public sealed class AgentMaintenanceService
{
    public AgentMaintenanceService(IAgentMaintenanceRuntime runtime)
    {
        _runtime = runtime;
    }

    /// <summary>
    /// Supplies every snapshot, protection step, setup invocation and process action; this class
    /// only decides what may happen and records it.
    /// </summary>
    private readonly IAgentMaintenanceRuntime _runtime;
    /// <summary>
    /// Indented options shared by receipts, journals and operation manifests. Receipt hashes
    /// computed in memory from bytes serialized with these options are later compared with hashes
    /// of the files written from those same bytes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Returns the uppercase hex SHA-256 of the file content, always 64 characters from
    /// Convert.ToHexString. Every hash comparison in this class relies on that uppercase form,
    /// which is why callers upper-case an expected setup hash before comparing.
    /// </summary>
    public static string Hash(string file)
    {
        Safe(file);
        FileSafety.RejectAlias(file);
        using var s = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(s));
    }

    /// <summary>
    /// Normalizes an absolute path, then walks from it up to the volume root and throws if any
    /// existing component has the ReparsePoint attribute. Components that do not exist yet are
    /// skipped, so the same check can vet a path that is about to be created. Relative paths are
    /// rejected before normalization.
    /// </summary>
    public static string Safe(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new IOException("Absolute path required");
        var full = Path.GetFullPath(path);
        // For example, C:\a\b\c checks C:\a\b\c, then C:\a\b, C:\a and C:\. GetDirectoryName then
        // returns null and the loop ends.
        for (var current = full; current is not null; current = Path.GetDirectoryName(current))
        {
            try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse path blocked"); }
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        }
        return full;
    }

    /// <summary>
    /// There is one receipt per state root, and every operation reads and writes exactly this file
    /// name. Safe runs on the root each time the path is built.
    /// </summary>
    private static string Ledger(string stateRoot) => Path.Combine(Safe(stateRoot), "agent-receipt.json");

    /// <summary>
    /// Writes a receipt crash-consistently. The receipt is serialized and capped at 8 MiB, written
    /// write-through to a sibling .pending file and flushed to disk. A move then replaces the
    /// target, so readers see either the whole old receipt or the whole new one.
    /// </summary>
    private static void Write(string path, AgentReceipt value)
    {
        var content = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        if (content.Length > 8 * 1024 * 1024) throw new IOException("Receipt metadata limit exceeded");
        // The pending name is fixed. A leftover from an earlier interrupted write is overwritten
        // by FileMode.Create once it passes the alias check.
        var pending = path + ".pending";
        Safe(pending);
        if (File.Exists(pending)) FileSafety.RejectAlias(pending);
        using (var s = new FileStream(pending, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { s.Write(content); s.Flush(true); }
        File.Move(pending, path, true);
    }

    /// <summary>
    /// Checks structural equality by comparing default JSON serializations. Property order and
    /// array order both count, so two snapshots listing the same files in a different order compare
    /// unequal.
    /// </summary>
    private static bool Same<T>(T a, T b) => JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);
    /// <summary>
    /// Tells an absent file (null) apart from an existing one (its hash). A directory at the path
    /// throws instead of returning null, so a directory never passes as a missing file.
    /// </summary>
    public static string? FileHashOrNull(string path)
    {
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.Directory) != 0) throw new IOException("File target is a directory");
            return Hash(Safe(path));
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }
    /// <summary>
    /// Compares the parts of a snapshot that ownership covers: files, registrations, both roots and
    /// the device binding. Processes, readiness and protected files are ignored because they
    /// legitimately change when the agent is stopped or started.
    /// </summary>
    private static bool SameRegistrationFiles(AgentState a, AgentState b) => Same(a.Files, b.Files)
        && Same(a.Registrations, b.Registrations)
        && a.CanonicalDirectory == b.CanonicalDirectory && a.DataRoot == b.DataRoot
        && a.DeviceBindingSha256 == b.DeviceBindingSha256;

    /// <summary>
    /// Progress callbacks are advisory. Any exception thrown by the observer is swallowed so a
    /// reporting failure cannot abort a half-finished transaction.
    /// </summary>
    private static void ReportAgentProgress(Action<string>? observer, string phase)
    {
        try { observer?.Invoke(phase); } catch { }
    }

    /// <summary>
    /// Read-only check. The result is ready when there are no blockers and either no manual stop,
    /// or executable-only mode with nothing running. The second flag is false because nothing
    /// changed, and the third reports whether a receipt exists. Any exception, such as a relative
    /// path, becomes blocked with its message instead of propagating.
    /// </summary>
    public AgentMaintenanceResult Preflight(string etcRoot, string stateRoot)
    {
        try
        {
            var s = _runtime.Capture(Safe(etcRoot));
            return new AgentMaintenanceResult(
                s.Blockers.Length == 0 && (!s.ManualStop || (_runtime.ExecutableOnly && s.Processes.Length == 0)) ? "ready" : "blocked",
                false, File.Exists(Ledger(stateRoot)),
                s.ManualStop ? (_runtime.ExecutableOnly && s.Processes.Length == 0 ? "Manual stop retained; executable-only replacement without startup" : "Manual stop is preserved; installation blocked") : string.Join("; ", s.Blockers), null);
        }
        catch (Exception ex) { return new AgentMaintenanceResult("blocked", false, false, ex.Message, null); }
    }

    /// <summary>
    /// Does a fresh install, or an update of an agent it does not yet own, and acquires removal
    /// ownership. Steps run in order: verify the setup hash, protect and lock the state directory,
    /// refuse while a core handoff is pending, archive an ended receipt, then snapshot and back up
    /// originals. Prepared and then invoking are persisted before setup runs, so a crash leaves a
    /// non-ended receipt that blocks later installs.
    /// </summary>
    public AgentMaintenanceResult Install(string verifiedSetupPath, string setupSha, string etcRoot, string stateRoot, Action<string>? progress = null)
    {
        ReportAgentProgress(progress, "사전 확인");
        // Declared outside the try so the catch can report the receipt path, and whether a receipt
        // was written during this call.
        string? archive = null;
        AgentReceipt? prepared = null;
        try
        {
            var source = Safe(verifiedSetupPath);
            // Hash returns uppercase hex, so an expected hash supplied in lowercase still matches
            // after ToUpperInvariant.
            if (Hash(source) != setupSha.ToUpperInvariant()) throw new IOException("Setup SHA mismatch");
            Safe(etcRoot);
            var stateDirectory = Safe(stateRoot);
            // Protection is applied and then verified before anything is written inside the state
            // directory.
            Directory.CreateDirectory(stateDirectory); _runtime.Protect(stateDirectory); _runtime.VerifyProtected(stateDirectory);
            // FileShare.None makes a concurrent operation on the same state root fail when it
            // opens the lock. The lock is held until the method returns, and the lock file itself
            // is never deleted.
            using var lockFile = new FileStream(Path.Combine(stateDirectory, "agent-maintenance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // An unfinished core ownership handoff means the receipt may be mid-transition, so no
            // install may start.
            AssertNoPendingCoreHandoff(stateDirectory);
            archive = Ledger(stateDirectory);
            // Only an ended receipt (removed or unowned-already-current) may be replaced. It is
            // moved into agent-history instead of being overwritten.
            if (File.Exists(archive))
            {
                // The hash is taken before validation and checked again just before and after the
                // move. A receipt that changes concurrently is therefore never archived under its
                // old identity.
                var identity = Hash(archive);
                var ended = JsonSerializer.Deserialize<AgentReceipt>(ReadBounded(archive)) ?? throw new IOException("Invalid existing receipt");
                ValidateReceipt(ended, stateDirectory, etcRoot);
                if (ended.Stage is not ("removed" or "unowned-already-current")) throw new IOException("Existing owned/pending receipt requires review or uninstall; never overwrite ownership");
                var currentEnd = _runtime.Capture(etcRoot);
                // The ended receipt must describe the same canonical directory and data root as
                // the machine now. Otherwise it belongs to a different installation.
                if (currentEnd.CanonicalDirectory != ended.Before.CanonicalDirectory || currentEnd.DataRoot != ended.Before.DataRoot) throw new IOException("Ended receipt current root mismatch");
                var history = Path.Combine(stateDirectory, "agent-history"); Safe(history); Directory.CreateDirectory(history); _runtime.Protect(history); _runtime.VerifyProtected(history);
                if (Hash(archive) != identity) throw new IOException("Ended receipt changed before archive");
                // The receipt id plus a fresh GUID, so archiving receipts with the same id twice
                // never collides.
                var destination = Path.Combine(history, ended.Id + "-" + Guid.NewGuid().ToString("N") + ".json");
                File.Move(archive, destination);
                if (Hash(destination) != identity) throw new IOException("Archived receipt readback failed");
            }
            var before = _runtime.Capture(etcRoot);
            // A manual stop blocks unless the runtime is executable-only and nothing is running,
            // the same rule Preflight applies.
            if (before.ManualStop && (!_runtime.ExecutableOnly || before.Processes.Length != 0)) throw new IOException("Manual stop is preserved; installation blocked");
            if (before.Blockers.Length != 0) throw new IOException(string.Join("; ", before.Blockers));
            // Mode is update when the snapshot already lists an ETCAgent.exe with a hash, where a
            // null hash means the file is absent; otherwise it is fresh. ValidateReceipt accepts
            // only these two values.
            var mode = before.Files.Any(x => Path.GetFileName(x.Path).Equals("ETCAgent.exe", StringComparison.OrdinalIgnoreCase) && x.Sha256 is not null) ? "update" : "fresh";
            var id = Guid.NewGuid().ToString("N");
            // Backups go under agent-backups/<id>, the only location ValidateReceipt accepts for
            // this receipt's backups.
            var backupDir = Path.Combine(stateDirectory, "agent-backups", id); Directory.CreateDirectory(backupDir); _runtime.Protect(backupDir);
            var backups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ReportAgentProgress(progress, "원본 백업");
            // Only files that existed get a backup. A file that was absent is restored later by
            // deleting it.
            foreach (var f in before.Files.Where(x => x.Sha256 is not null))
            {
                Safe(f.Path);
                // Each original is hashed again right before copying, so its backup provably
                // matches the snapshot. Backups are numbered from 0000, so the second file becomes
                // 0001.original.
                if (Hash(f.Path) != f.Sha256) throw new IOException("Before file changed");
                var backup = Path.Combine(backupDir, backups.Count.ToString("D4") + ".original");
                // Copy with overwrite set to false fails if a backup name is already taken, and
                // the copy is hashed again to confirm it.
                File.Copy(f.Path, backup, false); if (Hash(backup) != f.Sha256) throw new IOException("Backup verification failed");
                backups.Add(f.Path, backup);
            }
            // Schema 1 at stage prepared, with no after snapshot yet and no owner bindings.
            prepared = new AgentReceipt(1, id, mode, setupSha, "prepared", before, null, backups);
            Write(archive, prepared);
            // Setup runs only if a fresh snapshot still equals the one the backups were taken
            // from.
            if (!Same(before, _runtime.Capture(etcRoot))) throw new IOException("State changed before setup invocation");
            // Invoking is recorded before the call, so a crash during setup leaves evidence that
            // setup may have changed files.
            prepared = prepared with { Stage = "invoking" }; Write(archive, prepared);
            ReportAgentProgress(progress, "교체·시작 검증");
            // If the runtime throws AgentSetupChildPendingException for a child that has not
            // exited, the catch reports pending-child instead of blocked.
            var code = _runtime.InvokeSetup(source, setupSha, etcRoot, before);
            ReportAgentProgress(progress, "인증·설정 보호 및 시작 결과 확인");
            var after = _runtime.Capture(etcRoot);
            // The after snapshot and the runtime's transaction proof are saved before any
            // acceptance check. A rejected outcome therefore still leaves its evidence in the
            // receipt.
            prepared = prepared with { After = after, Stage = "observed", TransactionProof = _runtime.TransactionProof };
            Write(archive, prepared);
            // Each protected file from before must reappear with the same path and hash. Extra
            // protected files that appear after setup are allowed.
            foreach (var protectedFile in before.ProtectedFiles ?? Array.Empty<AgentFile>())
                if (!(after.ProtectedFiles ?? Array.Empty<AgentFile>()).Any(x => x.Path == protectedFile.Path && x.Sha256 == protectedFile.Sha256)) throw new IOException("Existing identity/auth/certificate changed; preserve for review");
            if (string.IsNullOrWhiteSpace(prepared.TransactionProof)) throw new IOException("Setup transaction proof missing");
            // A device binding that was absent before may appear, but one that already existed
            // must not change.
            if (before.DeviceBindingSha256 is not null && before.DeviceBindingSha256 != after.DeviceBindingSha256) throw new IOException("Immutable device identity binding changed");
            // Executable-only applies only when nothing ran before or after and registrations are
            // untouched. In that case the startup and server-process checks below are skipped.
            var executableOnly = _runtime.ExecutableOnly && before.Processes.Length == 0 && after.Processes.Length == 0 && Same(before.Registrations, after.Registrations);
            // Startup counts as proven when StartupVerified is true, or when Readiness is unknown
            // and LocalReady is true. For example, unknown readiness with LocalReady true passes
            // while StartupVerified is false. Any other readiness value with StartupVerified false
            // fails.
            if (code != 0 || (!executableOnly && !after.StartupVerified && (after.Readiness is not "unknown" || !after.LocalReady))
                || after.Blockers.Length != 0 || after.ManualStop != before.ManualStop || !after.Files.Any(x => Path.GetFileName(x.Path).Equals("ETCAgent.exe", StringComparison.OrdinalIgnoreCase) && x.Sha256 is not null)
                || (!executableOnly && !after.Processes.Any(x => x.Role == "server")))
                throw new IOException("Setup exit/readback incomplete; preserve receipt for review");
            // The runtime's no-transaction proof is accepted only when the machine did not change.
            if (prepared.TransactionProof == "already-current-no-transaction" && !Same(before, after)) throw new IOException("No installer transaction for changed state");
            // An unchanged machine means setup found the agent already current. The receipt ends
            // as unowned-already-current, which Uninstall refuses and a later Install may archive,
            // so nothing this call did not install can be removed.
            if (Same(before, after))
            {
                prepared = prepared with { Stage = "unowned-already-current" }; Write(archive, prepared);
                return new AgentMaintenanceResult("already-current", true, false, "Existing identical installation observed; no removal ownership acquired", archive);
            }
            // Owner bindings come from the runtime's view of the after snapshot. They later decide
            // which running processes Uninstall and the core update may accept.
            prepared = prepared with { Stage = "committed", OwnerBindings = _runtime.StartupOwnerBindings(after) }; Write(archive, prepared);
            // Result states: committed-stopped when executable-only, committed when LocalReady,
            // otherwise installed-waiting-approval. The receipt path is returned in every case.
            return new AgentMaintenanceResult(executableOnly ? "committed-stopped" : after.LocalReady ? "committed" : "installed-waiting-approval", true, true,
                executableOnly ? "Agent executable updated; original stopped lifecycle retained without task start"
                : after.LocalReady ? "Agent startup attested; central approval and field acceptance unverified"
                : "Agent files/startup installed and owned; diagnostic-only identity approval pending; files and original authentication preserved", archive);
        }
        catch (Exception ex) { return new AgentMaintenanceResult(ex is AgentSetupChildPendingException pending && !pending.Exited ? "pending-child" : "blocked", false, prepared is not null, ex.Message, archive); }
    }

    /// <summary>
    /// Reverses a committed install only when the machine still matches the receipt's after
    /// snapshot exactly. The order is: lock, validate, fence, compare, verify backups, confirm each
    /// process is owned, mark removing, stop, restore registrations and files, read back, possibly
    /// restart the original, mark removed. A failure before removing has changed nothing; a failure
    /// after it is reported as partial.
    /// </summary>
    public AgentMaintenanceResult Uninstall(string etcRoot, string stateRoot, Action<string>? progress = null)
    {
        ReportAgentProgress(progress, "제거 소유권 확인");
        string? archive = null;
        AgentReceipt? receipt = null;
        try
        {
            // Unlike Install, the state directory must already exist and be protected; Uninstall
            // never creates it.
            archive = Ledger(stateRoot); _runtime.VerifyProtected(Safe(stateRoot));
            using var lockFile = new FileStream(Path.Combine(Safe(stateRoot), "agent-maintenance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            AssertNoPendingCoreHandoff(stateRoot);
            receipt = JsonSerializer.Deserialize<AgentReceipt>(ReadBounded(archive)) ?? throw new IOException("Receipt missing");
            ValidateReceipt(receipt, stateRoot, etcRoot);
            // Repeating the call is harmless: a removed receipt returns removed without touching
            // anything.
            if (receipt.Stage == "removed") return new AgentMaintenanceResult("removed", false, false, "Previously removed receipt; no mutation", archive);
            if (receipt.Stage != "committed" || receipt.After is null) throw new IOException("Incomplete/unknown receipt requires recovery review");
            // The runtime fence is held for the rest of the method and released when it returns,
            // including on exceptions.
            using var fence = _runtime.FenceUninstall(etcRoot);
            var current = _runtime.Capture(etcRoot);
            // A blocker, or any drift from the after snapshot in files, registrations, roots or
            // binding, stops removal before any process is touched.
            if (current.Blockers.Length != 0 || !SameRegistrationFiles(receipt.After, current)) throw new IOException("Current state differs from exact owned after snapshot; all changes preserved");
            // Verify every original backup before stopping/removing any owned process.
            foreach (var file in receipt.Before.Files.Where(x => x.Sha256 is not null))
                if (!receipt.Backups.TryGetValue(file.Path, out var backup) || !File.Exists(Safe(backup)) || Hash(backup) != file.Sha256) throw new IOException("Original backup missing or modified");
            foreach (var process in current.Processes)
            {
                // Single throws unless the after files hold exactly one ETCAgent.exe. It is
                // resolved inside the loop, so it is never evaluated when no process is running.
                var owned = receipt.After.Files.Single(x => Path.GetFileName(x.Path).Equals("ETCAgent.exe", StringComparison.OrdinalIgnoreCase));
                // A process counts as owned only when its image path and hash equal those of the
                // owned executable and its role is server or tray.
                var ownedProcess = process.Path == owned.Path && process.Sha256 == owned.Sha256 && process.Role is "server" or "tray";
                if (ownedProcess && !string.IsNullOrWhiteSpace(process.OwnerSid))
                {
                    // When the receipt has no stored bindings, this falls back to role and SID
                    // pairs taken from the after snapshot's processes.
                    var owners = receipt.OwnerBindings ?? receipt.After.Processes.Select(x => new AgentOwnerBinding(x.Role, x.OwnerSid!)).ToArray();
                    if (owners.Any(x => x.Role == process.Role && x.OwnerSid == process.OwnerSid)) continue;
                }
                // A process that is not owned, has no owner SID, or matches no binding aborts
                // before the receipt changes.
                throw new IOException("Current process ownership/role/SID is unknown");
            }
            ReportAgentProgress(progress, "원본 복귀");
            // Removing is saved before the first stop. A failure after this point is then reported
            // as partial, and the receipt is never mistaken for an untouched install.
            receipt = receipt with { Stage = "removing" }; Write(archive, receipt);
            foreach (var process in current.Processes) _runtime.StopExact(process);
            var stopped = _runtime.Capture(etcRoot);
            // Stopping must leave zero processes and change nothing that ownership covers,
            // including the manual-stop flag, before any file is restored.
            if (stopped.Processes.Length != 0 || !SameRegistrationFiles(current, stopped) || stopped.ManualStop != current.ManualStop) throw new IOException("Stop/readback changed ownership; no file restoration");
            // Each after registration is paired with the before registration of the same kind and
            // key. Single throws unless exactly one matches, and ValidateReceipt's order check
            // makes the keys line up.
            for (var i = 0; i < receipt.After.Registrations.Length; i++)
            {
                var registration = receipt.After.Registrations[i];
                var original = receipt.Before.Registrations.Single(x => x.Kind == registration.Kind && x.Key == registration.Key);
                _runtime.RestoreRegistration(registration, original);
            }
            // For each owned file, confirm it still has its after hash, then delete it if it was
            // absent before. Otherwise copy the backup to a unique temporary name beside the
            // target and move it over the target, so the target is replaced by a rename instead of
            // being written in place.
            foreach (var file in receipt.After.Files)
            {
                var original = receipt.Before.Files.Single(x => x.Path == file.Path);
                Safe(file.Path);
                if (FileHashOrNull(file.Path) != file.Sha256) throw new IOException("Owned file changed during removal");
                if (original.Sha256 is null) { if (File.Exists(file.Path)) File.Delete(file.Path); }
                else { var source = Safe(receipt.Backups[original.Path]); var temp = file.Path + ".suite-restore-" + Guid.NewGuid().ToString("N"); File.Copy(source, temp, false); File.Move(temp, file.Path, true); }
            }
            // The readback must equal the before snapshot in files, registrations, roots and
            // binding, with nothing running.
            var restored = _runtime.Capture(etcRoot);
            if (!SameRegistrationFiles(receipt.Before, restored) || restored.Processes.Length != 0) throw new IOException("Original file/registration readback incomplete");
            // The original is restarted only when it had processes before install, and neither the
            // install-time nor the removal-time state had a manual stop.
            if (receipt.Before.Processes.Length != 0 && !current.ManualStop && !receipt.Before.ManualStop) _runtime.RestartOriginal(receipt.Before);
            receipt = receipt with { Stage = "removed" }; Write(archive, receipt);
            return new AgentMaintenanceResult("removed", false, false, receipt.Mode == "fresh" ? "Exact owned Agent removed; identity/cert/data preserved" : "Original binary/startup restored; identity/cert/data preserved", archive);
        }
        catch (Exception ex) { return new AgentMaintenanceResult(receipt?.Stage == "removing" ? "partial" : "blocked", false, true, ex.Message, archive); }
    }

    /// <summary>
    /// Reads a whole file after Safe and rejects anything over 8 MiB. The checked cast and
    /// ReadExactly guarantee the returned array holds the full length, or an exception is thrown.
    /// </summary>
    private static byte[] ReadBounded(string path)
    {
        Safe(path);
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (s.Length > 8 * 1024 * 1024) throw new IOException("Receipt too large");
        var b = new byte[checked((int)s.Length)];
        s.ReadExactly(b);
        return b;
    }

    /// <summary>
    /// Rejects a receipt whose shape, identifiers or paths do not fit this installation, before any
    /// of its paths are used. Limits: exactly two before files, at most two backups, eight before
    /// registrations, sixteen processes before or after, sixteen owner bindings, 64 core
    /// transitions and 2000 protected files.
    /// </summary>
    private static void ValidateReceipt(AgentReceipt r, string root, string etc)
    {
        if (r.OwnerBindings?.Length > 16 || r.CoreTransitions?.Length > 64 || r.Before.Files.Length != 2 || r.Before.Registrations.Length > 8
            || r.Before.Processes.Length > 16 || r.After?.Processes.Length > 16 || r.Before.ProtectedFiles?.Length > 2000 || r.Backups.Count > 2)
            throw new IOException("Receipt shape/size exceeded");
        // The two before paths must differ even when case is ignored. Every non-null hash must be
        // 64 uppercase hex characters, the form Hash produces, so a lowercase hash fails.
        if (r.Before.Files.Select(x => x.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 2 ||
            r.Before.Files.Any(x => x.Sha256 is not null && !Regex.IsMatch(x.Sha256, "^[A-F0-9]{64}$")) ||
            (r.After is not null && r.After.Files.Any(x => x.Sha256 is not null && !Regex.IsMatch(x.Sha256, "^[A-F0-9]{64}$"))))
            throw new IOException("Invalid or duplicate file hash/path");
        // Only schema 1, a known mode, and an id in 32-digit GUID "N" format are accepted.
        if (r.Schema != 1 || r.Mode is not ("fresh" or "update") || !Guid.TryParseExact(r.Id, "N", out _))
            throw new IOException("Invalid receipt");
        // The before data root must equal the normalized etc root passed in, and an after snapshot
        // must keep that same root.
        if (r.Before.DataRoot != Safe(etc) || (r.After is not null && r.After.DataRoot != r.Before.DataRoot)) throw new IOException("Receipt root mismatch");
        var canonical = Safe(r.Before.CanonicalDirectory);
        if (r.After is not null && r.After.CanonicalDirectory != canonical) throw new IOException("Canonical mismatch");
        // The two before files must be exactly ETCAgent.exe and etc-root.txt in the canonical
        // directory, so a receipt cannot direct restoration to other paths. Since both paths are
        // distinct, each name appears exactly once.
        foreach (var f in r.Before.Files)
        {
            var normalized = Safe(f.Path);
            if (normalized != Path.Combine(canonical, "ETCAgent.exe") && normalized != Path.Combine(canonical, "etc-root.txt")) throw new IOException("Foreign receipt file");
        }
        foreach (var b in r.Backups.Values)
        {
            var normalized = Safe(b);
            // The trailing separator stops a sibling such as agent-backups/<id>x from passing the
            // prefix test.
            var backupRoot = Path.Combine(Safe(root), "agent-backups", r.Id) + Path.DirectorySeparatorChar;
            if (!normalized.StartsWith(backupRoot, StringComparison.OrdinalIgnoreCase)) throw new IOException("Foreign backup path");
        }
        // After files and registrations must list the same paths and the same kind/key pairs in
        // the same order as before. Uninstall's pairing and restore loop rely on this.
        if (r.After is not null && (!Same(r.Before.Files.Select(x => x.Path).ToArray(), r.After.Files.Select(x => x.Path).ToArray()) || !Same(r.Before.Registrations.Select(x => new { x.Kind, x.Key }).ToArray(), r.After.Registrations.Select(x => new { x.Kind, x.Key }).ToArray()))) throw new IOException("Receipt shape mismatch");
    }

    /// <summary>
    /// Checks journal.json in every directory under agent-core-handoffs. Any state other than
    /// completed or rolled-back, a missing journal, or more than 64 directories throws. A missing
    /// handoff root means nothing is pending.
    /// </summary>
    private static void AssertNoPendingCoreHandoff(string stateRoot)
    {
        var journalRoot = Path.Combine(Safe(stateRoot), "agent-core-handoffs");
        if (!Directory.Exists(journalRoot)) return;
        var directories = Directory.GetDirectories(journalRoot);
        if (directories.Length > 64) throw new IOException("Agent core handoff journal bound exceeded");
        foreach (var directory in directories)
        {
            Safe(directory);
            using var journal = JsonDocument.Parse(ReadBounded(Path.Combine(directory, "journal.json")));
            var state = journal.RootElement.GetProperty("state").GetString();
            if (state is not ("completed" or "rolled-back")) throw new IOException("Pending Agent Core ownership handoff requires original-operation recovery before install/removal");
        }
    }
    /// <summary>
    /// Minimal views of the pointer and host records. They are read with case-insensitive property
    /// names.
    /// </summary>
    private sealed record HandoffPointer(string ReleaseId, string TargetRoot, string State);
    private sealed record HandoffHost(string ReleaseId, string TargetRoot, string HostPath, string HostSha256, string State);
    /// <summary>
    /// Finds the state directory of a suite host that claims this data root. It follows
    /// active-host.json in the root to a host record under common application data. It returns null
    /// when there is no pointer, the pointer says removed, or the host state directory has no
    /// receipt, and throws when the pointer and host record disagree.
    /// </summary>
    public string? DiscoverOwnedStateDirectory(string etcRoot)
    {
        var targetRoot = Safe(etcRoot);
        var localRoot = Path.Combine(targetRoot, ".utility-suite-installer");
        var pointerPath = Path.Combine(localRoot, "active-host.json");
        if (!File.Exists(pointerPath)) return null;
        _runtime.VerifyProtected(localRoot);
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var pointer = JsonSerializer.Deserialize<HandoffPointer>(ReadBounded(pointerPath), options) ?? throw new IOException("Suite host pointer invalid");
        if (pointer.State == "removed") return null;
        // Only the active state is accepted. The pointer must name this exact normalized root and
        // carry a non-blank release id of at most 128 characters.
        if (pointer.State != "active" || pointer.TargetRoot != targetRoot || string.IsNullOrWhiteSpace(pointer.ReleaseId) || pointer.ReleaseId.Length > 128) throw new IOException("Suite host pointer root/state mismatch");
        // The host folder name is the first 20 hex characters of the SHA-256 of the release id, so
        // each release id maps to one folder.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pointer.ReleaseId)))[..20];
        var hostRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorvaRix", "UtilitySuiteInstaller", digest);
        _runtime.VerifyProtected(hostRoot);
        var host = JsonSerializer.Deserialize<HandoffHost>(ReadBounded(Path.Combine(hostRoot, "host.json")), options) ?? throw new IOException("Suite host record invalid");
        // The recorded host executable must sit at the fixed location for this digest, and its
        // current hash must equal the recorded one.
        var expectedHost = Path.Combine(@"D:\ELVATRO\TorvaRix\UtilitySetup", digest, "UtilitySuiteUninstall.exe");
        if (host.ReleaseId != pointer.ReleaseId || host.TargetRoot != targetRoot || host.State != "active" || host.HostPath != expectedHost || Hash(expectedHost) != host.HostSha256) throw new IOException("Suite host provenance mismatch");
        var stateRoot = Path.Combine(hostRoot, "agent-maintenance");
        return File.Exists(Path.Combine(stateRoot, "agent-receipt.json")) ? stateRoot : null;
    }
    /// <summary>
    /// Opens a session that lets an external core update replace the owned agent executable while
    /// keeping ownership. It returns null when there is no receipt or the receipt has ended.
    /// Otherwise it validates everything and hands the held lock stream to the session, which
    /// releases it on Dispose.
    /// </summary>
    public AgentCoreOwnershipSession? BeginAuthorizedCoreUpdate(string etcRoot, string stateRoot, string operationId, string releaseSha256, string expectedAgentBeforeSha256, string approvedAgentAfterSha256)
    {
        // The operation id must start with ETCC- and be at most 96 characters. All three hashes
        // must be 64 uppercase hex characters.
        if (!operationId.StartsWith("ETCC-", StringComparison.Ordinal) || operationId.Length > 96 ||
            new[] { releaseSha256, expectedAgentBeforeSha256, approvedAgentAfterSha256 }.Any(x => !Regex.IsMatch(x, "^[A-F0-9]{64}$")))
            throw new IOException("Core ownership authority tuple invalid");
        var receiptPath = Ledger(stateRoot);
        if (!File.Exists(receiptPath)) return null; // no adoption and no second-operation ownership
        _runtime.VerifyProtected(Safe(stateRoot));
        // Not a using statement: on success, ownership of the lock passes to the returned session,
        // and every failure path disposes it.
        var gate = new FileStream(Path.Combine(stateRoot, "agent-maintenance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            AssertNoPendingCoreHandoff(stateRoot);
            var original = ReadBounded(receiptPath);
            var receipt = JsonSerializer.Deserialize<AgentReceipt>(original) ?? throw new IOException("Owned Agent receipt invalid");
            ValidateReceipt(receipt, stateRoot, etcRoot);
            // Ownership has ended, so the lock is released and there is nothing to hand off.
            if (receipt.Stage is "removed" or "unowned-already-current") { gate.Dispose(); return null; }
            if (receipt.Stage != "committed" || receipt.After is null) throw new IOException("Pending Agent ownership must be recovered before update");
            var ownedBefore = receipt.After.Files.Single(x => Path.GetFileName(x.Path) == "ETCAgent.exe").Sha256;
            if (ownedBefore != expectedAgentBeforeSha256) throw new IOException("Agent owned-before hash mismatch");
            var before = _runtime.CaptureForAuthorizedUpdate(etcRoot);
            // When no bindings are stored, the fallback pairs are taken from the after snapshot's
            // processes with duplicates removed.
            var owners = receipt.OwnerBindings ?? receipt.After.Processes.Select(x => new AgentOwnerBinding(x.Role, x.OwnerSid!)).Distinct().ToArray();
            // Any blocker other than the tray-session one, or any process without a matching role
            // and SID binding, aborts.
            CheckOwners(before, owners);
            // Current files and registrations must equal the receipt's after snapshot exactly, and
            // a recorded device binding must still hold.
            if (!FilesAndRegistrations(receipt.After, before) || (receipt.After.DeviceBindingSha256 is not null && before.DeviceBindingSha256 != receipt.After.DeviceBindingSha256))
                throw new IOException("Current Agent is not exact Suite-owned before state");
            // The first-install backups must still verify, because they remain the source
            // Uninstall restores from after the core update.
            foreach (var file in receipt.Before.Files.Where(x => x.Sha256 is not null))
                if (!receipt.Backups.TryGetValue(file.Path, out var backup) || Hash(backup) != file.Sha256) throw new IOException("First original Agent backup missing or changed");
            return new AgentCoreOwnershipSession(_runtime, gate, receiptPath, original, receipt, before, owners, operationId, releaseSha256, expectedAgentBeforeSha256, approvedAgentAfterSha256);
        }
        catch { gate.Dispose(); throw; }
    }
    /// <summary>
    /// Finishes a journaled handoff after the fact. With verifiedOverallAfter true the ledger is
    /// committed to the new executable; with false the original receipt is restored. The journal is
    /// found by the hex SHA-256 of the operation id, the same naming the session uses, and the
    /// final journal state (completed or rolled-back) is returned.
    /// </summary>
    public string ResolveAuthorizedCoreUpdate(string etcRoot, string stateRoot, string operationId, string releaseSha256, bool verifiedOverallAfter)
    {
        var stateDirectory = Safe(stateRoot);
        _runtime.VerifyProtected(stateDirectory);
        using var gate = new FileStream(Path.Combine(stateDirectory, "agent-maintenance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var handoff = Path.Combine(stateDirectory, "agent-core-handoffs", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(operationId))));
        Safe(handoff); _runtime.VerifyProtected(handoff);
        var journalPath = Path.Combine(handoff, "journal.json");
        var node = JsonNode.Parse(ReadBounded(journalPath))!.AsObject();
        // A missing or null field throws, and GetValue<string> also throws when the field is not a
        // string.
        string Field(string name) => node[name]?.GetValue<string>() ?? throw new IOException("Agent handoff recovery field missing");
        if (Field("operationId") != operationId || Field("releaseSha256") != releaseSha256 || Field("etcRoot") != Safe(etcRoot)) throw new IOException("Agent original handoff recovery binding mismatch");
        var state = Field("state");
        if (state is not ("prepared" or "committing" or "committed" or "completed" or "rolled-back")) throw new IOException("Unknown Agent handoff recovery state");
        var originalBytes = ReadBounded(Path.Combine(handoff, "before-receipt.json"));
        var originalHash = Convert.ToHexString(SHA256.HashData(originalBytes));
        // The saved copy of the original receipt must hash to the value recorded in the journal
        // when it was prepared.
        if (originalHash != Field("originalReceiptSha256")) throw new IOException("Original Agent receipt recovery copy changed");
        var original = JsonSerializer.Deserialize<AgentReceipt>(originalBytes) ?? throw new IOException("Original Agent receipt invalid");
        ValidateReceipt(original, stateDirectory, etcRoot);
        if (original.Stage != "committed" || original.After is null) throw new IOException("Original Agent was not owned");
        var beforeState = JsonSerializer.Deserialize<AgentState>(node["beforeState"] ?? throw new IOException("Original Agent handoff snapshot missing")) ?? throw new IOException("Original Agent handoff snapshot missing");
        var originalOwners = JsonSerializer.Deserialize<AgentOwnerBinding[]>(node["ownerBindings"] ?? throw new IOException("Original Agent owner binding missing")) ?? throw new IOException("Original Agent owner binding missing");
        var currentOriginalOwners = original.OwnerBindings ?? original.After.Processes.Select(x => new AgentOwnerBinding(x.Role, x.OwnerSid!)).Distinct().ToArray();
        // Every owner binding in the journal must still be among the original receipt's bindings.
        // The journal's before snapshot must also match the original after snapshot in files and
        // registrations.
        if (originalOwners.Any(x => !currentOriginalOwners.Contains(x)) || !FilesAndRegistrations(original.After, beforeState)) throw new IOException("Original Agent handoff snapshot ownership mismatch");
        var ownedBefore = Field("ownedBeforeAgentSha256"); var authorizedAfter = Field("authorizedAfterAgentSha256");
        if (original.After.Files.Single(x => Path.GetFileName(x.Path) == "ETCAgent.exe").Sha256 != ownedBefore || !Regex.IsMatch(authorizedAfter, "^[A-F0-9]{64}$")) throw new IOException("Agent recovery file tuple invalid");
        var current = _runtime.CaptureForAuthorizedUpdate(etcRoot);
        CheckOwners(current, originalOwners);
        // Authentication files, the device binding and the manual-stop flag must be unchanged from
        // the journal snapshot, whichever way this resolves.
        if (current.ManualStop != beforeState.ManualStop || !ProtectedStable(beforeState, current)) throw new IOException("Agent recovery authentication or manual stop changed");
        // The expected state for a commit is the before snapshot with only the canonical
        // ETCAgent.exe hash replaced by the authorized hash. For a rollback it is the before
        // snapshot unchanged.
        var afterExpected = verifiedOverallAfter ? beforeState with { Files = beforeState.Files.Select(x => x.Path == Path.Combine(original.Before.CanonicalDirectory, "ETCAgent.exe") ? x with { Sha256 = authorizedAfter } : x).ToArray() } : beforeState;
        // When committing without a manual stop, startup must also be shown by StartupVerified or
        // LocalReady.
        if (!FilesAndRegistrations(afterExpected, current) || (verifiedOverallAfter && !beforeState.ManualStop && !current.StartupVerified && !current.LocalReady)) throw new IOException("Complete authorized Agent file cohort/readiness not proven");
        var ledger = Ledger(stateDirectory); var ledgerHash = Hash(ledger);
        var committedHash = node["committedReceiptSha256"]?.GetValue<string>();
        // Compare-and-swap guard: the ledger must hold either the original receipt or the
        // committed receipt the journal recorded. Anything else means another writer has
        // intervened.
        if (ledgerHash != originalHash && ledgerHash != committedHash) throw new IOException("Agent recovery receipt CAS conflict");
        // When the commit is not written yet, the committed receipt is built and the journal
        // records its hash and the committing state first. Only then is the ledger replaced, so a
        // rerun after a crash finds one of the two hashes the guard above accepts.
        if (verifiedOverallAfter && ledgerHash == originalHash)
        {
            var transition = new AgentCoreTransition(operationId, releaseSha256, ownedBefore, authorizedAfter, originalHash);
            var transitions = (original.CoreTransitions ?? Array.Empty<AgentCoreTransition>()).Append(transition).ToArray();
            if (transitions.Length > 64) throw new IOException("Agent transition bound exceeded");
            var committedBytes = JsonSerializer.SerializeToUtf8Bytes(original with { After = current, OwnerBindings = currentOriginalOwners, CoreTransitions = transitions }, AgentMaintenanceService.Json);
            committedHash = Convert.ToHexString(SHA256.HashData(committedBytes));
            node["committedReceiptSha256"] = committedHash; node["state"] = "committing";
            AtomicHandoff(journalPath, JsonSerializer.SerializeToUtf8Bytes(node, AgentMaintenanceService.Json));
            AtomicHandoff(ledger, committedBytes);
        }
        else if (!verifiedOverallAfter && ledgerHash != originalHash) AtomicHandoff(ledger, originalBytes);
        // The terminal state is written last, which is what lets AssertNoPendingCoreHandoff allow
        // later operations.
        node["state"] = verifiedOverallAfter ? "completed" : "rolled-back";
        AtomicHandoff(journalPath, JsonSerializer.SerializeToUtf8Bytes(node, AgentMaintenanceService.Json));
        return node["state"]!.GetValue<string>();
    }
    /// <summary>
    /// Works like Write but uses a unique pending name with CreateNew, so two writers never share a
    /// temporary file. There is no size cap.
    /// </summary>
    private static void AtomicHandoff(string path, byte[] bytes)
    {
        Safe(path); if (File.Exists(path)) FileSafety.RejectAlias(path);
        var pending = path + ".pending-" + Guid.NewGuid().ToString("N");
        using (var stream = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(bytes); stream.Flush(true); }
        File.Move(pending, path, true);
    }
    /// <summary>
    /// Same as SameRegistrationFiles without the device binding, which callers check separately.
    /// </summary>
    private static bool FilesAndRegistrations(AgentState a, AgentState b) => Same(a.Files, b.Files) && Same(a.Registrations, b.Registrations) && a.CanonicalDirectory == b.CanonicalDirectory && a.DataRoot == b.DataRoot;
    /// <summary>
    /// Tolerates only the tray-session blocker. Every running process must match some binding by
    /// both role and SID, and more than 16 bindings is rejected.
    /// </summary>
    private static void CheckOwners(AgentState state, AgentOwnerBinding[] owners)
    {
        if (owners.Length > 16 || state.Blockers.Any(x => x != "Tray actor/session cannot be safely restored") || state.Processes.Any(p => !owners.Any(o => o.Role == p.Role && o.OwnerSid == p.OwnerSid))) throw new IOException("Core ownership process/registration owner is unknown");
    }
    /// <summary>
    /// Each protected file from before must still be present with the same hash. A device binding
    /// that was absent before is not checked.
    /// </summary>
    private static bool ProtectedStable(AgentState before, AgentState after) => (before.ProtectedFiles ?? Array.Empty<AgentFile>()).All(x => (after.ProtectedFiles ?? Array.Empty<AgentFile>()).Any(y => y.Path == x.Path && y.Sha256 == x.Sha256)) && (before.DeviceBindingSha256 is null || before.DeviceBindingSha256 == after.DeviceBindingSha256);

    /// <summary>
    /// Holds the maintenance lock for the whole authorized core update and journals its progress,
    /// so ResolveAuthorizedCoreUpdate can finish it after a crash. Complete works only after
    /// CommitVerifiedAfter in the same session, because it needs the committed hash.
    /// </summary>
    public sealed class AgentCoreOwnershipSession : IDisposable
    {
        /// <summary>
        /// Creates a handoff directory named by the hex SHA-256 of the operation id and writes the
        /// original receipt bytes into it with CreateNew and write-through. It then records
        /// prepared, so a leftover directory from any earlier attempt makes construction fail.
        /// </summary>
        internal AgentCoreOwnershipSession(IAgentMaintenanceRuntime runtime, IDisposable gate, string path, byte[] original, AgentReceipt receipt, AgentState before, AgentOwnerBinding[] owners, string operation, string release, string beforeHash, string afterHash)
        {
            this.runtime = runtime; this.gate = gate; this.path = path; this.original = original; this.receipt = receipt; this.before = before; this.owners = owners;
            this.operation = operation; this.release = release; this.beforeHash = beforeHash; this.afterHash = afterHash;
            var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(operation)));
            var handoffRoot = Path.Combine(Path.GetDirectoryName(path)!, "agent-core-handoffs"); Safe(handoffRoot);
            var handoff = Path.Combine(handoffRoot, id); Safe(handoff);
            // A preserved original-operation handoff is manual-review evidence. Never
            // adopt or overwrite it, even when it otherwise looks like a retry.
            if (Directory.Exists(handoff)) throw new IOException("Original Agent core handoff already exists; do not adopt ambiguous retry");
            Directory.CreateDirectory(handoff); runtime.Protect(handoff); runtime.VerifyProtected(handoff);
            using (var s = new FileStream(Path.Combine(handoff, "before-receipt.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { s.Write(original); s.Flush(true); }
            journal = Path.Combine(handoff, "journal.json");
            Record("prepared");
        }

        private readonly IAgentMaintenanceRuntime runtime;
        private readonly IDisposable gate;
        private readonly string path;
        private readonly byte[] original;
        private readonly AgentReceipt receipt;
        private readonly AgentState before;
        private readonly AgentOwnerBinding[] owners;
        private readonly string operation;
        private readonly string release;
        private readonly string beforeHash;
        private readonly string afterHash;
        private readonly string journal;
        /// <summary>
        /// Stays null until CommitVerifiedAfter, and Record writes it as null into the journal
        /// until then.
        /// </summary>
        private string? committedHash;
        /// <summary>
        /// Set once by Dispose. Every public operation checks it through DemandOpen.
        /// </summary>
        private bool disposed;

        private static string Sha(byte[] value) => Convert.ToHexString(SHA256.HashData(value));
        /// <summary>
        /// The same pending-then-move write as AtomicHandoff, used for both the journal and the
        /// ledger.
        /// </summary>
        private static void Atomic(string path, byte[] bytes)
        {
            Safe(path); if (File.Exists(path)) FileSafety.RejectAlias(path);
            var pending = path + ".pending-" + Guid.NewGuid().ToString("N");
            using (var stream = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(bytes); stream.Flush(true); }
            File.Move(pending, path, true);
        }
        /// <summary>
        /// Each call rewrites the whole journal with every field ResolveAuthorizedCoreUpdate reads
        /// back. The etcRoot field is taken from the before snapshot's data root.
        /// </summary>
        private void Record(string state) => Atomic(journal, JsonSerializer.SerializeToUtf8Bytes(new { state, operationId = operation, releaseSha256 = release, etcRoot = before.DataRoot, ownedBeforeAgentSha256 = beforeHash, authorizedAfterAgentSha256 = afterHash, originalReceiptSha256 = Sha(original), committedReceiptSha256 = committedHash, beforeState = before, ownerBindings = owners }, AgentMaintenanceService.Json));
        private void DemandOpen()
        {
            if (disposed) throw new ObjectDisposedException(nameof(AgentCoreOwnershipSession));
        }
        /// <summary>
        /// The ledger must still hold the original bytes, and the current state must equal the
        /// before snapshot with only ETCAgent.exe's hash changed. The journal goes to committing,
        /// the ledger is replaced, then the journal goes to committed. A crash between these steps
        /// leaves a journal that ResolveAuthorizedCoreUpdate can finish.
        /// </summary>
        public void CommitVerifiedAfter()
        {
            DemandOpen();
            if (AgentMaintenanceService.Hash(path) != Sha(original)) throw new IOException("Agent receipt changed before ownership CAS");
            var current = runtime.CaptureForAuthorizedUpdate(before.DataRoot);
            AgentMaintenanceService.CheckOwners(current, owners);
            // For example, before files ETCAgent.exe=H1 and etc-root.txt=H2 are expected as
            // ETCAgent.exe=afterHash and etc-root.txt=H2.
            var expected = before with { Files = before.Files.Select(x => Path.GetFileName(x.Path) == "ETCAgent.exe" ? x with { Sha256 = afterHash } : x).ToArray() };
            // Unless manually stopped, the new executable must show startup through
            // StartupVerified or LocalReady.
            if (!AgentMaintenanceService.FilesAndRegistrations(expected, current) || current.ManualStop != before.ManualStop || !AgentMaintenanceService.ProtectedStable(before, current) || (!before.ManualStop && !current.StartupVerified && !current.LocalReady)) throw new IOException("Authorized B Agent files/startup/credential evidence incomplete");
            var transition = new AgentCoreTransition(operation, release, beforeHash, afterHash, Sha(original));
            var transitions = (receipt.CoreTransitions ?? Array.Empty<AgentCoreTransition>()).Append(transition).ToArray();
            if (transitions.Length > 64) throw new IOException("Agent ownership transition bound exceeded");
            // Before and Backups are kept from the first install; only After, owner bindings and
            // the appended transition change.
            var committed = receipt with { After = current, OwnerBindings = owners, CoreTransitions = transitions };
            var committedBytes = JsonSerializer.SerializeToUtf8Bytes(committed, AgentMaintenanceService.Json);
            committedHash = Sha(committedBytes);
            Record("committing");
            Atomic(path, committedBytes);
            Record("committed");
        }
        /// <summary>
        /// The caller must already have restored the files. This method only proves they match the
        /// before snapshot and puts the original ledger bytes back if a commit was written.
        /// </summary>
        public void RollbackLedgerAfterFilesRestored()
        {
            DemandOpen();
            var current = runtime.CaptureForAuthorizedUpdate(before.DataRoot);
            AgentMaintenanceService.CheckOwners(current, owners);
            if (!AgentMaintenanceService.FilesAndRegistrations(before, current) || !AgentMaintenanceService.ProtectedStable(before, current) || current.ManualStop != before.ManualStop) throw new IOException("A files/registration/credential rollback not proven; Agent ledger preserved");
            var hash = AgentMaintenanceService.Hash(path);
            if (hash != Sha(original) && hash != committedHash) throw new IOException("Agent ownership rollback CAS conflict");
            if (hash != Sha(original)) Atomic(path, original);
            Record("rolled-back");
        }
        public void Commit() => CommitVerifiedAfter();
        public void Rollback() => RollbackLedgerAfterFilesRestored();
        /// <summary>
        /// Valid only after a commit in this session, and only while the ledger still hashes to the
        /// committed bytes.
        /// </summary>
        public void Complete()
        {
            DemandOpen();
            if (committedHash is null || AgentMaintenanceService.Hash(path) != committedHash) throw new IOException("Agent ownership completion CAS not proven");
            Record("completed");
        }
        /// <summary>
        /// Releases the lock only. The journal keeps its last recorded state, and a journal left in
        /// prepared, committing or committed blocks later operations through
        /// AssertNoPendingCoreHandoff.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            gate.Dispose();
        }
    }

    /// <summary>
    /// Extends Preflight for executable updates and returns the base result unchanged when all
    /// checks hold. An existing receipt must be committed, match current registrations, roots and
    /// binding, and keep verifiable first backups. Every recorded executable-update operation must
    /// be committed or failed-rolled-back.
    /// </summary>
    public AgentMaintenanceResult PreflightExecutable(string etcRoot, string stateRoot)
    {
        var baseResult = Preflight(etcRoot, stateRoot);
        if (baseResult.State != "ready") return baseResult;
        try
        {
            var archive = Ledger(stateRoot);
            if (File.Exists(archive))
            {
                _runtime.VerifyProtected(Safe(stateRoot));
                var receipt = JsonSerializer.Deserialize<AgentReceipt>(ReadBounded(archive)) ?? throw new IOException("Agent receipt invalid");
                ValidateReceipt(receipt, stateRoot, etcRoot);
                if (receipt.Stage != "committed" || receipt.After is null) throw new IOException("Agent original-operation ownership is unresolved");
                var current = _runtime.Capture(etcRoot);
                if (!Same(current.Registrations, receipt.After.Registrations) || current.CanonicalDirectory != receipt.After.CanonicalDirectory
                    || current.DataRoot != receipt.After.DataRoot || current.DeviceBindingSha256 != receipt.After.DeviceBindingSha256)
                    throw new IOException("Agent original startup/root/identity ownership changed");
                foreach (var file in receipt.Before.Files.Where(f => f.Sha256 is not null))
                {
                    if (!receipt.Backups.TryGetValue(file.Path, out var backup) || Hash(Safe(backup)) != file.Sha256)
                        throw new IOException("Agent first original backup missing or modified");
                }
            }
            var receiptDirectory = Path.Combine(stateRoot, "agent-executable-updates");
            if (Directory.Exists(receiptDirectory))
            {
                var operations = Directory.GetDirectories(receiptDirectory);
                // At most 128 operation directories are accepted, and each operation.json is read
                // through ReadBounded.
                if (operations.Length > 128) throw new IOException("Agent update history limit");
                foreach (var operation in operations)
                {
                    using var json = JsonDocument.Parse(ReadBounded(Path.Combine(operation, "operation.json")));
                    var state = json.RootElement.GetProperty("state").GetString();
                    if (state is not ("committed" or "failed-rolled-back")) throw new IOException("Agent executable update has unresolved original operation");
                }
            }
            return baseResult;
        }
        catch (Exception ex) { return new AgentMaintenanceResult("blocked", false, File.Exists(Ledger(stateRoot)), ex.Message, null); }
    }

    /// <summary>
    /// Replaces the agent executable under an existing committed receipt and keeps the
    /// first-install backups as the restore source; without a receipt it delegates to Install. Each
    /// call creates its own operation directory holding a prior receipt copy, backups of the
    /// current files, and an operation.json. That file's state moves from prepared to committed, or
    /// to pending-child, failed-rolled-back or recovery-required.
    /// </summary>
    public AgentMaintenanceResult UpdateExecutable(string verifiedSetupPath, string setupSha, string etcRoot, string stateRoot, Action<string>? progress = null)
    {
        if (!File.Exists(Ledger(stateRoot))) return Install(verifiedSetupPath, setupSha, etcRoot, stateRoot, progress);
        ReportAgentProgress(progress, "기존 실행·설정 소유권 확인");
        string? operationDirectory = null;
        AgentState? before = null;
        try
        {
            var stateDirectory = Safe(stateRoot);
            _runtime.VerifyProtected(stateDirectory);
            using var lockFile = new FileStream(Path.Combine(stateDirectory, "agent-maintenance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            AssertNoPendingCoreHandoff(stateDirectory);
            var ledger = Ledger(stateDirectory);
            // The ledger hash and bytes are read under the lock. The hash is checked again before
            // setup and before the ledger write, as a compare-and-swap.
            var priorIdentity = Hash(ledger);
            var priorBytes = ReadBounded(ledger);
            var receipt = JsonSerializer.Deserialize<AgentReceipt>(priorBytes) ?? throw new IOException("Invalid owned Agent receipt");
            ValidateReceipt(receipt, stateDirectory, etcRoot);
            if (receipt.Stage != "committed" || receipt.After is null) throw new IOException("Existing pending/ended Agent ownership requires recovery review");
            // The original committed/archived receipt is ownership evidence until
            // every update operation that may have replaced files is independently
            // committed or failed and rolled back. Do not allow a newer apparently
            // idempotent update to become the only rollback predecessor.
            var executableUpdates = Path.Combine(stateDirectory, "agent-executable-updates");
            if (Directory.Exists(executableUpdates))
            {
                var operations = Directory.GetDirectories(executableUpdates);
                if (operations.Length > 128) throw new IOException("Agent executable update evidence limit reached");
                foreach (var directory in operations)
                {
                    var manifest = Path.Combine(directory, "operation.json");
                    // An operation directory without operation.json counts as unresolved.
                    if (!File.Exists(manifest)) throw new IOException("Incomplete Agent executable update evidence");
                    using var json = JsonDocument.Parse(ReadBounded(manifest));
                    var state = json.RootElement.GetProperty("state").GetString();
                    if (state is not ("committed" or "failed-rolled-back")) throw new IOException("Unresolved Agent executable update requires original-operation review");
                }
            }
            var owners = receipt.OwnerBindings ?? receipt.After.Processes.Select(p => new AgentOwnerBinding(p.Role, p.OwnerSid!)).Distinct().ToArray();
            before = _runtime.Capture(etcRoot);
            CheckOwners(before, owners);
            // Precedence is (ManualStop and running processes) or any blocker, so a manual stop
            // with nothing running is allowed.
            if (before.ManualStop && before.Processes.Length != 0 || before.Blockers.Length != 0) throw new IOException("Manual stop/runtime ownership blocked: " + string.Join("; ", before.Blockers));
            if (before.CanonicalDirectory != receipt.After.CanonicalDirectory || before.DataRoot != receipt.After.DataRoot || !Same(before.Registrations, receipt.After.Registrations) || before.DeviceBindingSha256 != receipt.After.DeviceBindingSha256)
                throw new IOException("Agent root/startup/immutable identity ownership differs");
            // Every current file other than ETCAgent.exe must still equal an entry in the
            // receipt's after files.
            foreach (var file in before.Files.Where(f => !Path.GetFileName(f.Path).Equals("ETCAgent.exe", StringComparison.OrdinalIgnoreCase)))
                if (!receipt.After.Files.Contains(file)) throw new IOException("Agent data marker changed");
            foreach (var file in receipt.Before.Files.Where(f => f.Sha256 is not null))
            {
                if (!receipt.Backups.TryGetValue(file.Path, out var backup) || Hash(Safe(backup)) != file.Sha256) throw new IOException("First Agent original backup unavailable");
            }
            var source = Safe(verifiedSetupPath);
            if (Hash(source) != setupSha.ToUpperInvariant()) throw new IOException("Setup source hash changed");
            var updates = Path.Combine(stateDirectory, "agent-executable-updates");
            Directory.CreateDirectory(updates); _runtime.Protect(updates); _runtime.VerifyProtected(updates);
            operationDirectory = Path.Combine(updates, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(operationDirectory); _runtime.Protect(operationDirectory);
            // A hash-verified copy of the prior receipt bytes, so the prior ledger can be
            // recovered from this operation's evidence.
            File.WriteAllBytes(Path.Combine(operationDirectory, "prior-receipt.json"), priorBytes);
            if (Hash(Path.Combine(operationDirectory, "prior-receipt.json")) != priorIdentity) throw new IOException("Prior Agent receipt backup failed");
            ReportAgentProgress(progress, "원본 백업");
            foreach (var file in before.Files.Where(f => f.Sha256 is not null))
            {
                // Backups are named after the file plus .before, such as ETCAgent.exe.before. Copy
                // without overwrite fails if the name is already taken.
                var backup = Path.Combine(operationDirectory, Path.GetFileName(file.Path) + ".before");
                File.Copy(file.Path, backup, false);
                if (Hash(backup) != file.Sha256) throw new IOException("Current Agent binary backup failed");
            }
            // Prepared is written before the final recheck and setup, so any later failure has a
            // manifest to mark.
            WriteExecutableOperation(operationDirectory, new { state = "prepared", priorReceiptSha256 = priorIdentity, setupSha256 = setupSha, beforeState = before });
            if (!Same(before, _runtime.Capture(etcRoot)) || Hash(ledger) != priorIdentity) throw new IOException("Agent changed before binary update");
            ReportAgentProgress(progress, "실행파일 교체·원수명 검증");
            var code = _runtime.InvokeSetup(source, setupSha, etcRoot, before);
            var after = _runtime.Capture(etcRoot);
            ReportAgentProgress(progress, "인증·설정·원수명 결과 확인");
            // Unlike Install, registrations must stay unchanged in every mode below, so
            // executable-only skips only the readiness check.
            var executableOnly = _runtime.ExecutableOnly && before.Processes.Length == 0 && after.Processes.Length == 0;
            if (code != 0 || (!executableOnly && !after.StartupVerified && (after.Readiness is not "unknown" || !after.LocalReady))
                || after.Blockers.Length != 0 || after.ManualStop != before.ManualStop || !Same(before.Registrations, after.Registrations) || before.DeviceBindingSha256 != after.DeviceBindingSha256 || string.IsNullOrWhiteSpace(_runtime.TransactionProof))
                throw new IOException("Agent binary update/readiness incomplete; preserve operation evidence");
            foreach (var file in before.Files.Where(f => !Path.GetFileName(f.Path).Equals("ETCAgent.exe", StringComparison.OrdinalIgnoreCase)))
                if (!after.Files.Contains(file)) throw new IOException("Original root marker changed during binary update");
            foreach (var file in before.ProtectedFiles ?? Array.Empty<AgentFile>())
                if (!(after.ProtectedFiles ?? Array.Empty<AgentFile>()).Contains(file)) throw new IOException("Original authentication/settings changed");
            CheckOwners(after, owners);
            // Compare-and-swap: the ledger must still hold the bytes read under the lock before it
            // is replaced.
            if (Hash(ledger) != priorIdentity) throw new IOException("Agent receipt CAS changed");
            // Before and Backups stay those of the first install, so Uninstall still restores the
            // very first originals.
            var updated = receipt with { After = after, TransactionProof = _runtime.TransactionProof, OwnerBindings = owners };
            Write(ledger, updated);
            WriteExecutableOperation(operationDirectory, new { state = "committed", priorReceiptSha256 = priorIdentity, setupSha256 = setupSha, finalConnection = after });
            return new AgentMaintenanceResult(executableOnly ? "committed-stopped" : after.LocalReady ? "committed" : "installed-waiting-approval", true, true,
                executableOnly ? "Agent executable replaced; original stopped lifecycle retained without task start" : "Agent executable replaced; first backup/startup/authentication ownership retained", ledger);
        }
        catch (Exception ex)
        {
            // A failure after the operation directory exists marks its manifest. Pending-child is
            // used while a setup child is still running. Failed-rolled-back is used when a fresh
            // snapshot matches before in files, registrations, protected files and manual stop;
            // otherwise the state is recovery-required. Errors while marking are swallowed so the
            // original failure is the one reported.
            if (operationDirectory is not null)
            {
                try
                {
                    if (ex is AgentSetupChildPendingException pending && !pending.Exited)
                    {
                        WriteExecutableOperation(operationDirectory, new { state = "pending-child", childPid = pending.Pid, childStarted = pending.Started, childPath = pending.Path, childSha = pending.Sha, readOnly = pending.ReadOnly, proof = "original-child-lifetime-unconfirmed" });
                        return new AgentMaintenanceResult("pending-child", false, true, pending.Message, Ledger(stateRoot));
                    }
                    var current = _runtime.Capture(etcRoot);
                    WriteExecutableOperation(operationDirectory, new { state = before is not null && SameRegistrationFiles(before, current) && Same(before.ProtectedFiles, current.ProtectedFiles) && before.ManualStop == current.ManualStop ? "failed-rolled-back" : "recovery-required", error = "executable-update-not-committed" });
                }
                catch { }
            }
            // Blocked, with the operation directory appended to the message when evidence was
            // created.
            return new AgentMaintenanceResult("blocked", false, true, ex.Message + (operationDirectory is null ? "" : " · operation evidence preserved: " + operationDirectory), Ledger(stateRoot));
        }
    }

    /// <summary>
    /// Replaces operation.json atomically through a unique write-through pending file, and both
    /// paths pass Safe.
    /// </summary>
    private static void WriteExecutableOperation(string directory, object value)
    {
        var target = Safe(Path.Combine(directory, "operation.json"));
        var pending = Safe(target + ".pending-" + Guid.NewGuid().ToString("N"));
        using (var stream = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        { JsonSerializer.Serialize(stream, value, Json); stream.Flush(true); }
        File.Move(pending, target, true);
    }
}
