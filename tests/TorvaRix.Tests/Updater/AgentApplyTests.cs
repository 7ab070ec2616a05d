/*
 * Tests Program.ApplyAgentUpdate, which replaces ETCAgent.exe with a staged file. Each test builds
 * a temp tree with the old agent, its root marker naming the ETC folder, and a staged new agent
 * under Updates/op-1. The hooks record stop and restart as steps instead of acting on the machine.
 * A good apply stops the agent, swaps the file, keeps the old file as .previous and restarts. A
 * wrong hash, a stage outside Updates, or a target with another name is refused before anything is
 * stopped.
 */
using System.Security.Cryptography;
using System.Text;
using TorvaRix.EtcAgentUpdater;
using TorvaRix.EtcEngine;
using Xunit;

namespace TorvaRix.Tests.Updater;

/// <summary>
/// --apply (replace ETCAgent.exe) through the updater's own ApplyAgentUpdate, with the agent folder, the Updates folder
/// and the log in a temporary folder and the machine's stop and restart taken by the test seams.
/// </summary>
public class AgentApplyTests : IDisposable
{
    readonly string top = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "happly-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly List<string> steps = [];
    string Agent => Path.Combine(top, "agent");
    string Target => Path.Combine(Agent, "ETCAgent.exe");
    string Root => Path.Combine(top, "ETC");
    string Staged => Path.Combine(top, "Updates", "op-1", "ETCAgent.exe");
    string Log => Path.Combine(top, "update.log");

    public AgentApplyTests()
    {
        Directory.CreateDirectory(Agent);
        Directory.CreateDirectory(Path.GetDirectoryName(Staged)!);
        File.WriteAllText(Target, "old agent");
        File.WriteAllText(Path.Combine(Agent, AgentInstallation.RootMarker), Root);
        File.WriteAllText(Staged, "new agent");
    }

    public void Dispose() => Directory.Delete(top, true);

    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 text, in the form passed as the expected hash.
    /// </summary>
    static string Sha(string text) => BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");

    /// <summary>
    /// The hooks name the agent folder, the Updates folder and the log. The one-argument callback
    /// returns long.MaxValue, stop and restart are recorded into steps, and the last callback does
    /// nothing.
    /// </summary>
    int Apply(string staged, string target, string sha) => Program.ApplyAgentUpdate(staged, target, sha,
        new AgentUpdateTestHooks(Agent, Path.Combine(top, "Updates"), Log, _ => long.MaxValue,
            () => steps.Add("stop"), exe => steps.Add("restart " + exe), () => { }));

    [Fact]
    public void ApplyStopsTheAgentReplacesItAndRestartsTheNewOne()
    {
        Assert.Equal(0, Apply(Staged, Target, Sha("new agent")));
        Assert.Equal(["stop", "restart " + Target], steps);
        // The root marker keeps its content across the swap.
        Assert.Equal(("new agent", "old agent", Root), (File.ReadAllText(Target), File.ReadAllText(Target + ".previous"), File.ReadAllText(Path.Combine(Agent, AgentInstallation.RootMarker))));
        Assert.Contains("UPDATE_OK", File.ReadAllText(Log));
    }

    [Fact]
    public void AWrongSha256StopsNothingAndReplacesNothing()
    {
        Assert.Equal(1, Apply(Staged, Target, Sha("other agent")));
        Assert.Empty(steps);
        Assert.Equal("old agent", File.ReadAllText(Target));
    }

    /// <summary>
    /// A stage under outside/ exits 65 and a target named Other.exe exits 66. Both write
    /// UPDATE_REJECTED with that code to the log.
    /// </summary>
    [Theory]
    [InlineData("outside", "ETCAgent.exe", 65)]
    [InlineData("Updates", "Other.exe", 66)]
    public void AStageOutsideTheUpdatesFoldersOrATargetNotNamedETCAgentIsRefused(string stageFolder, string targetName, int code)
    {
        var staged = Path.Combine(top, stageFolder, "op-1", "ETCAgent.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
        File.WriteAllText(staged, "new agent");
        Assert.Equal(code, Apply(staged, Path.Combine(Agent, targetName), Sha("new agent")));
        Assert.Empty(steps);
        Assert.Contains("UPDATE_REJECTED exitCode=" + code, File.ReadAllText(Log));
    }
}
