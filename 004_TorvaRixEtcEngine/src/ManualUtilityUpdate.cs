using System.Security.Cryptography;
using TorvaRix.EtcEngine;

namespace SU.Updates;

/// <summary>
/// Manual update of one ETC utility: the supported utilities and their fixed file names, the
/// release manifest and its validation, and file and path checks. Schema 1 is the stable feed
/// without a release id; schema 2 is a bound test or stable release with a release id.
/// </summary>
public static class ManualUtilityUpdate
{
    public sealed record Item(string Name, string Url, string Sha256, long Size, string[]? BaselineSha256 = null);
    public sealed record Manifest(string Utility, string Version, Item[] Files, string? ReleaseId, int SchemaVersion, string? ReplacesLegacySha256, string Channel);
    /// <summary>Percent is 0 to 100; Stage is shown to the user and Detail in the details box.</summary>
    public sealed record Progress(int Percent, string Stage, string Detail);

    /// <summary>
    /// The first name is the utility's main file, whose FileVersion decides downgrades. The sets
    /// are the utility files a store may exchange (PeerPackageKinds).
    /// </summary>
    static readonly Dictionary<string, string[]> Files = new(StringComparer.Ordinal)
    {
        ["AudioModeSwitcher"] = ["AudioModeSwitcher.exe"],
        ["PopUpV2"] = ["PopUpV2.exe", "PopUpV2_Editor.exe"],
        ["DeskTop"] = ["DeskTop.exe", "DeskTopSettings.exe"],
        ["BrowserManager"] = ["BrowserManager.exe", "SetDefaultBrowser.exe"],
        ["IconArrange"] = ["IconArrange.exe", "IconArrangeSettings.exe"],
        ["FireChanger"] = ["FireChanger.exe"]
    };

    public static bool Supported(string utility) => utility is not null && Files.ContainsKey(utility);

    public static string[] FileNames(string utility) =>
        Supported(utility) ? [.. Files[utility]] : throw new IOException("수동 업데이트를 지원하지 않는 유틸리티입니다: " + utility);

    /// <summary>
    /// Throws IOException on a reparse point in the path or any ancestor. A missing path passes, so
    /// this also guards paths about to be created.
    /// </summary>
    public static void CheckPath(string path) => LocalUpdateRetirement.SafePath(path);

    /// <summary>
    /// Size first, then SHA-256 ignoring letter case. A missing or linked file does not match.
    /// </summary>
    public static bool Matches(string path, Item file)
    {
        try
        {
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
            using var stream = File.OpenRead(path);
            return stream.Length == file.Size && Convert.ToHexString(SHA256.HashData(stream)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Schema 1 is the stable feed without release id or legacy pin; schema 2 needs a release id and
    /// the test or stable channel. The files are exactly the utility's names, each with an HTTPS URL
    /// under the utility's update path, a size of 1 to 188,743,680 bytes and 64-hex hashes.
    /// </summary>
    public static void Validate(Manifest release, string utility)
    {
        static bool Sha(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
        if (release is null || !Supported(utility) || release.Utility != utility || !Version.TryParse(release.Version, out _) || release.Files is null)
            throw new IOException("유틸리티 배포 정보가 올바르지 않습니다.");
        var schema = release.SchemaVersion == 1 && release.Channel == "stable" && release.ReleaseId is null && release.ReplacesLegacySha256 is null
            || release.SchemaVersion == 2 && release.Channel is "test" or "stable" && !string.IsNullOrWhiteSpace(release.ReleaseId) && release.ReleaseId!.Length <= 256 && (release.ReplacesLegacySha256 is null || Sha(release.ReplacesLegacySha256));
        if (!schema || release.Files.Length != Files[utility].Length || !release.Files.Select(f => f?.Name).OrderBy(n => n, StringComparer.Ordinal).SequenceEqual(Files[utility].OrderBy(n => n, StringComparer.Ordinal)))
            throw new IOException("유틸리티 배포 파일 목록이 올바르지 않습니다.");
        foreach (var file in release.Files)
        {
            if (!Uri.TryCreate(file.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps || url.Host != "api.updates.example"
                || !url.IsDefaultPort || url.UserInfo.Length != 0 || url.Query.Length != 0 || url.Fragment.Length != 0
                || !url.AbsolutePath.StartsWith("/updates/etc-utilities/" + utility + "/", StringComparison.Ordinal)
                || file.Size is < 1 or > 188_743_680 || !Sha(file.Sha256) || file.BaselineSha256?.All(Sha) == false)
                throw new IOException("유틸리티 배포 파일 검증 실패: " + file.Name);
        }
    }

    /// <summary>
    /// A release may replace a newer-numbered legacy build only when it names that build's exact
    /// SHA-256 and the current file hashes to it.
    /// </summary>
    public static bool AllowsLegacyReset(string currentFilePath, Manifest release)
    {
        if (release.ReplacesLegacySha256 is not { Length: 64 } legacy || !File.Exists(currentFilePath)) return false;
        CheckPath(currentFilePath);
        using var stream = File.OpenRead(currentFilePath);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(legacy, StringComparison.OrdinalIgnoreCase);
    }
}
