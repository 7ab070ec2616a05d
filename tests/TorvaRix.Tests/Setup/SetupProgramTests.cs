/*
 * Runs SetupProgram.Main with console output captured. Its payload, runtime, registration and
 * state-folder seams point at a fake runtime and a temp folder for each test. The constructor
 * swaps the seams and binds this build's assembly as the verified Agent payload. Dispose restores
 * the saved seams and the pinned version and hash, then deletes the folder. Console and these
 * seams are static, so the tests sit in the updater console collection, which keeps them from
 * running in parallel with each other.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using TorvaRix.EtcAgentInstaller;
using TorvaRix.Tests.Maintenance;
using TorvaRix.UtilitySuiteInstaller.AgentMaintenance;
using Xunit;

namespace TorvaRix.Tests.Setup;
using Console = System.Console; // the sibling test namespace TorvaRix.Tests.Console would shadow it

/// <summary>
/// ETCAgentSetup.exe through its own Main, over the fake runtime on temp folders: the plan JSON and
/// the journal part 003's InvokeSetup reads, and the payload check. A real PE file (this build's
/// updater) stands for the embedded Agent, bound the way the setup build binds its payload.
/// </summary>
[Collection("updater console")]
public class SetupProgramTests : IDisposable
{
    readonly string top = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hsetup-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly string payload = typeof(SetupProgram).Assembly.Location;
    /// <summary>
    /// The pinned Agent version and hash are saved before the constructor rebinds them, so Dispose
    /// can restore them.
    /// </summary>
    readonly (string Version, string Sha) pinned = (InstallPlanner.AgentVersion, InstallPlanner.AgentSha256);
    /// <summary>
    /// The current static seams are kept as one tuple for Dispose to assign back.
    /// </summary>
    readonly (Func<Stream>, Func<bool, IAgentMaintenanceRuntime>, Action<AgentRegistration, AgentRegistration>, string) seams =
        (SetupProgram.Payload, SetupProgram.Runtime, SetupProgram.Register, SetupProgram.StateDirectory);
    readonly FakeAgentRuntime runtime;
    string Etc => Path.Combine(top, "etc");
    string Agent => Path.Combine(top, "agent");
    string Exe => Path.Combine(Agent, "ETCAgent.exe");

    public SetupProgramTests()
    {
        Directory.CreateDirectory(Etc);
        // The fake runtime starts with three registrations whose values are null; the install test
        // expects every one of them to be filled.
        runtime = new FakeAgentRuntime(Directory.CreateDirectory(Agent).FullName)
        {
            Registrations = [new("task", "TorvaRix ETC Server Agent", null), new("run", "LocalMachine:Registry64", null), new("firewall", "TorvaRix ETC Local Settings", null)],
        };
        SetupProgram.Payload = () => File.OpenRead(payload);
        SetupProgram.Runtime = _ => runtime;
        SetupProgram.Register = runtime.RestoreRegistration;
        SetupProgram.StateDirectory = Path.Combine(top, "state");
        // Binds setup to this assembly's file version and hash, so the payload stream above passes
        // the hash check.
        InstallPlanner.BindVerifiedTestPayload(FileVersionInfo.GetVersionInfo(payload).FileVersion!, InstallPlanner.HashFile(payload));
    }
    public void Dispose()
    {
        InstallPlanner.BindVerifiedTestPayload(pinned.Version, pinned.Sha);
        (SetupProgram.Payload, SetupProgram.Runtime, SetupProgram.Register, SetupProgram.StateDirectory) = seams;
        Directory.Delete(top, true);
    }

    static (int Code, string Output, string Error) Run(params string[] args)
    {
        // The console writers are swapped only for the run and are restored in finally even if
        // Main throws.
        var (output, error, originalOut, originalError) = (new StringWriter(), new StringWriter(), Console.Out, Console.Error);
        Console.SetOut(output); Console.SetError(error);
        try { return (SetupProgram.Main(args), output.ToString(), error.ToString()); }
        finally { Console.SetOut(originalOut); Console.SetError(originalError); }
    }
    string[] Journals()
    {
        // Journals live under InstallerTransactions in the state folder; a missing folder means no
        // transaction was started.
        var directory = Path.Combine(top, "state", "InstallerTransactions");
        return Directory.Exists(directory) ? Directory.GetFiles(directory, "journal.json", SearchOption.AllDirectories) : [];
    }
    void AssertCommitted(string journal, string mode, bool executableOnly)
    {
        using var document = JsonDocument.Parse(File.ReadAllBytes(journal));
        var root = document.RootElement;
        // State, mode, data root, target and the executable-only flag are compared as one tuple.
        Assert.Equal(("committed", mode, Etc, Exe, executableOnly),
            (root.GetProperty("state").GetString(), root.GetProperty("mode").GetString(), root.GetProperty("DataRoot").GetString(), root.GetProperty("Target").GetString(), root.GetProperty("executableOnly").GetBoolean()));
    }

    /// <summary>
    /// --help exits 0 and lists the options; an unknown option exits 64 and names the option.
    /// </summary>
    [Theory]
    [InlineData("--help", 0, "--check-only --etc-root")]
    [InlineData("--bogus", 64, "지원하지 않는 옵션: --bogus")]
    public void HelpPrintsTheOptionsAndAnUnknownOptionIsRefused(string argument, int code, string text)
    {
        var result = Run(argument);
        Assert.Equal(code, result.Code);
        Assert.Contains(text, result.Output + result.Error);
    }

    [Fact]
    public void CheckOnlyPrintsThePlanInvokeSetupReadsAndChangesNothing()
    {
        // check-only prints the plan as JSON on standard output.
        var (code, output, _) = Run("--check-only", "--etc-root", Etc);

        Assert.Equal(0, code);
        using var plan = JsonDocument.Parse(output);
        var root = plan.RootElement;
        Assert.Equal(("Fresh", Agent, Etc, false),
            (root.GetProperty("mode").GetString(), root.GetProperty("AgentDirectory").GetString(), root.GetProperty("DataRoot").GetString(), root.GetProperty("executableOnly").GetBoolean()));
        // Planning must leave the agent folder empty and start no journal.
        Assert.Empty(Directory.GetFileSystemEntries(Agent));
        Assert.Empty(Journals());
    }

    [Fact]
    public void SilentInstallCommitsOneJournalAndAnAgentAlreadyCurrentGetsNone()
    {
        Assert.Equal(0, Run("--silent", "--etc-root", Etc, "--wait-seconds", "5").Code);

        AssertCommitted(Assert.Single(Journals()), "Fresh", false);
        Assert.Equal(File.ReadAllBytes(payload), File.ReadAllBytes(Exe));
        Assert.Equal(Etc, File.ReadAllText(Path.Combine(Agent, "etc-root.txt")));
        Assert.All(runtime.Registrations, x => Assert.NotNull(x.Value));
        Assert.Equal("server", Assert.Single(runtime.Processes).Role);

        // Registered with the central service and running: the same payload is already current.
        var identity = Path.Combine(top, "central-agent.json");
        // A protected central-agent.json with a matching hash, together with a running server
        // process, makes the second run find nothing to do.
        File.WriteAllText(identity, "{}");
        runtime.Protected = [new AgentFile(identity, AgentMaintenanceService.Hash(identity))];
        runtime.Processes = [runtime.Server()];
        var again = Run("--silent", "--etc-root", Etc);
        Assert.Equal(0, again.Code);
        Assert.Contains("AlreadyCurrent", again.Output);
        // Still one journal, because an AlreadyCurrent run starts no transaction.
        Assert.Single(Journals());
    }

    [Fact]
    public void ExecutableOnlyUpdateReplacesOnlyTheFileUnderOneJournal()
    {
        // An existing agent v1, its root marker and a protected identity file make this run an
        // update rather than a fresh install.
        File.WriteAllText(Exe, "agent v1");
        File.WriteAllText(Path.Combine(Agent, "etc-root.txt"), Etc);
        var identity = Path.Combine(top, "central-agent.json");
        File.WriteAllText(identity, "{}");
        runtime.Protected = [new AgentFile(identity, AgentMaintenanceService.Hash(identity))];
        var registrations = runtime.Registrations;

        Assert.Equal(0, Run("--silent", "--etc-root", Etc, "--executable-only").Code);

        var journal = Assert.Single(Journals());
        AssertCommitted(journal, "Update", true);
        Assert.Equal(File.ReadAllBytes(payload), File.ReadAllBytes(Exe));
        // The replaced executable is kept as ETCAgent.exe.previous in the journal's own folder.
        Assert.Equal("agent v1", File.ReadAllText(Path.Combine(Path.GetDirectoryName(journal)!, "ETCAgent.exe.previous")));
        // The same list instance shows registrations were not rewritten, and no process was
        // started.
        Assert.Same(registrations, runtime.Registrations);
        Assert.Empty(runtime.Processes);
    }

    [Fact]
    public void APayloadWhoseHashDiffersIsRefusedBeforeAnythingIsWritten()
    {
        // The bound payload verifies. After the payload stream is swapped for other bytes, verify,
        // check-only and silent install each exit 1.
        Assert.Equal(0, Run("--verify-payload").Code);
        SetupProgram.Payload = () => new MemoryStream(Encoding.UTF8.GetBytes("another agent"));

        Assert.Equal(1, Run("--verify-payload").Code);
        var check = Run("--check-only", "--etc-root", Etc);
        Assert.Equal(1, check.Code);
        Assert.Contains("목표 Agent 파일 해시가 다릅니다", check.Error);
        Assert.Equal(1, Run("--silent", "--etc-root", Etc).Code);
        // The refusal comes before any write to the agent folder or the journal folder.
        Assert.Empty(Directory.GetFileSystemEntries(Agent));
        Assert.Empty(Journals());
    }
}
