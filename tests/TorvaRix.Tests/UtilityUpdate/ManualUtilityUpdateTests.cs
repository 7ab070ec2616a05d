/*
 * Tests the ManualUtilityUpdate rules: Validate on release manifests, Matches on files already on
 * disk, CheckPath on linked ancestors and AllowsLegacyReset on a named legacy hash, plus
 * UtilityUpdateOperation.ReleaseDigest. The helpers build a one-file FireChanger release whose
 * URL, hash and size come from the given bytes. Refused derives each bad release from a good one
 * with a single change.
 */
using System.Security.Cryptography;
using SU.Updates;
using TorvaRix.EtcEngine;
using Xunit;

namespace TorvaRix.Tests.UtilityUpdate;

/// <summary>The release, file and path rules every utility update path rests on.</summary>
public class ManualUtilityUpdateTests : IDisposable
{
    readonly string top = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hutility-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(top, true);

    /// <summary>
    /// Uppercase hex without dashes; Matches is also shown to accept the lowercase form.
    /// </summary>
    internal static string Hex(byte[] bytes) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }
    /// <summary>
    /// URLs take the form utility/version/file name under the feed path and use https.
    /// </summary>
    internal static ManualUtilityUpdate.Item FileItem(string utility, string name, byte[] bytes) =>
        new(name, $"https://api.updates.example/updates/etc-utilities/{utility}/1.2.3.4/{name}", Hex(bytes), bytes.Length);
    internal static ManualUtilityUpdate.Manifest Release(byte[] bytes, int schema = 2, string channel = "test", string? releaseId = "R-1") =>
        new("FireChanger", "1.2.3.4", [FileItem("FireChanger", "FireChanger.exe", bytes)], releaseId, schema, null, channel);

    [Fact]
    public void ReleaseDigestBindsTheReleaseContent() =>
        Assert.NotEqual(UtilityUpdateOperation.ReleaseDigest(Release([1, 2, 3])), UtilityUpdateOperation.ReleaseDigest(Release([4, 5, 6])));

    /// <summary>
    /// Accepted: schema 1 on stable without a release id, and schema 2 with a release id on test or
    /// stable.
    /// </summary>
    [Theory]
    [InlineData(1, "stable", null)]
    [InlineData(2, "test", "R-1")]
    [InlineData(2, "stable", "R-1")]
    public void ValidateAcceptsTheFeedAndBoundReleases(int schema, string channel, string? releaseId) =>
        ManualUtilityUpdate.Validate(Release([1, 2, 3], schema, channel, releaseId), "FireChanger");

    /// <summary>
    /// Rows refused: schema 1 with an id or on test, schema 2 without an id, channel "beta", a
    /// different expected utility, a renamed utility, a non-numeric version, a duplicated file, a
    /// foreign file name, a ".." URL, http, a malformed hash, and zero size.
    /// </summary>
    public static TheoryData<ManualUtilityUpdate.Manifest, string> Refused()
    {
        byte[] bytes = [1, 2, 3]; var good = Release(bytes);
        return new()
        {
            { Release(bytes, 1, "stable", "R-1"), "FireChanger" },
            { Release(bytes, 1, "test", null), "FireChanger" },
            { Release(bytes, 2, "stable", null), "FireChanger" },
            { Release(bytes, 2, "beta", "R-1"), "FireChanger" },
            { good, "DeskTop" },
            { good with { Utility = "Chrome" }, "Chrome" },
            { good with { Version = "latest" }, "FireChanger" },
            { good with { Files = [good.Files[0], good.Files[0]] }, "FireChanger" },
            { good with { Files = [good.Files[0] with { Name = "Other.exe" }] }, "FireChanger" },
            { good with { Files = [good.Files[0] with { Url = "https://api.updates.example/updates/etc-utilities/FireChanger/../DeskTop/FireChanger.exe" }] }, "FireChanger" },
            { good with { Files = [good.Files[0] with { Url = "http://api.updates.example/updates/etc-utilities/FireChanger/FireChanger.exe" }] }, "FireChanger" },
            { good with { Files = [good.Files[0] with { Sha256 = "XYZ" }] }, "FireChanger" },
            { good with { Files = [good.Files[0] with { Size = 0 }] }, "FireChanger" },
        };
    }

    [Theory, MemberData(nameof(Refused))]
    public void ValidateRefusesABadRelease(ManualUtilityUpdate.Manifest release, string utility) =>
        Assert.Throws<IOException>(() => ManualUtilityUpdate.Validate(release, utility));

    [Fact]
    public void FilesMatchOnlyBySizeAndHash()
    {
        var path = Path.Combine(top, "FireChanger.exe"); File.WriteAllBytes(path, [1, 2, 3]);
        var item = FileItem("FireChanger", "FireChanger.exe", [1, 2, 3]);
        // For [1, 2, 3], a lowercase hash still matches, while a hash of different bytes, a wrong
        // size or a missing file do not.
        Assert.True(ManualUtilityUpdate.Matches(path, item with { Sha256 = item.Sha256.ToLowerInvariant() }));
        Assert.False(ManualUtilityUpdate.Matches(path, item with { Sha256 = Hex([1, 2, 4]) }));
        Assert.False(ManualUtilityUpdate.Matches(path, item with { Size = 4 }));
        Assert.False(ManualUtilityUpdate.Matches(Path.Combine(top, "missing.exe"), item));
    }

    [Fact]
    public void CheckPathRefusesALinkedAncestorAndPassesMissingPaths()
    {
        var real = Directory.CreateDirectory(Path.Combine(top, "real")).FullName; var link = Path.Combine(top, "link");
        // Starts ln -s, so this test needs a Unix host; neither checked path needs to exist.
        using (var ln = System.Diagnostics.Process.Start("ln", $"-s \"{real}\" \"{link}\"")) ln.WaitForExit();
        Assert.Throws<IOException>(() => ManualUtilityUpdate.CheckPath(Path.Combine(link, "FireChanger", "FireChanger.exe")));
        ManualUtilityUpdate.CheckPath(Path.Combine(real, "FireChanger", "FireChanger.exe"));
    }

    [Fact]
    public void LegacyResetNeedsTheNamedLegacyHash()
    {
        var path = Path.Combine(top, "FireChanger.exe"); File.WriteAllBytes(path, [9, 9]);
        // A reset is allowed only when the release names the current file's exact hash; a wrong
        // hash or none is refused.
        Assert.True(ManualUtilityUpdate.AllowsLegacyReset(path, Release([1]) with { ReplacesLegacySha256 = Hex([9, 9]) }));
        Assert.False(ManualUtilityUpdate.AllowsLegacyReset(path, Release([1]) with { ReplacesLegacySha256 = Hex([9, 8]) }));
        Assert.False(ManualUtilityUpdate.AllowsLegacyReset(path, Release([1])));
    }
}
