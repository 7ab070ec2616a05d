using System.Text;
using TorvaRix.EtcAgentUpdater;
using Xunit;

namespace TorvaRix.Tests.Updater;

/// <summary>
/// The core install download after the feed's four files are staged: Replace verifies each
/// staged file against the manifest before anything is written.
/// </summary>
[Collection("updater console")]
public class CoreInstallDownloadTests
{
    [Fact]
    public Task RuntimeOwnerQueryRunsWhileThePoolIsBusy()
        => UtilityUpdate.UtilityUpdateFlowTests.WhileThePoolIsBusy(() => CoreInstaller.DemandLauncherQuiescent(Path.GetTempPath()));

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public void StagedCoreFilesReplaceOnlyWhenEveryHashMatches(bool rightHashes, bool lowercaseHashes)
    {
        var root = Reporting.ReplyHandler.TempDirectory(); var agent = Reporting.ReplyHandler.TempDirectory(); var stage = Reporting.ReplyHandler.TempDirectory();
        var items = CoreInstaller.Names.Select((name, index) =>
        {
            var bytes = Encoding.UTF8.GetBytes("core file " + name);
            File.WriteAllBytes(Path.Combine(stage, name), bytes);
            var sha = Reporting.ReplyHandler.Sha256(rightHashes || index > 0 ? bytes : [0]);
            // A feed may give its hashes in lowercase hex.
            return new CoreInstaller.Item(name, "https://www.etc-updates.example/downloads/etc-core/" + index, lowercaseHashes ? sha.ToLowerInvariant() : sha, bytes.Length);
        }).ToArray();

        void Replace() => CoreInstaller.Replace(root, stage, new("1.2.3.4", items), agentRootOverride: agent, startMigratedAgent: false, explicitFileOnly: true);

        if (!rightHashes)
        {
            Assert.Equal("파일 무결성 불일치: EtcAgent.exe", Assert.Throws<IOException>(Replace).Message);
            Assert.Empty(Directory.GetFiles(root));
            return;
        }
        Replace();
        Assert.Equal("core file EtcAgent.exe", File.ReadAllText(Path.Combine(agent, "EtcAgent.exe")));
        Assert.Equal("core file EtcLauncher.exe", File.ReadAllText(Path.Combine(root, "EtcLauncher.exe")));
        Assert.Equal("core file EtcAgentUpdater.exe", File.ReadAllText(Path.Combine(root, "EtcAgentUpdater.exe")));
        // Executable-only: the shortcut is verified with the others but not written.
        Assert.False(File.Exists(Path.Combine(root, "EtcLauncher 콘솔.lnk")));
    }
}
