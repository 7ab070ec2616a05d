/*
 * Tests launcher self-update. CoreUpdates.UpdateLauncherAsync reads a manifest and downloads the
 * launcher through an in-process HTTP handler, and Program.ApplyLauncherUpdate swaps the staged
 * file into place. The handler serves the manifest at its own path and the launcher bytes for any
 * other path. The first test follows a good download through to replacement, with the old file
 * kept as .previous. The theory feeds manifests that must be refused and checks that nothing is
 * left on disk.
 */
using System.Text;
using TorvaRix.EtcAgentUpdater;
using TorvaRix.EtcEngine;
using Xunit;

namespace TorvaRix.Tests.Reporting;

public class LauncherUpdateTests
{
    [Fact]
    public async Task StagedLauncherIsHandedToApplyLauncherWhichReplacesIt()
    {
        var root = ReplyHandler.TempDirectory(); var target = Path.Combine(root, "ETCLauncher.exe");
        File.WriteAllText(target, "old launcher");
        // A real image whose file version the manifest names, as a release carries it.
        var launcher = File.ReadAllBytes(typeof(CoreInstaller).Assembly.Location);
        var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(CoreInstaller).Assembly.Location).FileVersion;
        // Any path other than the manifest's receives the launcher bytes. This includes the
        // relative LauncherUrl once it is resolved against the base URI.
        var handler = new ReplyHandler((request, _) => request.RequestUri!.AbsolutePath == "/downloads/etc-agent/latest.json"
            ? ReplyHandler.Json(new { LauncherVersion = version, LauncherUrl = "/downloads/etc-agent/ETCLauncher.exe", LauncherSha256 = ReplyHandler.Sha256(launcher), LauncherSize = (long)launcher.Length })
            : new(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(launcher) });
        using var http = new HttpClient(handler);

        var staged = await CoreUpdates.UpdateLauncherAsync(root, new Uri("https://updates.test"), "/downloads/etc-agent/latest.json", http, CancellationToken.None);
        // The apply step is given the SHA-256 of the downloaded bytes, and its log goes under the
        // temp root.
        var code = Program.ApplyLauncherUpdate(["--apply-launcher", staged!, target, ReplyHandler.Sha256(launcher)], new(Path.Combine(root, "update.log"), _ => false, _ => { }));

        Assert.Equal(0, code);
        Assert.Equal(launcher, File.ReadAllBytes(target));
        // The replaced launcher is kept beside the target with a .previous suffix.
        Assert.Equal("old launcher", File.ReadAllText(target + ".previous"));
    }

    /// <summary>
    /// Each row is one refused manifest. The first names a launcher URL on another host. The second
    /// declares a hash that does not match the downloaded bytes. The third is served under a pilots
    /// path whose PilotStoreId names a different store.
    /// </summary>
    [Theory]
    [InlineData("/downloads/etc-agent/latest.json", null, "https://files.other.test/downloads/etc-agent/ETCLauncher.exe", true, "주소 검증 실패")]
    [InlineData("/downloads/etc-agent/latest.json", null, "/downloads/etc-agent/ETCLauncher.exe", false, "SHA-256 불일치")]
    [InlineData("/downloads/etc-agent/pilots/7/latest.json", "8", "/downloads/etc-agent/ETCLauncher.exe", true, "시험 배포")]
    public async Task LauncherUpdateRefusesAnUnverifiedDownload(string manifestPath, string? pilotStore, string launcherUrl, bool rightHash, string refusal)
    {
        var root = ReplyHandler.TempDirectory();
        var launcher = Encoding.ASCII.GetBytes("launcher bytes");
        // In the wrong-hash row, the declared hash is of a single byte rather than of the
        // launcher, while the declared size still matches.
        var handler = new ReplyHandler((request, _) => request.RequestUri!.AbsolutePath == manifestPath
            ? ReplyHandler.Json(new { LauncherVersion = "1.2.3.4", LauncherUrl = launcherUrl, LauncherSha256 = ReplyHandler.Sha256(rightHash ? launcher : [0]), LauncherSize = (long)launcher.Length, PilotStoreId = pilotStore, ExpiresAt = DateTimeOffset.UtcNow.AddHours(1) })
            : new(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(launcher) });
        using var http = new HttpClient(handler);

        var error = await Assert.ThrowsAsync<IOException>(() => CoreUpdates.UpdateLauncherAsync(root, new Uri("https://updates.test"), manifestPath, http, CancellationToken.None));

        Assert.Contains(refusal, error.Message);
        // No file may remain anywhere under the root after a refusal, so a rejected download is
        // not left staged.
        Assert.Empty(Directory.GetFiles(root, "*", SearchOption.AllDirectories));
    }
}
