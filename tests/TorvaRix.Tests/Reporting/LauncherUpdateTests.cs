using System.Text;
using TorvaRix.EtcEngine;
using Xunit;

namespace TorvaRix.Tests.Reporting;

public class LauncherUpdateTests
{
    [Theory]
    [InlineData("/downloads/etc-agent/latest.json", null, "https://files.other.test/downloads/etc-agent/ETCLauncher.exe", true, "주소 검증 실패")]
    [InlineData("/downloads/etc-agent/latest.json", null, "/downloads/etc-agent/ETCLauncher.exe", false, "SHA-256 불일치")]
    [InlineData("/downloads/etc-agent/pilots/7/latest.json", "8", "/downloads/etc-agent/ETCLauncher.exe", true, "시험 배포")]
    public async Task LauncherUpdateRefusesAnUnverifiedDownload(string manifestPath, string? pilotStore, string launcherUrl, bool rightHash, string refusal)
    {
        var root = ReplyHandler.TempDirectory();
        var launcher = Encoding.ASCII.GetBytes("launcher bytes");
        var handler = new ReplyHandler((request, _) => request.RequestUri!.AbsolutePath == manifestPath
            ? ReplyHandler.Json(new { LauncherVersion = "1.2.3.4", LauncherUrl = launcherUrl, LauncherSha256 = ReplyHandler.Sha256(rightHash ? launcher : [0]), LauncherSize = (long)launcher.Length, PilotStoreId = pilotStore, ExpiresAt = DateTimeOffset.UtcNow.AddHours(1) })
            : new(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(launcher) });
        using var http = new HttpClient(handler);

        var error = await Assert.ThrowsAsync<IOException>(() => CoreUpdates.UpdateLauncherAsync(root, new Uri("https://updates.test"), manifestPath, http, CancellationToken.None));

        Assert.Contains(refusal, error.Message);
        Assert.Empty(Directory.GetFiles(root, "*", SearchOption.AllDirectories));
    }
}
