/*
 * Drives AgentMaintenanceService over FakeAgentRuntime in a temp directory holding an etc root, a
 * state directory and the agent directory. Each test writes setup files and installs or updates
 * the agent through the service. It then reads the receipt, the agent executable, and the fake's
 * registrations and processes. Together they check install, removal, preflight, executable updates
 * and authorised core updates, including one abandoned mid-handoff. The last tests cover helpers:
 * Hash refusing linked files, the exclusive gate file, and relaying a setup child's progress
 * lines.
 */
using System.Diagnostics;
using System.Text.Json;
using TorvaRix.UtilitySuiteInstaller.AgentMaintenance;
using Xunit;

namespace TorvaRix.Tests.Maintenance;

/// <summary>
/// AgentMaintenanceService (part 003) over a fake runtime: install, removal, executable update,
/// core-update handoff and its recovery, on temp directories.
/// </summary>
public class AgentMaintenanceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory, deleted recursively in Dispose.
    /// </summary>
    readonly string top = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hmaint-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly FakeAgentRuntime runtime;
    readonly AgentMaintenanceService service;
    string Etc => Path.Combine(top, "etc");
    string State => Path.Combine(top, "state");

    public AgentMaintenanceTests()
    {
        Directory.CreateDirectory(Etc);
        runtime = new FakeAgentRuntime(Directory.CreateDirectory(Path.Combine(top, "agent")).FullName);
        service = new AgentMaintenanceService(runtime);
    }
    public void Dispose() => Directory.Delete(top, true);

    string Setup(string content)
    {
        var path = Path.Combine(top, "setup-" + Guid.NewGuid().ToString("N") + ".exe");
        File.WriteAllText(path, content);
        return path;
    }
    AgentMaintenanceResult Install(string content = "agent v2")
    {
        var setup = Setup(content);
        // Install hands over the setup's hash lower-cased, along with the etc root and state
        // directory.
        return service.Install(setup, AgentMaintenanceService.Hash(setup).ToLowerInvariant(), Etc, State);
    }
    /// <summary>
    /// The receipt is JSON in agent-receipt.json under the state directory.
    /// </summary>
    AgentReceipt Receipt() => JsonSerializer.Deserialize<AgentReceipt>(File.ReadAllBytes(Path.Combine(State, "agent-receipt.json")))!;

    [Fact]
    public void InstallOwnsTheUpdateAndUninstallRestoresTheOriginalExactly()
    {
        File.WriteAllText(runtime.Exe, "agent v1");

        var installed = Install();
        Assert.Equal("committed", installed.State);
        // Mode is update because an executable existed before the install, and Stage committed
        // marks a finished install.
        Assert.Equal(("update", "committed"), (Receipt().Mode, Receipt().Stage));
        Assert.Equal("agent v2", File.ReadAllText(runtime.Exe));

        Assert.Equal("removed", service.Uninstall(Etc, State).State);
        // Removal restores the pre-install bytes and deletes the marker the fake setup wrote. It
        // also puts back the registration with no task XML and leaves no process, matching the
        // state captured before install.
        Assert.Equal("agent v1", File.ReadAllText(runtime.Exe));
        Assert.False(File.Exists(Path.Combine(top, "agent", "etc-root.txt")));
        Assert.Null(runtime.Registrations[0].Value);
        Assert.Empty(runtime.Processes);
    }

    [Fact]
    public void SetupReportingNoTransactionWhileChangingTheAgentIsRefusedAndKeptForReview()
    {
        // The fake setup still replaces the executable but reports this proof instead of a
        // journal.
        runtime.SetupProof = "already-current-no-transaction";

        var result = Install();

        Assert.Equal("blocked", result.State);
        Assert.Contains("No installer transaction", result.Message);
        // The receipt stops at observed, recording what setup did without committing it.
        Assert.Equal("observed", Receipt().Stage);
        // The unresolved receipt blocks both a new install and a removal.
        Assert.Equal("blocked", Install().State);
        Assert.Equal("blocked", service.Uninstall(Etc, State).State);
    }

    [Theory]
    [InlineData(false, false, false, "ready")]
    [InlineData(true, false, false, "blocked")]
    [InlineData(false, true, false, "blocked")]
    [InlineData(false, true, true, "ready")]
    public void PreflightHonoursBlockersAndManualStop(bool blocker, bool manualStop, bool executableOnly, string expected)
    {
        // Per the rows, a blocker always blocks, while a manual stop blocks only when the runtime
        // is not executable-only.
        var fake = new FakeAgentRuntime(Path.Combine(top, "agent"), executableOnly) { ManualStop = manualStop, Blockers = blocker ? ["Orphan data marker blocked"] : [] };
        Assert.Equal(expected, new AgentMaintenanceService(fake).Preflight(Etc, State).State);
    }

    [Fact]
    public void UpdateExecutableReplacesTheOwnedAgentAndKeepsTheFirstBackup()
    {
        File.WriteAllText(runtime.Exe, "agent v1");
        Install();
        var setup = Setup("agent v3");

        // Executable updates have their own preflight, which passes after the install.
        Assert.Equal("ready", service.PreflightExecutable(Etc, State).State);
        var result = service.UpdateExecutable(setup, AgentMaintenanceService.Hash(setup), Etc, State);

        Assert.Equal("committed", result.State);
        Assert.Equal("agent v3", File.ReadAllText(runtime.Exe));
        // Each executable update keeps its own operation directory, whose operation.json names its
        // stage.
        var operation = Directory.GetDirectories(Path.Combine(State, "agent-executable-updates")).Single();
        Assert.Contains("\"committed\"", File.ReadAllText(Path.Combine(operation, "operation.json")));
        Assert.Equal("removed", service.Uninstall(Etc, State).State);
        // Removal goes back to v1, the backup taken at install, not to v2, which the update
        // replaced.
        Assert.Equal("agent v1", File.ReadAllText(runtime.Exe));
    }

    [Fact]
    public void AuthorizedCoreUpdateCommitsTheNewAgentIntoTheReceipt()
    {
        Install();
        // The session is given the current executable hash and the expected new one.
        var before = AgentMaintenanceService.Hash(runtime.Exe);
        File.WriteAllText(Path.Combine(top, "next"), "agent v4");
        var after = AgentMaintenanceService.Hash(Path.Combine(top, "next"));
        var release = new string('A', 64);

        using (var session = service.BeginAuthorizedCoreUpdate(Etc, State, "ETCC-hmaint", release, before, after)!)
        {
            // The test plays the updater, replacing the executable while the session is open, and
            // Commit then Complete close it.
            File.Copy(Path.Combine(top, "next"), runtime.Exe, true);
            session.Commit();
            session.Complete();
        }

        // Exactly one core transition is recorded with both hashes, and the receipt's After file
        // list now holds the new executable hash.
        var transition = Assert.Single(Receipt().CoreTransitions!);
        Assert.Equal((before, after), (transition.BeforeAgentSha256, transition.AfterAgentSha256));
        Assert.Equal(after, Receipt().After!.Files.Single(f => f.Path == runtime.Exe).Sha256);
    }

    [Fact]
    public void InterruptedCoreHandoffBlocksRemovalUntilResolved()
    {
        Install();
        var before = AgentMaintenanceService.Hash(runtime.Exe);
        var release = new string('B', 64);
        // Disposing without Complete or Rollback is what a crash mid-update leaves behind.
        service.BeginAuthorizedCoreUpdate(Etc, State, "ETCC-crash", release, before, new string('C', 64))!.Dispose();

        // Removal stays blocked while the handoff is unresolved, and its message names the
        // handoff.
        Assert.Contains("handoff", service.Uninstall(Etc, State).Message);
        // Resolving with false rolls the handoff back, after which removal succeeds.
        Assert.Equal("rolled-back", service.ResolveAuthorizedCoreUpdate(Etc, State, "ETCC-crash", release, false));
        Assert.Equal("removed", service.Uninstall(Etc, State).State);
    }

    [Theory]
    [InlineData("ln")]
    [InlineData("ln -s")]
    public void HashRefusesAFileReachableUnderAnotherName(string link)
    {
        var file = Path.Combine(top, "file"); var alias = Path.Combine(top, "alias");
        File.WriteAllText(file, "x");
        // The shell makes alias either a hard or a symbolic link to file, so this needs /bin/sh.
        using (var ln = Process.Start("/bin/sh", $"-c \"{link} '{file}' '{alias}'\"")) ln.WaitForExit();

        // Hashing through either kind of link throws IOException.
        Assert.Throws<IOException>(() => AgentMaintenanceService.Hash(alias));
    }

    [Fact]
    public void GateFileIsExclusive()
    {
        var path = Path.Combine(Etc, "Settings", "Controller", "settings-apply.lock");
        // A second open of the same path throws while the first handle is held, and once that
        // handle is disposed the gate opens again.
        using (FileSafety.OpenGate(path))
            Assert.Throws<IOException>(() => FileSafety.OpenGate(path));
        FileSafety.OpenGate(path).Dispose();
    }

    [Fact]
    public void SetupChildProgressLinesAreRelayed()
    {
        var observation = Directory.CreateDirectory(Path.Combine(top, "observation")).FullName;
        var file = Path.Combine(observation, "child.progress");
        File.WriteAllText(file, "");
        // The child appends two lines, the second with no trailing newline.
        using var run = Process.Start(new ProcessStartInfo("/bin/sh", $"-c \"printf '파일 복사\\n시작 확인' >> '{file}'\"") { UseShellExecute = false })!;
        // Builds the child's AgentProcess from its pid and its UTC start time in ticks.
        var child = new AgentProcess(run.Id, run.StartTime.ToUniversalTime().Ticks, "/bin/sh", "", "setup");
        var lines = new List<string>();

        // ObserveWriting passes each line appended to the file to the callback, the final
        // unterminated line included.
        AgentSetupChildMonitor.ObserveWriting(run, "/bin/sh", "", observation, lines.Add, file, child);

        Assert.Equal(["파일 복사", "시작 확인"], lines);
    }
}
