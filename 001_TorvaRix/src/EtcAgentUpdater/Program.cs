/*
 * Runs as the updater for the agent, the launcher and the four-file core. Main dispatches on the
 * first argument to helpers, UI, inspection, silent install, receipt-driven updates and direct
 * replacements. A legacy agent update first hashes and backs up every affected file. It then stops
 * only matching agent processes, copies the staged image, rewrites the root hint, and restarts and
 * verifies the agent; on failure it restores from backups and restarts whichever original remains.
 * Receipt runs hold a locked receipt slot, check that it still belongs to the given attempt,
 * record the updater's identity, apply either a legacy update or a core stage, and write the final
 * outcome back to that slot.
 */
using TorvaRix.EtcAgentInstaller;
using TorvaRix.EtcEngine;
using TorvaRix.UtilitySuiteInstaller.AgentMaintenance;
using TorvaRix.UtilitySuiteInstaller.Core;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorvaRix.EtcAgentUpdater;

static class Program {
    /// <summary>
    /// Contract for a two-sided ownership transfer during core replacement. Commit is attempted
    /// first and Complete finalizes it, while Rollback undoes both sides. In the implementation
    /// below, Dispose rolls back only when no commit was attempted and the transfer has not
    /// finished.
    /// </summary>
    internal interface ICoreOwnershipHandoff : IDisposable {
        bool PreserveStartupRegistration { get; }
        void Commit();
        void Rollback();
        void Complete();
    }

    /// <summary>
    /// Set by ConfigureCandidateUi; while it is still null, the --local-user-update branch in Main
    /// returns 64 instead of running a helper.
    /// </summary>
    static Func<string, string, string, Task<int>>? LocalUserHelper;

    /// <summary>
    /// Native layouts for the session, token and process calls made by StartInActiveSessions; field
    /// order and the Unicode strings must match what the Win32 functions expect, so fields cannot
    /// be reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct STARTUPINFO { public int cb; public string lpReserved; public string lpDesktop; public string lpTitle; public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags; public short wShowWindow, cbReserved2; public nint lpReserved2, hStdInput, hStdOutput, hStdError; }
    private struct PROCESS_INFORMATION { public nint hProcess; public nint hThread; public int dwProcessId; public int dwThreadId; }
    private enum WTS_CONNECTSTATE_CLASS { WTSActive, WTSConnected, WTSConnectQuery, WTSShadow, WTSDisconnected, WTSIdle, WTSListen, WTSReset, WTSDown, WTSInit }
    private struct WTS_SESSION_INFO { public int SessionId; public nint WinStationName; public WTS_CONNECTSTATE_CLASS State; }
    [DllImport("wtsapi32.dll", SetLastError=true)] static extern bool WTSEnumerateSessions(nint server,int reserved,int version,out nint sessions,out int count);
    [DllImport("wtsapi32.dll")] static extern void WTSFreeMemory(nint memory);
    [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSQueryUserToken(int sessionId, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool DuplicateTokenEx(nint token, uint access, nint attributes, int impersonationLevel, int tokenType, out nint primaryToken);
    [DllImport("userenv.dll", SetLastError = true)] static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);
    [DllImport("userenv.dll")] static extern bool DestroyEnvironmentBlock(nint environment);
    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern bool CreateProcessAsUser(nint token,string applicationName,string commandLine,nint processAttributes,nint threadAttributes,bool inheritHandles,uint creationFlags,nint environment,string currentDirectory,ref STARTUPINFO startupInfo,out PROCESS_INFORMATION processInformation);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint handle);
    /// <summary>
    /// Scheduled task name that RunTask passes after /TN; the legacy update ends this task before
    /// it kills agent processes.
    /// </summary>
    const string TaskName = "TorvaRix ETC Server Agent";
    /// <summary>
    /// Creates the ownership handoff used by ApplyCoreStageReceipt; when it is unset, Invoke yields
    /// null and the core stage runs without any ownership commit or rollback.
    /// </summary>
    internal static Func<AgentUpdateReceipt, ICoreOwnershipHandoff?>? CoreOwnershipFactory;
    /// <summary>
    /// Installs both directions of the handoff: BeginCoreOwnership for new core stages, and
    /// ResolveOwnership for the recovery that CoreLocalRecovery runs after an interrupted transfer.
    /// </summary>
    internal static void ConfigureCoreOwnershipHandoff()
    {
        CoreOwnershipFactory = BeginCoreOwnership;
        CoreLocalRecovery.ResolveOwnershipAfterRecovery = ResolveOwnership;
    }
    /// <summary>
    /// Settles a handoff left behind by an interrupted core stage. It looks for the suite marker
    /// file and for an agent journal stored under a folder named by the hex SHA-256 of the command
    /// id, so each command has its own journal; with neither present there is nothing to resolve.
    /// The files must match either the goal or the baseline, and expected tells both resolvers
    /// which of the two was found.
    /// </summary>
    private static void ResolveOwnership(AgentUpdateReceipt receipt)
    {
        var suiteHandoff = File.Exists(Path.Combine(receipt.EtcRoot, ".utility-suite-installer", "core-handoff.json"));
        var maintenance = new AgentMaintenanceService(new WindowsAgentMaintenanceRuntime());
        var stateDirectory = maintenance.DiscoverOwnedStateDirectory(receipt.EtcRoot);
        var agentHandoffRoot = stateDirectory is null ? null : Path.Combine(stateDirectory, "agent-core-handoffs", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(receipt.CommandId))));
        if (!suiteHandoff && (agentHandoffRoot is null || !File.Exists(Path.Combine(agentHandoffRoot, "journal.json")))) return;
        // GoalMatches is checked first, so when goal and baseline both match, the transfer is
        // resolved as having reached the goal.
        var expected = CoreTransferContract.GoalMatches(receipt);
        if (!expected && !CoreTransferContract.BaselineMatches(receipt)) throw new IOException("core-ownership-recovery-complete-A-or-B-unverified");
        if (suiteHandoff) SuiteEngine.ResolveCoreOwnershipTransfer(receipt.EtcRoot);
        if (agentHandoffRoot is not null && File.Exists(Path.Combine(agentHandoffRoot, "journal.json")))
        {
            var stage = receipt.CoreStage ?? throw new IOException("original ownership release missing");
            // The release digest is chosen in the same order as in BeginCoreOwnership: the local
            // candidate's digest, then the release digest, then StableReleaseDigest. The journal
            // is therefore resolved under the same key it was opened with.
            maintenance.ResolveAuthorizedCoreUpdate(receipt.EtcRoot, stateDirectory!, receipt.CommandId, stage.Release.LocalCandidate?.ReleaseSha256 ?? stage.Release.ReleaseSha256 ?? CoreTransferContract.StableReleaseDigest(stage.Release), expected);
        }
    }
    /// <summary>
    /// Opens ownership sessions before any core file changes. If the console shortcut exists and
    /// its hash equals neither the release file nor an exactly owned copy, it is passed to
    /// ConsoleShortcutContract.ValidateForRoot. Single throws unless the release lists exactly one
    /// shortcut entry.
    /// </summary>
    private static ICoreOwnershipHandoff? BeginCoreOwnership(AgentUpdateReceipt receipt)
    {
        var stage = receipt.CoreStage ?? throw new IOException("ownership core stage missing");
        var shortcut = Path.Combine(receipt.EtcRoot, "EtcLauncher 콘솔.lnk");
        var sourceShortcut = stage.Release.Files.Single(f => f.Name == "EtcLauncher 콘솔.lnk");
        if (File.Exists(shortcut))
        {
            var actual = SuiteEngine.HashFile(shortcut);
            if (actual != sourceShortcut.Sha256
                && !SuiteEngine.IsExactlyOwnedCoreFile(receipt.EtcRoot, "EtcLauncher 콘솔.lnk", actual))
                ConsoleShortcutContract.ValidateForRoot(shortcut, receipt.EtcRoot);
        }
        SuiteEngine.CoreOwnershipSession? suite = null;
        AgentMaintenanceService.AgentCoreOwnershipSession? agentSession = null;
        try
        {
            var maintenance = new AgentMaintenanceService(new WindowsAgentMaintenanceRuntime());
            var agentRoot = maintenance.DiscoverOwnedStateDirectory(receipt.EtcRoot);
            // An agent session is opened only when the maintenance service finds an owned state
            // directory for this ETC root; the session records the current canonical agent hash
            // and the expected new one.
            if (agentRoot is not null)
                agentSession = maintenance.BeginAuthorizedCoreUpdate(receipt.EtcRoot, agentRoot, receipt.CommandId, stage.Release.LocalCandidate?.ReleaseSha256 ?? stage.Release.ReleaseSha256 ?? CoreTransferContract.StableReleaseDigest(stage.Release), SuiteEngine.HashFile(receipt.CanonicalPath), receipt.ExpectedSha256);
            // Covers every release file except EtcAgent.exe, which goes through the agent session.
            // Launcher and updater names are mapped to their ETC-capitalised spellings. Each
            // change carries the file's current hash (a string of 64 zeros when the file is
            // absent) and the release hash.
            var changes = stage.Release.Files.Where(f => f.Name != "EtcAgent.exe").Select(f =>
                new SuiteCoreFileChange(f.Name == "EtcLauncher.exe" ? "ETCLauncher.exe" : f.Name == "EtcAgentUpdater.exe" ? "ETCAgentUpdater.exe" : f.Name,
                    File.Exists(Path.Combine(receipt.EtcRoot, f.Name)) ? SuiteEngine.HashFile(Path.Combine(receipt.EtcRoot, f.Name)) : new string('0', 64), f.Sha256));
            suite = SuiteEngine.BeginCoreOwnershipTransfer(receipt.EtcRoot, receipt.CommandId, changes);
            // Null when neither layer needs a handoff; ApplyCoreStageReceipt then has no ownership
            // to commit or roll back.
            return suite is null && agentSession is null ? null : new CoreOwnership(suite, agentSession);
        }
        catch
        {
            // Rolls back and disposes whatever was opened before the failure, then rethrows the
            // original exception. The nested finally blocks make sure the agent session is still
            // rolled back and disposed even when the suite rollback throws.
            try { suite?.Rollback(); }
            finally { suite?.Dispose(); try { agentSession?.Rollback(); } finally { agentSession?.Dispose(); } }
            throw;
        }
    }
    /// <summary>
    /// Pairs the optional suite and agent sessions. Commit runs agent then suite, Complete runs
    /// suite then agent, and Rollback attempts both and reports every failure together.
    /// </summary>
    sealed class CoreOwnership(SuiteEngine.CoreOwnershipSession? suite, AgentMaintenanceService.AgentCoreOwnershipSession? agent) : ICoreOwnershipHandoff
    {
        SuiteEngine.CoreOwnershipSession? suite = suite;
        AgentMaintenanceService.AgentCoreOwnershipSession? agent = agent;
        private bool commitAttempted;
        private bool finished;
        /// <summary>
        /// True only when an agent-maintenance session exists; ApplyCoreStageReceipt passes this
        /// value to the replacement so that startup registration is kept.
        /// </summary>
        public bool PreserveStartupRegistration => agent is not null;
        public void Commit()
        {
            // Set before either commit call, so a commit that throws partway is not rolled back
            // later by Dispose.
            commitAttempted = true;
            agent?.Commit();
            suite?.Commit();
        }
        public void Rollback()
        {
            List<Exception> errors = [];
            try { suite?.Rollback(); } catch (Exception error) { errors.Add(error); }
            try { agent?.Rollback(); } catch (Exception error) { errors.Add(error); }
            // finished stays false when any rollback failed, so a later Dispose tries Rollback
            // once more and swallows its errors.
            if (errors.Count > 0) throw new AggregateException("core ownership recovery required", errors);
            finished = true;
        }
        public void Complete()
        {
            suite?.Complete();
            agent?.Complete();
            finished = true;
        }
        /// <summary>
        /// Rolls back only an abandoned transfer, one where Commit was never attempted and neither
        /// Rollback nor Complete succeeded. Both sessions are disposed either way, the agent's
        /// inside a finally.
        /// </summary>
        public void Dispose()
        {
            if (!commitAttempted && !finished)
            {
                try { Rollback(); }
                catch { }
            }
            try { suite?.Dispose(); }
            finally { agent?.Dispose(); }
        }
    }
    static int UpdateLauncher(string[] arguments) => ApplyLauncherUpdate(arguments, null, UpdateObservationOperation.Production);
    /// <summary>
    /// Replaces the launcher with a staged copy. args are verb, source, target and SHA-256 hex.
    /// Returns 64 for the wrong argument count, 65 for a rejected path, 0 on success and 1 after
    /// any failure, which is logged together with the rollback result.
    /// </summary>
    internal static int ApplyLauncherUpdate(string[] args, LauncherUpdateTestHooks? fixture = null, Func<string, UpdateObservationOperation>? observations = null)
    {
        using var operation = observations?.Invoke("replace");
    if(args.Length!=4) return 64;
    var sourcePath=Path.GetFullPath(args[1]);var target=Path.GetFullPath(args[2]);var root=Path.GetDirectoryName(target)!;
    // The trailing separator stops a sibling folder such as Updates2 from passing the prefix test.
    // For target C:\ETC\ETCLauncher.exe, the source must lie under
    // C:\ETC\Settings\Controller\Updates\ and must also be named ETCLauncher.exe.
    var updates=Path.Combine(root,"Settings","Controller","Updates")+Path.DirectorySeparatorChar;
    if(!target.Equals(Path.Combine(root,"ETCLauncher.exe"),StringComparison.OrdinalIgnoreCase)||
    !sourcePath.StartsWith(updates,StringComparison.OrdinalIgnoreCase)||
    !Path.GetFileName(sourcePath).Equals("ETCLauncher.exe",StringComparison.OrdinalIgnoreCase)) return 65;
    var log=fixture?.LogPath??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TorvaRix","ETCLauncher","update.log");
    // replaced tells the catch block that there is a backup to move back; restartNeeded is set
    // only from the fixture's Stop result.
    var backup=target+".previous";var replaced=false;bool restartNeeded=false;
    try{
        // The source is hashed before the lock is taken, so a bad download fails without touching
        // the installed launcher and without waiting on other settings writers.
        if(!Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(sourcePath))).Equals(args[3],StringComparison.OrdinalIgnoreCase))
            throw new IOException("Launcher SHA-256 검증 실패");
        using var settingsLock=AcquireSettingsLock(root);
        if(fixture!=null) restartNeeded=fixture.Stop(target);
        else CoreInstaller.DemandLauncherQuiescent(root);
        // The current launcher is moved aside first, overwriting any older .previous file. If no
        // target existed, replaced stays false and there is nothing to restore.
        if(File.Exists(target)){File.Move(target,backup,true);replaced=true;}
        File.Move(sourcePath,target);
        // This second hash checks the file now in place, not the source that was verified earlier.
        if(!Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(target))).Equals(args[3],StringComparison.OrdinalIgnoreCase))
            throw new IOException("Launcher 교체 후 검증 실패");
        Write(log,"LAUNCHER_UPDATE_OK sha256="+args[3]);
        // Outside a fixture, an updater running in session 0 starts the launcher in every active
        // user session; otherwise the launcher is started directly in the current session.
        if (restartNeeded) {
            if (fixture!=null) fixture.Restart(target);
            else if(Process.GetCurrentProcess().SessionId==0) StartInActiveSessions(target,"");
            else Process.Start(new ProcessStartInfo(target){UseShellExecute=false,WorkingDirectory=root});
        }
        operation?.Finish("installed","not-attempted");
        return 0;
    } catch(Exception ex){
        operation?.Fail(ex,"unknown","unknown",null);
        string rollback="";
        // Reached only when the old launcher was moved aside. The backup is moved back over the
        // new file; in production the restart is attempted only outside session 0. If the move
        // fails, the log records the reason and the backup stays on disk.
        if(replaced){
            try{
                fixture?.BeforeRollback?.Invoke();
                File.Move(backup,target,true);
                if(restartNeeded)
                {
                    if(fixture!=null) fixture.Restart(target);
                    else if(Process.GetCurrentProcess().SessionId!=0)
                        Process.Start(new ProcessStartInfo(target){UseShellExecute=false,WorkingDirectory=root});
                }
                rollback=" rollback restored";
            }catch(Exception rollBackFailure){rollback=" rollback failed; backup retained: "+rollBackFailure.Message;}
        }
        Write(log,"LAUNCHER_UPDATE_FAILED "+ex.Message+rollback);return 1;}}
    /// <summary>
    /// Serialises work with other writers of the ETC settings by opening the lock file with no
    /// sharing. An IOException is retried every 100 ms until 30 seconds have passed (about 300
    /// tries), after which the exception propagates. The caller owns the returned stream, and the
    /// lock lasts until the stream is disposed.
    /// </summary>
    private static FileStream AcquireSettingsLock(string root)
    {
        var path=Path.Combine(root,"Settings","Controller","settings-apply.lock");Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var deadline=Environment.TickCount64+30_000;
        while(true)try{return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
        catch(IOException) when (Environment.TickCount64<deadline){Thread.Sleep(100);}}
    /// <summary>
    /// Fills the static hooks that later code reads: ownership handoff, shortcut validator, local
    /// candidate dialog, user helper and action-proof provider. Main calls this before any
    /// dispatch, so every branch sees the hooks set.
    /// </summary>
    private static void ConfigureCandidateUi()
    {
        ConfigureCoreOwnershipHandoff();
        CoreTransferContract.CoreShortcutValidator = ConsoleShortcutContract.ValidateForRoot;
        CoreInstaller.OpenLocalCandidate = (owner, root) => TorvaRix.EtcEngine.LocalUpdateCandidateDialog.Open(owner, root, "core");
        LocalUserHelper = (operation, path, sha) => UtilityUpdateUserHandoff.ExecuteHelperAsync(operation, path, sha);
        // Copies the transfer scope field by field into a device action scope and returns only the
        // machine proof id from the acquired proof.
        CoreTransferContract.ActionProofProvider = async (http, scope, cancel) => (await DeviceContinuityClient.AcquireActionProofAsync(http, new DeviceActionScope(scope.Purpose, scope.OperationId, scope.ReleaseSha256, scope.InventorySha256, scope.PlanSha256, scope.Phase, scope.Audience), cancel, targetRoot: scope.TargetRoot)).MachineProofId;
    }
    /// <summary>
    /// Dispatches on the shape of the arguments. Branches are checked in order and the first match
    /// returns; anything unmatched that is not a four-argument --apply ends with 64.
    /// </summary>
    [STAThread] static int Main(string[] args) {
        ConfigureCandidateUi();
        if (args.Length == 4 && args[0] == "--local-user-update")
        {
            var helper = LocalUserHelper;
            // Runs the asynchronous helper synchronously and returns its exit code.
            return helper is null ? 64 : helper(args[1], args[2], args[3]).GetAwaiter().GetResult();
        }
        if (args.Length == 3 && args[0] == "--local-update-candidate")
        {
            ApplicationConfiguration.Initialize();
            // A hidden Form exists only to own the dialog and is disposed when the branch returns.
            using var owner = new Form();
            CoreInstaller.OpenLocalCandidate?.Invoke(owner, args[1]);
            return 0;
        }
        if (args.Length == 3 && args[0] == "--recovery-package-fixture") return CoreLocalRecovery.VerifyPackageFixture(args[1], args[2]);
        // Prints a read-only summary of update records as JSON; capacityReached is true when
        // exactly 128 records come back, which is the reported capacity.
        if (args.SequenceEqual(["--inspect-update-records"]))
        {
            var records = CoreInstallOwnership.Inspect(AgentUpdateReceipts.DirectoryPath);
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                schemaVersion = 1,
                readOnly = true,
                capacity = 128,
                capacityReached = records.Length == 128,
                mutationStateChanged = false,
                records
            }));
            return 0;
        }
        if (args.Length > 0 && args[0] == "--transfer-fixture") return CoreTransferFixture.RunAsync(args).GetAwaiter().GetResult();
        if (args.Length > 0 && (args[0] == "--silent" || args[0] == "--silent-helper")) return SilentCoreInstall.Entry(args);
        if (args.Length > 0 && args[0] == "--report-installer-outcomes") return SilentCoreInstall.ReportWorkerEntry(args);
        // Checked before the empty-argument branch below, so an auto-install build launched
        // without arguments installs silently instead of showing the core installer.
        if (IsAutomaticDownload(typeof(Program).Assembly.GetName().Name ?? "", args))
        {
            try { return SilentCoreInstall.Entry(AutomaticArguments(SilentCoreInstall.IsAdministrator(), () => SilentCoreInstall.DefaultRoot(AppContext.BaseDirectory))); }
            catch (Exception ex)
            {
                // A failure while resolving the install path is reported to observation, written
                // to the install log when possible, and shown on the console with exit code 1.
                using (var operation = UpdateObservationOperation.Production("review"))
                    operation.Fail(ex, "unchanged", "unknown");
                try { SilentCoreInstall.CreateLog(AppContext.BaseDirectory)($"AUTO_INSTALL_PRECHECK_FAILED exitCode=1 type={ex.GetType().Name} detail={ex.Message}"); } catch { }
                Console.Error.WriteLine("자동 설치의 기존 경로를 확인하지 못했습니다. 설치 로그를 확인하세요.");
                return 1;
            }
        }
        // These protocol probes print fixed JSON so a caller can tell which receipt format this
        // updater understands.
        if(args.SequenceEqual(["--core-receipt-protocol"])){Console.WriteLine("{\"schemaVersion\":1,\"protocol\":\"core-stage-receipt-v1\"}");return 0;}
        if(args.SequenceEqual(["--receipt-protocol"])){Console.WriteLine("{\"schemaVersion\":1}");return 0;}
        // Guid.Parse throws on a malformed attempt id, and nothing here catches that exception.
        if(args.Length==6 && args[0]=="--apply-receipt") return ApplyReceipt(args[1],args[2],args[3],args[4],Guid.Parse(args[5]));
        if(args.Length==0 || args[0]=="--install-core" || args[0]=="--show-core") return CoreInstaller.Show(args);
        if(args.Length>0 && args[0]=="--apply-launcher") return UpdateLauncher(args);
        // Returns 0 only when the file in args[1] matches the hash in args[3] and the target path
        // ends with ETCAgent.exe; any other result is 67.
        if(args.Length==4 && args[0]=="--verify") return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(args[1]))).Equals(args[3],StringComparison.OrdinalIgnoreCase)&&Path.GetFullPath(args[2]).EndsWith("ETCAgent.exe",StringComparison.OrdinalIgnoreCase)?0:67;
        if(args.Length!=4 || args[0] != "--apply") return 64;
        var staged=Path.GetFullPath(args[1]);
        var target=Path.GetFullPath(args[2]);
        return ApplyAgentUpdate(staged,target,args[3]);
    }

    /// <summary>
    /// True only for an argument-free run of the assembly named ETCAgentAutoInstall; the name
    /// comparison is case-sensitive.
    /// </summary>
    internal static bool IsAutomaticDownload(string assemblyName, string[] args) =>
        args.Length == 0 && assemblyName.Equals("ETCAgentAutoInstall", StringComparison.Ordinal);

    /// <summary>
    /// Administrators install under the root supplied by defaultRoot, which is evaluated only in
    /// that case; other users get a fixed ETC root.
    /// </summary>
    internal static string[] AutomaticArguments(bool administrator, Func<string> defaultRoot) =>
        ["--silent", "--etc-root", administrator ? defaultRoot() : @"G:\ETC"];

    /// <summary>
    /// Front end for the legacy agent update. Outside fixtures, and unless the caller already holds
    /// the core gate, it takes the gate (waiting up to 5 seconds), refuses retired stages, requires
    /// an existing agent at the target and runs the ownership check with the staged file's version.
    /// Codes 65 and 66 from the core are logged as rejections; any exception is logged and returns
    /// 1.
    /// </summary>
    internal static int ApplyAgentUpdate(string staged, string legacyOrCurrentTarget, string expected, AgentUpdateTestHooks? fixture = null, Action<string, Exception?, bool>? result = null, bool coreGateHeld = false, string? recoveryOperationId = null)
    {
        using var operation = fixture is null ? UpdateObservationOperation.Production("replace") : null;
        var log=fixture?.LogPath??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"TorvaRix","ETCAgent","update.log");
        try
        {
            // ApplyReceipt passes coreGateHeld as true because it has already taken the gate, so
            // the gate is not acquired twice.
            using var outerGate = fixture is null && !coreGateHeld ? AgentUpdateReceipts.AcquireCoreGate(waitMilliseconds: 5000) : null;
            if (fixture is null && !coreGateHeld) LocalUpdateRetirement.DemandStageNotRetired(staged, legacyOrCurrentTarget);
            if (fixture is null && !coreGateHeld)
            {
                if (!File.Exists(legacyOrCurrentTarget)) throw new IOException("legacy-existing-agent-required; use the verified installer for a new installation");
                var suiteRoot = CoreInstaller.Root(AgentInstallation.DataRoot(Path.GetDirectoryName(legacyOrCurrentTarget)!));
                CoreInstallOwnership.Check(suiteRoot, CoreInstaller.AgentRoot(),
                    startAgent: true,
                    FileVersionInfo.GetVersionInfo(staged).FileVersion ?? throw new IOException("legacy-target-version-unavailable"));
            }
            var code = ApplyAgentUpdateCore(staged, legacyOrCurrentTarget, expected, fixture, result, recoveryOperationId);
            if (code is 65 or 66) { WriteUpdateEvent(log, "UPDATE_REJECTED exitCode=" + code); result?.Invoke("failed-before-replace", new IOException("업데이트 경로 거부: " + code), false); }
            if (code == 0) operation?.Finish("installed", "not-attempted");
            else operation?.Unconfirmed("request-unconfirmed", "unknown");
            return code;
        }
        catch (Exception error)
        {
            operation?.Fail(error, "unknown", "unknown");
            WriteUpdateEvent(log, "UPDATE_FAILED_BEFORE_REPLACE type=" + error.GetType().Name + " " + error.Message);
            result?.Invoke("failed-before-replace", error, false);
            return 1;
        }
    }

    /// <summary>
    /// Performs the replacement itself. Everything before stopRequested only reads, hashes, backs
    /// up and checks space, so a failure there leaves the running agent untouched. Once replaced is
    /// set, the catch block must restore files rather than just restart the original.
    /// </summary>
    private static int ApplyAgentUpdateCore(string staged, string legacyOrCurrentTarget, string expected, AgentUpdateTestHooks? fixture, Action<string, Exception?, bool>? result, string? recoveryOperationId)
    {
        var log=fixture?.LogPath??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"TorvaRix","ETCAgent","update.log");
        var folder=Path.GetDirectoryName(legacyOrCurrentTarget)??throw new InvalidOperationException("대상 폴더가 없습니다.");
        // The legacy target must be named ETCAgent.exe; any other name returns 66 before any file
        // is read.
        if(!Path.GetFileName(legacyOrCurrentTarget).Equals("ETCAgent.exe",StringComparison.OrdinalIgnoreCase)) return 66;

        // The canonical install is always agentRoot\ETCAgent.exe, which may differ from the legacy
        // path the caller supplied.
        var agentRoot=CoreInstaller.AgentRoot(fixture?.AgentDirectory);
        var target=Path.Combine(agentRoot,"ETCAgent.exe");
        var targetEtcRootHint=Path.Combine(agentRoot,"etc-root.txt");
        var etcRoot=CoreInstaller.Root(AgentInstallation.DataRoot(folder));
        if (fixture is null)
        {
            var ownershipMaintenance = new AgentMaintenanceService(
                new WindowsAgentMaintenanceRuntime());
            // An agent owned by the maintenance layer has to move through a core stage, so this
            // path refuses it outright.
            if (ownershipMaintenance.DiscoverOwnedStateDirectory(etcRoot) is not null)
                throw new IOException("suite-owned-agent-requires-core4-update; original ownership preserved");
        }
        // When a root hint exists, the ETC root derived from the canonical agent folder must equal
        // the one derived from the legacy folder. Otherwise the canonical location is tied to
        // another ETC folder and is left untouched.
        if (File.Exists(targetEtcRootHint) && !AgentInstallation.DataRoot(agentRoot).Equals(etcRoot, StringComparison.OrdinalIgnoreCase)) throw new IOException("새 설치 위치가 다른 ETC 폴더에 연결되어 있습니다. 기존 설치를 보존합니다.");
        var updatesDirectory = (fixture?.UpdatesDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorvaRix", "ETCAgent", "Updates")) + Path.DirectorySeparatorChar;
        var approvedDirectory = Path.Combine(etcRoot, "Settings", "Controller", "Updates") + Path.DirectorySeparatorChar;
        // The staged file must come from either the machine-wide updates folder or the ETC root's
        // approved updates folder; anything else returns 65.
        if (!staged.StartsWith(updatesDirectory, StringComparison.OrdinalIgnoreCase) && !staged.StartsWith(approvedDirectory, StringComparison.OrdinalIgnoreCase)) return 65;
        Directory.CreateDirectory(agentRoot);

        var backup=target+".previous";
        // Three rollback copies are kept: the canonical agent, the separate legacy agent and the
        // root hint. hadConfiguredAgent is true only when the legacy path differs from the
        // canonical path and that file exists.
        var registrationBackup=Path.Combine(agentRoot,"ETCAgent.legacy-G.previous");
        var backupRoot=targetEtcRootHint+".previous";
        var hadExistingAgent=File.Exists(target);
        var hadConfiguredAgent=!legacyOrCurrentTarget.Equals(target,StringComparison.OrdinalIgnoreCase)&&File.Exists(legacyOrCurrentTarget);
        var hadConfiguredAgentRoot=File.Exists(targetEtcRootHint);
        var replaced=false;
        var stopRequested=false;
        var registrationCutover=false;
        AgentRecoveryPause? recoveryPause = null;
        string? expectedLegacyImage = null,expectedConfiguredImage=null,expectedBackupRootText=null;
        // Hex SHA-256 of the root text written without a byte order mark. It is passed to
        // WriteExactFile and RestoreWrittenCoreFile as the hash of the hint file this run writes.
        var etcRootText=Convert.ToHexString(SHA256.HashData(new UTF8Encoding(false).GetBytes(etcRoot)));
        try
        {
            // SHA-256, space pre-check and settings lock occur before the stop boundary.
            if(fixture==null) Thread.Sleep(2500);
            if(!CoreInstaller.HashCoreFile(staged).Equals(expected,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("업데이트 SHA-256 불일치");
            // These hashes are the reference images: backups must match them, only processes
            // running these images may be stopped, and recovery restarts a file only if it still
            // matches.
            expectedLegacyImage=hadExistingAgent?CoreInstaller.HashCoreFile(target):null;
            expectedConfiguredImage=hadConfiguredAgent?CoreInstaller.HashCoreFile(legacyOrCurrentTarget):null;
            expectedBackupRootText=hadConfiguredAgentRoot?CoreInstaller.HashCoreFile(targetEtcRootHint):null;
            using var settingsLock=AcquireSettingsLock(etcRoot);
            var stagedBytes=new FileInfo(staged).Length;
            // Space is checked for the staged file plus backup copies of each file that exists; a
            // fixture can supply its own free-space function.
            AgentUpdatePreflight.EnsureSpace(agentRoot,AgentUpdatePreflight.RequiredBytes(stagedBytes,hadExistingAgent?new FileInfo(target).Length:0,hadConfiguredAgent?new FileInfo(legacyOrCurrentTarget).Length:0,hadConfiguredAgentRoot?new FileInfo(targetEtcRootHint).Length:0),fixture?.AvailableBytes);
            fixture?.BeforeBackup();
            if(hadExistingAgent) CopyRollbackFile(target,backup,fixture?.CopyFile);
            if(hadConfiguredAgent) CopyRollbackFile(legacyOrCurrentTarget,registrationBackup,fixture?.CopyFile);
            if(hadConfiguredAgentRoot) CopyRollbackFile(targetEtcRootHint,backupRoot,fixture?.CopyFile);
            // Each tuple is the live file, its earlier hash and its backup. Tuples for files that
            // did not exist are skipped. For the rest, both the live file and its backup must
            // still equal the earlier hash, so a file that changed during backup aborts the update
            // before anything is stopped.
            foreach(var source in new[]{(target,expectedLegacyImage,backup),(legacyOrCurrentTarget,expectedConfiguredImage,registrationBackup),(targetEtcRootHint,expectedBackupRootText,backupRoot)})
                if(source.Item2!=null && (CoreInstaller.HashCoreFile(source.Item1)!=source.Item2 || CoreInstaller.HashCoreFile(source.Item3)!=source.Item2))
                    throw new IOException("legacy-backup-source-changed; no stop requested");
            // A second check after the backups have used space requires the staged size plus 1
            // MiB; checked arithmetic makes an overflow throw instead of wrapping.
            AgentUpdatePreflight.EnsureSpace(agentRoot,checked(stagedBytes+1024*1024),fixture?.AvailableBytes);
            // Manual, owned machine-proof pause and direct-start preflight both
            // precede the only stop boundary.
            if (fixture is null)
            {
                if (!CoreInstaller.ManualStopAllowsRuntime())
                    throw new IOException("manual-stop-preserved; legacy update not started");
                WindowsAgentMaintenanceRuntime.DemandOwnedStartup([target, legacyOrCurrentTarget]);
            }
            // Without an operation id from the caller, the pause is named LEGACY- plus a fresh
            // GUID; the finally below disposes it on every exit.
            if (fixture is null) recoveryPause = AgentRecoveryPause.Begin(recoveryOperationId ?? "LEGACY-" + Guid.NewGuid().ToString("N"), expected);
            // Set before any stop is attempted, so a failure inside the stop still makes the catch
            // block try to restart the original.
            stopRequested=true;
            if (fixture!=null) fixture.Stop();
            else
            {
                // Only processes whose image is the canonical target, or the legacy path when it
                // exists separately, can be stopped. Their files are hashed again first, so a file
                // changed since the snapshot blocks the stop.
                var expectedProcessImages = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase) { [target] = expectedLegacyImage };
                if (hadConfiguredAgent) expectedProcessImages[legacyOrCurrentTarget] = expectedConfiguredImage;
                foreach (var item in expectedProcessImages)
                    if (item.Value is not null && CoreInstaller.HashCoreFile(item.Key) != item.Value)
                        throw new IOException("legacy-process-image-changed-before-stop");
                // The scheduled task is ended with errors ignored, then matching processes are
                // killed, then a short pause follows before any file is touched.
                if(OperatingSystem.IsWindows()) RunTask("/End",true);StopAgentProcesses(expectedProcessImages);Thread.Sleep(1200);
            }
            if (fixture is null && !CoreInstaller.ManualStopAllowsRuntime())
                throw new IOException("manual-stop-preserved-after-stop; files unchanged");
            // Set before the copy, so a copy that fails halfway is still treated as a written file
            // that needs restoring.
            replaced=true;
            // CopyExactFile receives the earlier image hash and the expected new hash; the target
            // is hashed again afterwards and must equal expected.
            SuiteEngine.CopyExactFile(staged,target,expectedLegacyImage,expected);
            var hash=CoreInstaller.HashCoreFile(target);
            if(!hash.Equals(expected,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("교체 후 SHA-256 불일치");
            SuiteEngine.WriteExactFile(targetEtcRootHint,new UTF8Encoding(false).GetBytes(etcRoot),expectedBackupRootText,etcRootText);
            // From here on, a failure must also restore the root hint. The settings lock is
            // released before the restart, which waits for the new agent.
            registrationCutover=true;
            settingsLock.Dispose();
            RestartAndVerifyAgent(target,fixture);
            // Tray processes are started only in production; fixture runs report zero tray
            // sessions.
            var traySessions=fixture==null?StartTrayInActiveSessions(target):0;
            var legacyRemoved=false;
            // The separate legacy agent is deleted only while it still has its snapshot hash. A
            // failed delete is logged and the update still succeeds.
            if(hadConfiguredAgent) try{
                if(File.Exists(legacyOrCurrentTarget) && CoreInstaller.HashCoreFile(legacyOrCurrentTarget) == expectedConfiguredImage) {
                    File.Delete(legacyOrCurrentTarget);
                    legacyRemoved=true;
                }
            }catch{WriteUpdateEvent(log,"UPDATE_LEGACY_PRESERVED locked-or-unknown");}
            WriteUpdateEvent(log,$"UPDATE_OK target={target} etcRoot={etcRoot} legacyRemoved={legacyRemoved} sha256={hash} traySessions={traySessions}");
            var cleanupWarnings="CLEANUP_SKIPPED: legacy Agent adapter preserves private trees; exact old Agent cleanup is separate";
            if (cleanupWarnings.Length > 0) WriteUpdateEvent(log, cleanupWarnings);
            result?.Invoke("succeeded", null, false);
            return 0;
        }
        catch(Exception error)
        {
            var recovered=false;
            var rollbackFailed=false;
            try{
                // Before replacement nothing has been written, so recovery only restarts the
                // original. It does so only if the stop was requested, the file exists and a
                // manual stop does not forbid running. The file must still match its snapshot: the
                // legacy image when one existed separately, otherwise the canonical one. This
                // branch returns 1 itself, so the shared log line below is skipped for it.
                if(!replaced)
                {
                    if(stopRequested && File.Exists(legacyOrCurrentTarget) && (fixture!=null || CoreInstaller.ManualStopAllowsRuntime()))
                    {
                        var legacyHash=hadConfiguredAgent?expectedConfiguredImage!:expectedLegacyImage!;
                        if(CoreInstaller.HashCoreFile(legacyOrCurrentTarget)!=legacyHash)
                            throw new IOException("legacy-recovery-original-changed-preserved");
                        // The recovery pause is told which image may start before the restart is
                        // requested.
                        recoveryPause?.PermitAgentSha256(legacyHash);
                        RestartAndVerifyAgent(legacyOrCurrentTarget,fixture);recovered=true;WriteUpdateEvent(log,"UPDATE_RECOVERY_OK existingAgent="+legacyOrCurrentTarget);
                    }
                    WriteUpdateEvent(log,"UPDATE_FAILED_BEFORE_REPLACE type="+error.GetType().Name+" "+error.Message);
                    result?.Invoke("failed-before-replace",error,recovered);
                    return 1;
                }
                // After replacement, the canonical file is restored from its backup when one was
                // taken; the root hint is restored only if it was rewritten.
                CoreInstaller.RestoreWrittenCoreFile(target,expectedLegacyImage,expected,hadExistingAgent?backup:null);
                if(registrationCutover) CoreInstaller.RestoreWrittenCoreFile(targetEtcRootHint,expectedBackupRootText,etcRootText,hadConfiguredAgentRoot?backupRoot:null);
                if(hadConfiguredAgent)
                {
                    if(!File.Exists(legacyOrCurrentTarget) || CoreInstaller.HashCoreFile(legacyOrCurrentTarget)!=expectedConfiguredImage)
                        throw new IOException("legacy-original-changed-preserved");
                }
                // After rollback, the separate legacy agent is restarted when it existed,
                // otherwise the restored canonical file. The pause first permits that file's
                // current hash.
                var recoveryTarget=hadConfiguredAgent?legacyOrCurrentTarget:target;
                if(File.Exists(recoveryTarget))
                {
                    if(fixture!=null || CoreInstaller.ManualStopAllowsRuntime())
                    {
                        recoveryPause?.PermitAgentSha256(CoreInstaller.HashCoreFile(recoveryTarget));
                        RestartAndVerifyAgent(recoveryTarget,fixture);recovered=true;if(fixture==null) StartTrayInActiveSessions(recoveryTarget);WriteUpdateEvent(log,"UPDATE_RECOVERY_OK existingAgent="+recoveryTarget);
                    }
                }
            }catch(Exception rollbackError){rollbackFailed=true;WriteUpdateEvent(log,"UPDATE_ROLLBACK_FAILED type="+rollbackError.GetType().Name+" "+rollbackError.Message);}
            // Any exception during restore or restart sets rollbackFailed, which makes the
            // reported state rollback-failed whether or not replacement had happened.
            WriteUpdateEvent(log,(replaced?"UPDATE_FAILED ":"UPDATE_FAILED_BEFORE_REPLACE ")+"type="+error.GetType().Name+" "+error.Message);
            result?.Invoke(rollbackFailed ? "rollback-failed" : replaced ? "failed-after-replace" : "failed-before-replace", error, recovered);
            return 1;
        }
        finally
        {
            recoveryPause?.Dispose();
        }
    }
    /// <summary>
    /// Outside fixtures, it refuses to run while a manual stop is in force. It hashes the
    /// executable, runs it with --ensure-running or --start-agent and requires exit code 0 within
    /// 40 seconds. It then waits for readiness of that exact image and ETC root, passing the
    /// request time.
    /// </summary>
    internal static void RestartAndVerifyAgent(string executable,AgentUpdateTestHooks? fixture,bool preserveStartupRegistration=false)
    {
        if (fixture is not null)
        {
            fixture.RestartAndVerify(executable);
            return;
        }
        if (!CoreInstaller.ManualStopAllowsRuntime())
            throw new IOException("manual-stop-preserved; restart was not requested");
        using var operation = UpdateObservationOperation.Production("restart");
        var hash = CoreInstaller.HashCoreFile(executable);
        var etcRoot = AgentInstallation.DataRoot(Path.GetDirectoryName(executable));
        var requestedAt = DateTime.UtcNow;
        var psi = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(executable) };
        psi.ArgumentList.Add(preserveStartupRegistration ? "--ensure-running" : "--start-agent");
        using (var started = Process.Start(psi) ?? throw new IOException("Agent 복구/실행 요청 실패"))
            if (!started.WaitForExit(40_000) || started.ExitCode != 0) throw new IOException("Agent 자동 시작 전환 실패");
        AgentInstallation.WaitForReady(executable, requestedAt, hash, etcRoot);
        operation.Finish("unknown", "not-attempted");
    }
    /// <summary>
    /// Logging failures are swallowed, so a broken log never changes an update's result.
    /// </summary>
    static void WriteUpdateEvent(string path,string text){try{Write(path,text);}catch (Exception){}}
    /// <summary>
    /// Copies to a uniquely named pending file and compares the SHA-256 of source and copy before
    /// moving the copy over the backup name. An existing backup is therefore replaced only by a
    /// verified copy. A mismatch throws and leaves the pending file in place.
    /// </summary>
    static void CopyRollbackFile(string source,string backup,Action<string,string>? copyForTest)
    {
        var pending=backup+".pending-"+Guid.NewGuid().ToString("N");
        if(copyForTest!=null) copyForTest(source,pending); else File.Copy(source,pending,false);
        using(var sourceStream=File.OpenRead(source))
        using(var pendingStream=File.OpenRead(pending))
            if(!SHA256.HashData(sourceStream).SequenceEqual(SHA256.HashData(pendingStream)))
                throw new IOException("Agent 복구 백업 SHA-256 불일치: "+backup);
        File.Move(pending,backup,true);
    }
    /// <summary>
    /// Runs schtasks with the given action and this task name. A run longer than 15 seconds is
    /// killed and raises TimeoutException; a non-zero exit throws only when ignore is false.
    /// </summary>
    internal static void RunTask(string action,bool ignore){var psi=new ProcessStartInfo("schtasks.exe"){UseShellExecute=false,CreateNoWindow=true};psi.ArgumentList.Add(action);psi.ArgumentList.Add("/TN");psi.ArgumentList.Add(TaskName);using var p=Process.Start(psi)??throw new InvalidOperationException("작업 실행 실패");if(!p.WaitForExit(15000)){try{p.Kill();p.WaitForExit(5000);}catch {}throw new TimeoutException("작업 스케줄러 응답 시간 초과");}if(p.ExitCode!=0&&!ignore)throw new InvalidOperationException($"작업 스케줄러 오류 {p.ExitCode}");}
    /// <summary>
    /// Kills agent processes whose image is one of the expected paths; other images are skipped. It
    /// throws if a process's image cannot be read, or if an expected-path process has no snapshot
    /// hash, has a changed file hash, or fails AgentUpdateReceipts.ProcessMatches. Processes are
    /// handled one at a time, so a throw leaves earlier ones already killed.
    /// </summary>
    private static void StopAgentProcesses(IReadOnlyDictionary<string, string?> expectedImages){
        // On other platforms, the name searched for is this process's own executable name.
        foreach(var process in Process.GetProcessesByName(OperatingSystem.IsWindows() ? "ETCAgent" : Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule!.FileName))) using(process){
            var image = process.ImageFileName;
            if (image is null) throw new IOException("legacy-process-owner-unavailable; stop blocked");
            image=Path.GetFullPath(image);
            if(!expectedImages.TryGetValue(image, out var expectedHash)) continue;
            var startTicks = process.StartTime.ToUniversalTime().Ticks;
            if (expectedHash is null || CoreInstaller.HashCoreFile(image) != expectedHash ||
                !AgentUpdateReceipts.ProcessMatches(process.Id, startTicks, image))
                throw new IOException("legacy-process-owner-changed; stop blocked");
            process.Kill();
            // Mono's WaitForExit on a process this one did not start ends false once it is gone; HasExited reads it.
            if(!(OperatingSystem.IsWindows() ? process.WaitForExit(10000) : SpinWait.SpinUntil(() => process.HasExited, 10000))) throw new IOException("선택한 설치 위치의 Agent 종료 실패");}}

    static int StartTrayInActiveSessions(string target) => StartInActiveSessions(target, "--tray");

    /// <summary>
    /// Launches target in each session in the active state, using that session's user token and
    /// environment on the interactive default desktop. A session whose token cannot be read or
    /// duplicated, or whose launch fails, is skipped. Returns the number of successful launches, or
    /// 0 off Windows or when enumeration fails. Thread and process handles are closed at once, so
    /// nothing waits on the new processes.
    /// </summary>
    static int StartInActiveSessions(string target, string arguments)
    {
        var started=0;
        if(!OperatingSystem.IsWindows() || !WTSEnumerateSessions(nint.Zero,0,1,out var list,out var count)) return 0;
        try {
            var size=Marshal.SizeOf<WTS_SESSION_INFO>();
            for(var index=0;index<count;index++){
                var session=Marshal.PtrToStructure<WTS_SESSION_INFO>(nint.Add(list,index*size));
                if(session.State!=WTS_CONNECTSTATE_CLASS.WTSActive || !WTSQueryUserToken(session.SessionId,out var token)) continue;
                try{
                    if(!DuplicateTokenEx(token,0x02000000,nint.Zero,2,1,out var primary)) continue;
                    try{
                        CreateEnvironmentBlock(out var environment,primary,false);
                        try{
                            var info=new STARTUPINFO{cb=Marshal.SizeOf<STARTUPINFO>(),lpDesktop=@"winsta0\default"};
                            // The path is quoted so spaces survive, giving the quoted path
                            // followed by --tray for tray launches, and the quoted path followed
                            // by a single space for the launcher.
                            var commandLine="\""+target+"\" "+arguments;
                            if(CreateProcessAsUser(primary,null,commandLine,nint.Zero,nint.Zero,false,0x08000400,environment,Path.GetDirectoryName(target),ref info,out var processInfo)){CloseHandle(processInfo.hThread);CloseHandle(processInfo.hProcess);started++;}
                        } finally { if(environment!=nint.Zero) DestroyEnvironmentBlock(environment); }
                    } finally { CloseHandle(primary); }
                }
                finally { CloseHandle(token); }
            }
        } finally { WTSFreeMemory(list); }
        return started;
    }
    /// <summary>
    /// Creates the log folder before each write.
    /// </summary>
    static void Write(string path,string text){Directory.CreateDirectory(Path.GetDirectoryName(path)!);UtilityExecutionLog.WriteTo(path,text);}
    /// <summary>
    /// Runs one receipt-driven update. The path is validated, the core gate is held (waiting up to
    /// 5 seconds) and the receipt slot stays open throughout. Returns 68 when the stage is retired
    /// or the record no longer matches this attempt, handoff, paths and hash, or is no longer
    /// dispatching. Returns 69 when an exception escapes, in which case the slot may still show an
    /// earlier phase.
    /// </summary>
    internal static int ApplyReceipt(string staged,string original,string hash,string path,Guid attempt,AgentUpdateTestHooks? fixture=null)
    {
        using var operation=fixture is null ? UpdateObservationOperation.Production("review") : null;
        try {
        path=AgentUpdateReceipts.ValidatePath(path,fixture is null ? null : Path.GetDirectoryName(path));
        using var gate=fixture is null ? AgentUpdateReceipts.AcquireCoreGate(waitMilliseconds:5000) : null;
        using var slot=AgentUpdateReceipts.Open(path);
        var record=AgentUpdateReceipts.Read(slot);
        if (LocalUpdateRetirement.IsRetired(Path.GetDirectoryName(path), record, path, slot)) return 68;
        if(record.AttemptId!=attempt||!record.HandoffRegistered||record.Result!=null||record.Phase!="dispatching"
           ||!Path.GetFullPath(staged).Equals(record.StagedPath,StringComparison.OrdinalIgnoreCase)
           ||!Path.GetFullPath(original).Equals(record.OriginalPath,StringComparison.OrdinalIgnoreCase)
           ||!hash.Equals(record.ExpectedSha256,StringComparison.OrdinalIgnoreCase)) return 68;
        if (record.CoreStage is not null)
        {
            var stageCode = ApplyCoreStageReceipt(slot, record, fixture);
            if (stageCode == 0) operation?.Finish("installed", "not-attempted");
            else operation?.Unconfirmed("request-unconfirmed", "unknown");
            return stageCode;
        }
        // The applying phase is recorded with this process's id and start time before any file
        // changes.
        using var current=Process.GetCurrentProcess();
        record=record with{Phase="applying",UpdaterPid=current.Id,UpdaterStartTicks=current.StartTime.ToUniversalTime().Ticks};
        AgentUpdateReceipts.Write(slot,record);
        string outcome="failed-before-replace";
        Exception? error=null;
        bool recovered=false;
        // The callback captures the state, error and recovery flag reported by the update; the
        // record's command id names the recovery pause.
        var code=ApplyAgentUpdate(staged,original,hash,fixture,(state,value,ready)=>{outcome=state;error=value;recovered=ready;},true,record.CommandId);
        // Even a result of 0 from the update fails here when the three frozen core files do not
        // match the goal.
        if(code==0&&fixture is null&&!AgentUpdateReceipts.GoalMatches(record)) {outcome="failed-after-replace";error=new IOException("교체 결과와 동결된 코어 3개 파일 버전/해시가 다릅니다.");code=1;}
        // A reported recovery is trusted only if the original still has its hash and is ready,
        // judged against the receipt's creation time. Without a reported recovery, the original's
        // general health decides.
        if(code!=0&&fixture is null) recovered=recovered
            ?AgentUpdateReceipts.HashMatches(record.OriginalPath,record.OriginalSha256)&&AgentUpdateReceipts.Ready(record.OriginalPath,record.CreatedAt)
            :AgentUpdateReceipts.OriginalHealthy(record);
        record=record with{Phase="finished",Result=new AgentUpdateOutcome(attempt,record.TargetVersion,hash,outcome,error is null?null:AgentUpdateReceipts.FailureCode(error),error is null?"코어 교체 및 실행 확인 완료":error.Message,DateTimeOffset.UtcNow,recovered)};
        AgentUpdateReceipts.Write(slot,record);
        if (code == 0) operation?.Finish("installed", "not-attempted");
        else operation?.Unconfirmed("request-unconfirmed", "unknown");
        return code;
        }
        catch (Exception error) { operation?.Fail(error, "unknown", "unknown"); return 69; }
    }
    /// <summary>
    /// Applies a frozen core stage. It validates the stage, checks that this process is the updater
    /// named in the receipt and records the applying phase. It then rebuilds the install manifest
    /// from the frozen release, runs production preflights and ownership checks, and replaces files
    /// inside an ownership handoff. Both success and failure write the receipt as finished.
    /// </summary>
    internal static int ApplyCoreStageReceipt(Stream slot,AgentUpdateReceipt receipt,AgentUpdateTestHooks? fixture=null,Action<int>? afterCopyForTest=null,Action? authorizeForTest=null)
    {
        var changed = false;
        var committed = false;
        ICoreOwnershipHandoff? ownership = null;
        try
        {
            CoreTransferContract.ValidateStage(receipt,true);
            if (fixture is not null) authorizeForTest?.Invoke();
            if(fixture is null && !string.Equals(Environment.ProcessPath,receipt.UpdaterPath,StringComparison.OrdinalIgnoreCase)) throw new IOException("core-stage-updater-identity-conflict");
            using var current=Process.GetCurrentProcess();
            receipt=receipt with{Phase="applying",UpdaterPid=current.Id,UpdaterStartTicks=current.StartTime.ToUniversalTime().Ticks};
            AgentUpdateReceipts.Write(slot,receipt);
            var stage=receipt.CoreStage!;
            var frozen=stage.Release;
            var manifest=new CoreInstaller.Manifest(frozen.Version,frozen.Files.Select(file=>new CoreInstaller.Item(file.Name,file.Url,file.Sha256,file.Size)).ToArray(),frozen.UpdaterVersion,frozen.LauncherVersion);
            var folder=Path.GetDirectoryName(receipt.CanonicalPath)!;
            if(fixture is null)
            {
                SilentCoreInstall.Preflight(receipt.EtcRoot,folder);
                // Non-agent files need their total size plus 1 MiB under the ETC root; the agent
                // needs its own size plus 1 MiB in its folder.
                AgentUpdatePreflight.EnsureSpace(receipt.EtcRoot,checked(frozen.Files.Where(file=>file.Name!="EtcAgent.exe").Sum(file=>file.Size)+1024*1024));
                AgentUpdatePreflight.EnsureSpace(folder,checked(frozen.Files.Single(file=>file.Name=="EtcAgent.exe").Size+1024*1024));
                // The transfer authority confirms the stage here before anything is written, and
                // again in beforeFileMutation just before the first mutation.
                using var authority=CoreTransferSession.Open(receipt.CommandId);
                authority.ConfirmCoreStageAsync(stage).GetAwaiter().GetResult();
                if(!AgentUpdateReceipts.HashMatches(receipt.OriginalPath,receipt.OriginalSha256)||!AgentUpdateReceipts.ProcessMatches(receipt.OriginalPid,receipt.OriginalStartTicks,receipt.OriginalPath))
                    throw new IOException("core-original-agent-identity-unconfirmed");
                // Known images plus the running original's hash, mapped to its file version, so
                // the ownership check recognises the original agent.
                var preTransitionImages=new Dictionary<string,string>(AgentTransitionPlanner.KnownImages.ToDictionary(x=>x.Key,x=>x.Value),StringComparer.OrdinalIgnoreCase){[receipt.OriginalSha256]=FileVersionInfo.GetVersionInfo(receipt.OriginalPath).FileVersion??""};
                CoreInstallOwnership.Check(receipt.EtcRoot,folder,true,frozen.Version,null,AgentInstallation.PreviousDirectories.Concat([Path.GetDirectoryName(receipt.OriginalPath)!]),preTransitionImages,receipt,value=>CoreLocalRecovery.DemandSafeResume(value,new WindowsLocalRecoveryHost(manifest)));
            }
            ownership=CoreOwnershipFactory?.Invoke(receipt);
            try
            {
                // Set just before replacement; together with changed, it lets the catch block tell
                // a failure before any copy from one after.
                committed=true;
                CoreInstaller.Replace(receipt.EtcRoot,stage.Directory,manifest,count=>{
                    changed=true;afterCopyForTest?.Invoke(count);
                    // When the callback reports a count of 4, the goal must already match;
                    // otherwise the replacement is aborted from inside the callback.
                    if(count==4&&!AgentUpdateReceipts.GoalMatches(receipt))throw new IOException("core-four-file-copy-verification-failed");
                },folder,startMigratedAgent:true,(fixture is null?AgentInstallation.PreviousDirectories:[]).Concat([Path.GetDirectoryName(receipt.OriginalPath)!]),fixture is null?null:fixture.RestartAndVerify,preserveShortcutBytes:true,fixture is null ? UpdateObservationOperation.Production : null,beforeFileMutation:()=>{
                    if(fixture is not null)authorizeForTest?.Invoke();
                    else
                    {
                        using var authority=CoreTransferSession.Open(receipt.CommandId);
                        authority.ConfirmCoreStageAsync(stage).GetAwaiter().GetResult();
                    }
                },commitOwnership:()=>{ownership?.Commit();ownership?.Complete();},rollbackOwnership:()=>ownership?.Rollback(),preserveStartupRegistration:ownership?.PreserveStartupRegistration==true,recoveryOperationId:receipt.CommandId);
                // Final checks: the goal files must match and, outside fixtures, the canonical
                // agent must be ready and must have verified startup for the expected hash and
                // root.
                if(!AgentUpdateReceipts.GoalMatches(receipt)||!(fixture!=null||AgentUpdateReceipts.Ready(receipt.CanonicalPath,receipt.CreatedAt)))throw new IOException("core-four-file-final-verification-failed");
                var readiness = fixture is null ? AgentUpdateReceipts.StartupStatus(receipt.CanonicalPath, receipt.CreatedAt,expectedSha256:receipt.ExpectedSha256,expectedRoot:receipt.EtcRoot) : AgentStartupReadiness.Unknown;
                if (fixture is null && !readiness.StartupVerified) throw new IOException("core-agent-startup-unverified");
                // Fixture runs store a message saying startup was only observed by the fixture,
                // and they leave every readiness field null.
                receipt=receipt with{Phase="finished",Result=new AgentUpdateOutcome(receipt.AttemptId,receipt.TargetVersion,receipt.ExpectedSha256,"succeeded",null,fixture!=null?"동결 Core4 파일 교체 확인 · 기동은 fixture 관측이며 실제 운영 준비는 미검증":readiness.OperationalReady?"동결 Core4 파일 교체·새 Agent 시작 확인 · "+readiness.Readiness:"동결 Core4 파일 교체·새 Agent 시작 확인 · 기기 신원 승인 대기/운영 준비 아님",DateTimeOffset.UtcNow,false,fixture is null?readiness.StartupVerified:null,fixture is null?readiness.OperationalReady:null,fixture is null?readiness.Readiness:null,fixture is null?readiness.RegistrationState:null,fixture is null?readiness.ReasonCode:null)};
                AgentUpdateReceipts.Write(slot,receipt);
                return 0;
            }
            finally
            {
                // With CoreOwnership, disposing after Commit was attempted only releases the
                // sessions, while disposing a handoff that was never committed or finished rolls
                // it back.
                ownership?.Dispose();
            }
        }
        catch(Exception error)
        {
            // Nothing committed or copied maps to failed-before-replace, a
            // CoreInstallRecoveryException after copying maps to failed-after-replace, and any
            // other post-copy error maps to rollback-failed. recovered is true only for a recovery
            // exception that reports verified recovery.
            var outcome=!committed||!changed?"failed-before-replace":error is CoreInstallRecoveryException?"failed-after-replace":"rollback-failed";
            receipt=receipt with{Phase="finished",Result=new AgentUpdateOutcome(receipt.AttemptId,receipt.TargetVersion,receipt.ExpectedSha256,outcome,AgentUpdateReceipts.FailureCode(error),error.Message,DateTimeOffset.UtcNow,error is CoreInstallRecoveryException recoveryError&&recoveryError.RecoveryVerified)};
            AgentUpdateReceipts.Write(slot,receipt);
            return 1;
        }
    }
}
