/*
 * Supports updating the Launcher and finalizer binaries. It flags test builds by their
 * informational version and normalizes version strings to four numeric parts. It also validates
 * manifest metadata and pilot manifest paths. Downloads pass through a shared-transfer step whose
 * delegate streams the file to a temp copy; the size, SHA-256 and PE file version are checked
 * before it replaces the destination. The short UpdateLauncherAsync overload forwards to one
 * taking the default manifest path.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Reflection;

namespace TorvaRix.EtcEngine;

public static partial class CoreUpdates
{
    /// <summary>
    /// Null gives false. Otherwise "test" must be a separate token after '+' or one of ". - _",
    /// followed by one of those separators or the end, in any case: "1.2.0+test" and "1.2.0-TEST.3"
    /// match, "1.2.0-latest" does not.
    /// </summary>
    public static bool DeferStableRepairForInformational(string? informational)
    {
        return informational is not null && Regex.IsMatch(informational, @"(?:\+|[.\-_])test(?:[.\-_]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
    /// <summary>
    /// Falls back to this class's assembly when there is no entry assembly.
    /// </summary>
    public static bool RunningTestBuild => DeferStableRepairForInformational((Assembly.GetEntryAssembly() ?? typeof(CoreUpdates).Assembly).GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);
    public static Version NumericVersion(string value)
    {
        // Drops build metadata after '+' and prerelease text after '-' before parsing, so
        // "2.5.1-beta+abc" parses as "2.5.1".
        if (!Version.TryParse(value.Split('+')[0].Split('-')[0], out var v))
            throw new InvalidOperationException("프로그램 버전 형식 오류");
        return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
    }
    public static async Task<string?> UpdateLauncherAsync(string root, Uri api, CancellationToken ct) => await UpdateLauncherAsync(root, api, "/downloads/etc-agent/latest.json", ct);
    private static void ValidateFileMetadata(string label, long size, string sha256)
    {
        // Size must be 1 to 167772160 bytes (160 MiB) and the hash exactly 64 hex digits, in
        // either case.
        if (size is < 1 or > 167772160 || sha256.Length != 64 || !sha256.All(Uri.IsHexDigit)) throw new IOException(label + " 배포 정보 검증 실패");
    }
    private static async Task DownloadVerifiedAsync(HttpClient http, Uri api, string url, long size, string sha256, Version version, string destination, string label, CancellationToken ct, UtilitySharedTransferOffer? offer = null)
    {
        // Reuses the client's Authorization header as the block transport's credential.
        using var blockTransport = UtilityBlockTransport.FromExistingCredential(http.DefaultRequestHeaders.Authorization);
        // The delegate runs the direct download and returns the expected hash once it succeeds.
        await UtilitySharedTransfer.AcquireAsync(offer, null, destination, sha256, size, api, blockTransport, null, async token =>
        {
            await DownloadLegacyVerifiedAsync(http, api, url, size, sha256, version, destination, label, token);
            return sha256;
        }, Path.Combine(AppContext.BaseDirectory, "transfer-logs"), token: ct);
    }
    private static async Task DownloadLegacyVerifiedAsync(HttpClient http, Uri api, string url, long size, string sha256, Version version, string destination, string label, CancellationToken ct)
    {
        var u = new Uri(api, url);
        // A relative url resolves against api; the result must be https and on the API host.
        if (u.Scheme != "https" || !u.Host.Equals(api.Host, StringComparison.OrdinalIgnoreCase)) throw new IOException(label + " 업데이트 주소 검증 실패");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // A unique temp name beside the destination keeps parallel downloads apart, and CreateNew
        // fails rather than reuse an existing file.
        var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using var response = await http.GetAsync(u, HttpCompletionOption.ResponseHeadersRead, ct); response.EnsureSuccessStatusCode();
            using (var input = await response.Content.ReadAsStreamAsync(ct))
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920]; long total = 0; int n;
                // Stops as soon as more bytes than declared arrive instead of reading the whole
                // body.
                while ((n = await input.ReadAsync(buffer, ct)) > 0) { total += n; if (total > size) throw new IOException(label + " 다운로드 크기 초과"); await output.WriteAsync(buffer.AsMemory(0, n), ct); }
                await output.FlushAsync(ct);
                if (total != size) throw new IOException(label + " 다운로드 불완전");
            }
            using (var check = File.OpenRead(temp))
                if (!Convert.ToHexString(await SHA256.HashDataAsync(check, ct)).Equals(sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException(label + " SHA-256 불일치");
            if (NumericVersion(FileVersionInfo.GetVersionInfo(temp).FileVersion ?? "0.0.0") != version) throw new IOException(label + " 파일 버전 불일치");
            // Reached only after every check; replaces any existing destination, and the finally
            // block then deletes only a leftover temp.
            File.Move(temp, destination, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// The default path yields null (no pilot); "/downloads/etc-agent/pilots/42/latest.json" yields
    /// "42"; any other path throws.
    /// </summary>
    internal static string? PilotStoreIdFromManifestPath(string manifestPath) => manifestPath == "/downloads/etc-agent/latest.json" ? null : Regex.Match(manifestPath, @"^/downloads/etc-agent/pilots/(?<store>\d+)/latest\.json$", RegexOptions.CultureInvariant) is { Success: true } match ? match.Groups["store"].Value : throw new InvalidOperationException("허용되지 않은 Launcher 매니페스트 경로입니다.");
    internal static void ValidatePilotManifest(string? expectedStoreId, string? manifestStoreId, DateTimeOffset? expiresAt, DateTimeOffset now)
    {
        // Non-pilot manifests skip the store and expiry checks.
        if (expectedStoreId is null) return;
        // An expiry equal to now already counts as expired.
        if (!string.Equals(expectedStoreId, manifestStoreId, StringComparison.Ordinal) || expiresAt is null || expiresAt <= now) throw new IOException("Launcher 시험 배포 대상 또는 만료 시간 검증 실패");
    }
    /// <summary>
    /// Every field is nullable, so callers must check presence before use.
    /// </summary>
    private sealed record CoreManifest(
        string? LauncherVersion,
        string? LauncherUrl,
        string? LauncherSha256,
        long? LauncherSize,
        string? FinalizerVersion,
        string? FinalizerUrl,
        string? FinalizerSha256,
        long? FinalizerSize,
        string? PilotStoreId,
        DateTimeOffset? ExpiresAt,
        Dictionary<string, UtilitySharedTransferOffer>? SharedTransfers = null);
    internal static async Task<bool> FileHashMatchesAsync(string path, string? expected, CancellationToken ct)
    {
        // A missing file or blank hash gives false, and so does any exception while reading.
        if (!File.Exists(path) || string.IsNullOrWhiteSpace(expected)) return false;
        try
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).Equals(expected, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
