/*
 * Runs UtilityInstallService with a stubbed feed that offers one file and a downloader that always
 * serves the same four bytes. The file is committed into the utility's folder only when the feed's
 * hash matches those bytes; otherwise the job reports a failure.
 */
using TorvaRix.EtcEngine;
using Xunit;

namespace TorvaRix.Tests.UtilityUpdate;

/// <summary>Utility install on the server: the feed's files are downloaded, checked and committed into the root.</summary>
public class UtilityInstallTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task FeedFilesLandInTheUtilityFolderOnlyWithTheirServedHash(bool rightHash)
    {
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hinstall-" + Guid.NewGuid().ToString("N"))).FullName;
        byte[] served = [1, 2, 3, 4];
        var item = ManualUtilityUpdateTests.FileItem("AudioModeSwitcher", "AudioModeSwitcher.exe", rightHash ? served : [9, 9, 9, 9]);
        // The feed delegate returns a deployment with the single item; the download delegate
        // writes the served bytes whatever item is asked for.
        var service = new UtilityInstallService(root, (utility, _) => Task.FromResult(new UtilityDeployment(utility, "1.2.3.4", false, [item])),
            (_, output, ct) => output.WriteAsync(served, 0, served.Length, ct));

        var status = service.Start("AudioModeSwitcher", CancellationToken.None);
        // Start returns at once; polls every 100 ms, up to 100 times, while the job is still
        // "preparing".
        for (var wait = 0; status.State == "preparing" && wait < 100; wait++) { await Task.Delay(100); status = service.Status(status.JobId, "AudioModeSwitcher"); }

        Assert.Equal(rightHash ? "ready" : "failed", status.State);
        Assert.Equal(rightHash, File.Exists(Path.Combine(root, "AudioModeSwitcher", "AudioModeSwitcher.exe")));
        // On a hash mismatch the status message names the file.
        if (!rightHash) Assert.Equal("서버 다운로드 SHA-256/크기 검증 실패: AudioModeSwitcher.exe", status.Message);
    }
}
