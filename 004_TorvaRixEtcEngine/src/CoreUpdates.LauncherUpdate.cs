using System.Net.Http.Json;

namespace TorvaRix.EtcEngine;

public static partial class CoreUpdates
{
    /// <summary>
    /// Launcher self-update. Fetches the stable or pilot manifest from the API host, checks the pilot
    /// store and expiry, and when the installed ETCLauncher.exe differs from the manifest stages the
    /// new launcher, and the finalizer (ETCAgentUpdater.exe) the manifest names with it, in a fresh
    /// &lt;root&gt;\Settings\Controller\Updates\&lt;32 hex&gt; folder, where --apply-launcher takes its
    /// source from. Returns the staged launcher path, or null when the launcher is current.
    /// </summary>
    public static async Task<string?> UpdateLauncherAsync(string root, Uri api, string manifestPath, CancellationToken ct)
    {
        // With redirects off, a file cannot be served from a host other than the checked one.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromMinutes(20) };
        return await UpdateLauncherAsync(root, api, manifestPath, http, ct);
    }

    internal static async Task<string?> UpdateLauncherAsync(string root, Uri api, string manifestPath, HttpClient http, CancellationToken ct)
    {
        var expectedStore = PilotStoreIdFromManifestPath(manifestPath);
        var manifest = await http.GetFromJsonAsync<CoreManifest>(new Uri(api, manifestPath), ct) ?? throw new IOException("Launcher 배포 정보 없음");
        ValidatePilotManifest(expectedStore, manifest.PilotStoreId, manifest.ExpiresAt, DateTimeOffset.UtcNow);
        if (manifest.LauncherVersion is null || manifest.LauncherUrl is null || manifest.LauncherSha256 is null || manifest.LauncherSize is null) throw new IOException("Launcher 배포 정보 검증 실패");
        ValidateFileMetadata("Launcher", manifest.LauncherSize.Value, manifest.LauncherSha256);
        if (await FileHashMatchesAsync(Path.Combine(root, "ETCLauncher.exe"), manifest.LauncherSha256, ct)) return null;
        var stage = Path.Combine(root, "Settings", "Controller", "Updates", Guid.NewGuid().ToString("N"));
        if (manifest.FinalizerUrl is not null)
        {
            if (manifest.FinalizerVersion is null || manifest.FinalizerSha256 is null || manifest.FinalizerSize is null) throw new IOException("Finalizer 배포 정보 검증 실패");
            ValidateFileMetadata("Finalizer", manifest.FinalizerSize.Value, manifest.FinalizerSha256);
            await DownloadVerifiedAsync(http, api, manifest.FinalizerUrl, manifest.FinalizerSize.Value, manifest.FinalizerSha256, NumericVersion(manifest.FinalizerVersion), Path.Combine(stage, "ETCAgentUpdater.exe"), "Finalizer", ct, manifest.SharedTransfers?.GetValueOrDefault("Finalizer"));
        }
        var staged = Path.Combine(stage, "ETCLauncher.exe");
        await DownloadVerifiedAsync(http, api, manifest.LauncherUrl, manifest.LauncherSize.Value, manifest.LauncherSha256, NumericVersion(manifest.LauncherVersion), staged, "Launcher", ct, manifest.SharedTransfers?.GetValueOrDefault("Launcher"));
        return staged;
    }
}
