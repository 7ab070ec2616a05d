/*
 * Installs or updates the agent from the ETCAgent.exe embedded in this program. Main parses
 * options and then does one of three things: it checks the payload's hash and version, prints a
 * plan as one JSON line, or takes a machine-wide mutex and calls Install. Install builds its plan
 * from a captured machine state. It journals "prepared", then either writes fresh files or stops
 * the running processes, backs up ETCAgent.exe and replaces it. It then confirms the startup
 * registrations, restarts the processes and waits for the server's readiness before it journals
 * "committed". The static fields let tests replace the payload, runtime, registration writer and
 * state folder.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using TorvaRix.EtcAgentUpdater;
using TorvaRix.EtcEngine;
using TorvaRix.UtilitySuiteInstaller.AgentMaintenance;

namespace TorvaRix.EtcAgentInstaller;

/// <summary>
/// ETCAgentSetup.exe: installs or updates the agent (started by part 003's InvokeSetup).
/// </summary>
static class SetupProgram
{
    /// <summary>The ETCAgent.exe the build embeds (programs/ETCAgentSetup); a fresh stream per call.</summary>
    internal static Func<Stream> Payload = () => typeof(SetupProgram).Assembly.GetManifestResourceStream("ETCAgent.exe") ?? throw new IOException("포함된 Agent 파일이 없습니다.");
    /// <summary>State capture, process stop and restart: part 003's Windows runtime.</summary>
    internal static Func<bool, IAgentMaintenanceRuntime> Runtime = executableOnly => new WindowsAgentMaintenanceRuntime(executableOnly);
    /// <summary>Writes a startup registration where the captured one still stands.</summary>
    internal static Action<AgentRegistration, AgentRegistration> Register = (current, desired) => WindowsAgentMaintenanceRuntime.SwapRegistration(current, desired);
    /// <summary>%ProgramData%\TorvaRix\ETCAgent, where InstallerTransactions and update-receipts lie.</summary>
    internal static string StateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorvaRix", "ETCAgent");

    /// <summary>
    /// Printed for --help, which exits 0, and when none of --silent, --check-only or
    /// --verify-payload is given, which exits 64.
    /// </summary>
    const string Usage = """
        ETCAgentSetup.exe — TorvaRix ETC Agent 설치
          --check-only --etc-root <경로> [--executable-only]
              설치 계획만 확인하고 JSON 한 줄(mode, AgentDirectory, DataRoot, executableOnly)을 출력합니다.
          --silent --etc-root <경로> [--wait-seconds <5~120>] [--executable-only]
              새 설치 또는 업데이트(--executable-only: ETCAgent.exe만 교체)를 진행하고 시작을 확인합니다(기본 30초).
          --verify-payload
              포함된 ETCAgent.exe의 버전과 SHA-256을 확인합니다.
          --help
              이 도움말을 출력합니다.
        """;

    [STAThread]
    internal static int Main(string[] args)
    {
        InstallerOptions options;
        // A malformed command line reports only its message and exits 64, the same usage code the
        // agent itself uses.
        try { options = InstallerOptions.Parse(args); }
        catch (ArgumentException error) { Console.Error.WriteLine(error.Message); return 64; }
        if (options.Help || !(options.Silent || options.CheckOnly || options.VerifyPayload))
        {
            Console.WriteLine(Usage);
            return options.Help ? 0 : 64;
        }
        try
        {
            // Payload verification returns before Runtime is built, so it reads no machine state.
            if (options.VerifyPayload) return VerifyPayload();
            var runtime = Runtime(options.ExecutableOnly);
            if (options.CheckOnly)
            {
                var plan = Plan(runtime, options).Plan;
                Console.WriteLine(JsonSerializer.Serialize(new { mode = plan.Mode, plan.AgentDirectory, plan.DataRoot, executableOnly = plan.ExecutableOnly }));
                return 0;
            }
            // Part 003 fences removal with this mutex while an unattended install runs.
            using var gate = new Mutex(false, "Global\\TorvaRix.ETCAgent.UnattendedInstall");
            // An AbandonedMutexException still hands ownership to this thread, so a setup that
            // died holding the mutex does not block the next one.
            bool owned; try { owned = gate.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new IOException("다른 Agent 설치가 진행 중입니다.");
            // The release sits in a finally reached only after ownership was confirmed, so an
            // unowned mutex is never released.
            try { return Install(runtime, options); }
            finally { gate.ReleaseMutex(); }
        }
        catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
    }

    static int VerifyPayload()
    {
        using var payload = Payload();
        using var copy = new MemoryStream();
        payload.CopyTo(copy);
        var bytes = copy.ToArray();
        var sha = InstallPlanner.Hash(new MemoryStream(bytes));
        // The assembly version is read only from bytes whose hash already matches. A hash mismatch
        // leaves the version null, and both the hash and the version must equal the expected
        // values.
        var version = sha == InstallPlanner.AgentSha256 ? Assembly.ReflectionOnlyLoad(bytes).GetName().Version?.ToString() : null;
        if (sha != InstallPlanner.AgentSha256 || version != InstallPlanner.AgentVersion)
        {
            Console.Error.WriteLine($"포함된 Agent 파일이 다릅니다: {version} {sha} (기대값 {InstallPlanner.AgentVersion} {InstallPlanner.AgentSha256})");
            return 1;
        }
        Console.WriteLine($"ETCAgent.exe {version} SHA-256 {sha}");
        return 0;
    }

    static (AgentState State, AgentTransitionPlan Plan) Plan(IAgentMaintenanceRuntime runtime, InstallerOptions options)
    {
        var state = runtime.Capture(options.EtcRoot!);
        using var identity = WindowsIdentity.GetCurrent();
        // An update record neither acknowledged nor retired is a handoff still open.
        var pending = CoreInstallOwnership.Inspect(Path.Combine(StateDirectory, "update-receipts")).Any(x => x.Classification is not ("terminal-acknowledged" or "locally-retired"));
        // Receipts that are still pending go into the machine state that the planner judges.
        var machine = WindowsAgentMaintenanceRuntime.MachineState(state, identity.UserSidValue, Process.GetCurrentProcess().SessionId, pending);
        return (state, AgentTransitionPlanner.Plan(options.EtcRoot!, state.CanonicalDirectory, machine, Payload, executableOnly: options.ExecutableOnly));
    }

    /// <summary>
    /// Carries the plan out under one InstallerTransactions\&lt;id&gt;\journal.json, written
    /// "prepared" before the first change and "committed" after the start is confirmed; an agent
    /// already current gets no journal.
    /// </summary>
    static int Install(IAgentMaintenanceRuntime runtime, InstallerOptions options)
    {
        // The captured state is taken once here. Its process list later decides what is stopped
        // and what is restarted.
        var (before, plan) = Plan(runtime, options);
        Progress("설치 계획: " + plan.Mode);
        // An agent that is already current returns before any transaction folder or journal
        // exists.
        if (plan.Mode == AgentInstallMode.AlreadyCurrent) return 0;
        var transaction = Path.Combine(StateDirectory, "InstallerTransactions", Guid.NewGuid().ToString("N"));
        // Only an update or migration keeps a backup. A fresh install journals Previous as null.
        var previous = plan.Mode == AgentInstallMode.Fresh ? null : Path.Combine(transaction, "ETCAgent.exe.previous");
        void Journal(string state) => SettingsStore.AtomicWrite(Path.Combine(transaction, "journal.json"), JsonSerializer.SerializeToUtf8Bytes(new
        {
            state, mode = plan.Mode, plan.DataRoot, plan.AgentDirectory, plan.Target, executableOnly = plan.ExecutableOnly,
            plan.PayloadSha256, PreviousSha256 = plan.Source?.Sha256, Previous = previous,
        }));
        // The journal is rewritten with the same fields at each step, and only state changes. A
        // run that throws later stays "prepared".
        Journal("prepared");
        if (plan.Mode == AgentInstallMode.Fresh)
        {
            Progress("Agent 파일 설치");
            var files = InstallPlanner.Preflight(plan.DataRoot, plan.AgentDirectory, Payload, plan.PayloadSha256, false, true);
            InstallPlanner.WriteFiles(files, Payload);
            InstallPlanner.ValidateStaged(files);
        }
        else
        {
            Progress("Agent 종료 및 ETCAgent.exe 교체");
            // The exact processes are stopped before the file is touched, so the replace does not
            // meet a running image.
            foreach (var process in before.Processes) runtime.StopExact(process);
            // The transaction folder has a fresh GUID, so the backup copy never meets an existing
            // file.
            File.Copy(plan.Target, previous!);
            using (var payload = Payload())
            using (var copy = new MemoryStream()) { payload.CopyTo(copy); SettingsStore.AtomicWrite(plan.Target, copy.ToArray()); }
            // The replaced file is hashed again from disk. A mismatch throws and leaves the
            // journal at "prepared" with the backup in place.
            if (InstallPlanner.HashFile(plan.Target) != plan.PayloadSha256) throw new IOException("교체한 ETCAgent.exe의 SHA-256이 다릅니다.");
        }
        if (!plan.ExecutableOnly)
        {
            Progress("시작 작업·트레이 자동 시작·방화벽 규칙 등록");
            // Registrations are captured again after the file change. Only those whose captured
            // Value is null are written.
            var captured = runtime.Capture(plan.DataRoot).Registrations;
            // Registrations that already start this Agent (the plan checked them) are kept as they are.
            foreach (var desired in WindowsAgentMaintenanceRuntime.StartupRegistrations(plan.Target))
                if (captured.SingleOrDefault(x => x.Kind == desired.Kind && x.Key == desired.Key) is { Value: null } current) Register(current, desired);
            using var identity = WindowsIdentity.GetCurrent();
            // The reread passes no pending receipts. It checks what is now registered, not the
            // handoff.
            var registered = WindowsAgentMaintenanceRuntime.MachineState(runtime.Capture(plan.DataRoot), identity.UserSidValue, Process.GetCurrentProcess().SessionId, false);
            // All three must point at the new target: an enabled task, an HKLM Run value of
            // exactly the quoted target followed by --tray, and a firewall rule.
            if (registered.Task is not { Enabled: true } task || !AgentTransitionPlanner.Same(task.Executable, plan.Target)
                || !registered.Runs.Any(x => x.Hive == "HKLM" && x.Value == "\"" + plan.Target + "\" --tray")
                || registered.Firewall is null || !AgentTransitionPlanner.Same(registered.Firewall.Application, plan.Target))
                throw new IOException("Agent 시작 등록을 다시 읽어 확인하지 못했습니다.");
        }
        // The processes that ran before start again on the new file; a full install or update also
        // starts the server through its SYSTEM task. Part 003's restart starts and reads them back.
        var processes = before.Processes.Select(x => x with { Sha256 = plan.PayloadSha256 }).ToList();
        // A full install always leads to a server start. When no server ran before, an entry with
        // pid 0 and the LocalSystem SID is added for the SYSTEM task.
        if (!plan.ExecutableOnly && !processes.Any(x => x.Role == "server")) processes.Add(new AgentProcess(0, 0, plan.Target, plan.PayloadSha256, "server", "S-1-5-18", 0));
        var started = runtime.Capture(plan.DataRoot);
        // A manual stop recorded in the machine state skips the restart, but the install still
        // commits.
        if (processes.Count > 0 && !started.ManualStop)
        {
            Progress("Agent 시작 확인");
            runtime.RestartOriginal(started with { Processes = processes.ToArray() });
            // The caller accepts an attested start, or local readiness while readiness is unknown.
            for (var deadline = DateTime.UtcNow.AddSeconds(options.WaitSeconds); processes.Any(x => x.Role == "server"); Thread.Sleep(250))
            {
                // Polls every 250 ms, only while a server role is expected. With the default 30
                // seconds that is about 120 captures.
                var now = runtime.Capture(plan.DataRoot);
                // An attested start is accepted, or local readiness while readiness is still
                // "unknown".
                if (now.Processes.Any(x => x.Role == "server") && (now.StartupVerified || (now.Readiness == "unknown" && now.LocalReady))) break;
                // The deadline is checked after each capture, so a start that shows up at the last
                // moment still counts.
                if (DateTime.UtcNow >= deadline) throw new IOException("Agent 시작을 확인하지 못했습니다.");
            }
        }
        // Reached only when nothing above threw.
        Journal("committed");
        Progress("완료");
        return 0;
    }

    /// <summary>
    /// One UTF-8 line into the observation file part 003 names in the environment, else on stdout.
    /// </summary>
    static void Progress(string text)
    {
        // When the variable is unset or empty, progress goes to stdout.
        var file = Environment.GetEnvironmentVariable(AgentSetupChildMonitor.ObservationVariable);
        if (string.IsNullOrEmpty(file)) { Console.WriteLine(text); return; }
        // Append mode with shared read, write and delete lets the monitoring process read the file
        // while lines are added.
        using var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        stream.Write(Encoding.UTF8.GetBytes(text + "\n"));
    }
}
