/*
 * Implements IAgentMaintenanceRuntime in memory apart from two real files, the executable and an
 * etc-root marker, whose hashes Capture reads on each call. InvokeSetup changes the files,
 * registration, processes and transaction proof together. The stop, restore and restart methods
 * undo those changes on the in-memory arrays. The service's install and removal can therefore be
 * checked against plain fields.
 */
using TorvaRix.UtilitySuiteInstaller.AgentMaintenance;

namespace TorvaRix.Tests.Maintenance;

/// <summary>
/// Test double for the Windows runtime: the Agent files are real files under a temp canonical
/// directory; registrations and processes are kept in memory. The "setup" copies the setup file
/// over ETCAgent.exe, writes the marker, registers the task and starts a server.
/// </summary>
sealed class FakeAgentRuntime(string canonical, bool executableOnly = false) : IAgentMaintenanceRuntime
{
    /// <summary>
    /// Starts with the task registered but holding no task XML, and removal is expected to restore
    /// this record.
    /// </summary>
    internal AgentRegistration[] Registrations = [new("task", "TorvaRix ETC Server Agent", null)];
    internal AgentProcess[] Processes = [];
    internal string[] Blockers = [];
    internal bool ManualStop;
    internal AgentFile[]? Protected;
    /// <summary>
    /// Setup reports this proof unless a test sets another.
    /// </summary>
    internal string SetupProof = "journal.json|proof";
    internal string Exe => Path.Combine(canonical, "ETCAgent.exe");

    public bool ExecutableOnly => executableOnly;
    /// <summary>
    /// Stays null until InvokeSetup runs.
    /// </summary>
    public string? TransactionProof { get; private set; }

    /// <summary>
    /// FileHashOrNull lets a missing file appear in the capture without a hash, so capturing before
    /// any install works.
    /// </summary>
    public AgentState Capture(string etcRoot) => new(canonical, AgentMaintenanceService.Safe(etcRoot),
        [.. new[] { Exe, Path.Combine(canonical, "etc-root.txt") }.Select(p => new AgentFile(p, AgentMaintenanceService.FileHashOrNull(p)))],
        Registrations, Processes, ManualStop, true, Blockers, Protected, StartupVerified: true);
    public AgentState CaptureForAuthorizedUpdate(string etcRoot) => Capture(etcRoot);
    public AgentOwnerBinding[] StartupOwnerBindings(AgentState state) => [.. state.Processes.Select(p => new AgentOwnerBinding(p.Role, p.OwnerSid)).Distinct()];
    public void Protect(string directory) { }
    public void VerifyProtected(string directory) { }

    /// <summary>
    /// Ignores the hash and expected state, replaces the executable with the setup file, and always
    /// returns 0.
    /// </summary>
    public int InvokeSetup(string path, string sha, string etcRoot, AgentState expectedBefore)
    {
        File.Copy(path, Exe, true);
        File.WriteAllText(Path.Combine(canonical, "etc-root.txt"), etcRoot);
        Registrations = [new("task", "TorvaRix ETC Server Agent", "task-xml")];
        Processes = [Server()];
        TransactionProof = SetupProof;
        return 0;
    }
    /// <summary>
    /// The server record hashes the executable as it is when Server is called.
    /// </summary>
    internal AgentProcess Server() => new(4242, 1, Exe, AgentMaintenanceService.Hash(Exe), "server", "S-1-5-18", 0);

    /// <summary>
    /// Returns a disposable with no fence behind it.
    /// </summary>
    public IDisposable FenceUninstall(string etcRoot) => new MemoryStream();
    /// <summary>
    /// Removes processes equal to the given record.
    /// </summary>
    public void StopExact(AgentProcess p) => Processes = [.. Processes.Where(x => x != p)];
    /// <summary>
    /// Replaces only a registration equal to expected and leaves the others.
    /// </summary>
    public void RestoreRegistration(AgentRegistration expected, AgentRegistration original) =>
        Registrations = [.. Registrations.Select(x => x == expected ? original : x)];
    public void RestartOriginal(AgentState original) => Processes = original.Processes;
}
