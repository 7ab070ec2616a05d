/*
 * Exercises SuiteEngine on a payload and a target directory under one temp root per test instance.
 * Each test writes payload files with known SHA-256 hashes and builds a manifest naming them. It
 * then runs Plan, Install, Uninstall, Recover or the Core ownership transfer. Target files and
 * Inspect's status confirm what was written, preserved or rolled back, or still awaits recovery.
 * The last test covers WriteExactFile's check of the current file hash.
 */
using System.Security.Cryptography;
using System.Text;
using TorvaRix.UtilitySuiteInstaller.Core;
using Xunit;

namespace TorvaRix.Tests.Maintenance;

/// <summary>
/// SuiteEngine (part 004) plan, install, rollback, recovery, removal and the Core ownership
/// handoff, with a small payload in temp directories.
/// </summary>
public class SuiteEngineTests : IDisposable
{
    readonly string top = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hmaint-" + Guid.NewGuid().ToString("N"))).FullName;
    string Payload => Path.Combine(top, "payload");
    string Target => Path.Combine(top, "target");
    public void Dispose() => Directory.Delete(top, true);

    /// <summary>
    /// Upper-case hex of the UTF-8 text's SHA-256 without dashes, the form given for every manifest
    /// hash in these tests.
    /// </summary>
    static string Sha(string text) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", ""); }
    static void Put(string root, string relative, string text)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }
    string At(string relative) => Path.Combine(Target, relative);

    /// <summary>A PotPlayer release of two files, each holding its own name.</summary>
    SuiteManifest Release(string component = "PotPlayer", List<string>? recognized = null)
    {
        // Each file's content is its own relative path, so Sha(f) and the UTF-8 byte count of f
        // describe it exactly.
        var files = new[] { component + "/a.dll", component + "/bin/b.exe" };
        foreach (var file in files) Put(Payload, file, file);
        Directory.CreateDirectory(Target);
        // recognized lists hashes of existing files the install may overwrite, and null recognises
        // none.
        return new("r1", "stable", [new(component, component, [.. files.Select(f => new SuiteFile(f, Sha(f), Encoding.UTF8.GetByteCount(f), null, recognized, null))], false)]);
    }

    [Theory]
    [InlineData("Unknown", "Unknown")]
    [InlineData("PotPlayer", "Chrome")]
    public void PlanRefusesAComponentOutsideTheAllowedSetOrTheRelease(string component, string selected)
    {
        // An unknown component, or a selection the release does not contain, is refused at
        // planning.
        var manifest = Release(component);
        Assert.Throws<InvalidDataException>(() => SuiteEngine.Plan(manifest, Payload, Target, [selected]));
    }

    [Fact]
    public void PlanMarksNewAndExistingFiles()
    {
        var manifest = Release();
        Put(Target, "PotPlayer/a.dll", "older");

        var plan = SuiteEngine.Plan(manifest, Payload, Target, ["PotPlayer"]);

        // The pre-existing a.dll yields a review notice and b.exe a new-file notice, in that
        // order.
        Assert.Equal(["existing-file-review", "new-file"], plan.Notices.Select(n => n.Code));
        Assert.Equal(2, plan.FileCount);
    }

    [Theory]
    [InlineData(false, "completed-with-preserved", "older")]
    [InlineData(true, "completed", "PotPlayer/a.dll")]
    public void InstallPreservesAnUnrecognizedExistingFile(bool recognized, string status, string content)
    {
        // Listing the hash of "older" as recognised lets the install overwrite it; otherwise the
        // file is preserved and the status says so.
        var manifest = Release(recognized: recognized ? [Sha("older")] : null);
        Put(Target, "PotPlayer/a.dll", "older");

        var result = SuiteEngine.Install(manifest, Payload, Target, ["PotPlayer"]);

        Assert.Equal(status, result.Status);
        Assert.Equal(content, File.ReadAllText(At("PotPlayer/a.dll")));
    }

    [Fact]
    public void FailedInstallRollsBackAndUninstallRestoresTheOriginal()
    {
        var manifest = Release(recognized: [Sha("older")]);
        Put(Target, "PotPlayer/a.dll", "older");

        // The fault hook receives an index and throws at index 1, so the install fails partway and
        // rolls back.
        var failed = SuiteEngine.Install(manifest, Payload, Target, ["PotPlayer"], fault: i => { if (i == 1) throw new IOException("fault"); });
        Assert.Equal("failed-rolled-back", failed.Status);
        Assert.Equal("older", File.ReadAllText(At("PotPlayer/a.dll")));
        // After a confirmed rollback Inspect reports observed.
        Assert.Equal("observed", SuiteEngine.Inspect(Target).Status);

        Assert.Equal("completed", SuiteEngine.Install(manifest, Payload, Target, ["PotPlayer"]).Status);
        var removed = SuiteEngine.Uninstall(Target);
        // Uninstall restores the original a.dll and deletes b.exe, which did not exist before.
        Assert.Equal("completed", removed.Status);
        Assert.Equal("older", File.ReadAllText(At("PotPlayer/a.dll")));
        Assert.False(File.Exists(At("PotPlayer/bin/b.exe")));
    }

    [Fact]
    public void RecoverRollsBackAJournalLeftByAnUnconfirmedRollback()
    {
        var manifest = Release();
        // The first written file is changed behind the engine, so its rollback cannot be confirmed.
        var result = SuiteEngine.Install(manifest, Payload, Target, ["PotPlayer"], fault: i => { if (i == 1) { File.WriteAllText(At("PotPlayer/a.dll"), "foreign"); throw new IOException("fault"); } });
        Assert.Equal("recovery-required", result.Status);
        Assert.Equal("recovery-required", SuiteEngine.Inspect(Target).Status);
        // While recovery is required, a new install throws.
        Assert.Throws<IOException>(() => SuiteEngine.Install(manifest, Payload, Target, ["PotPlayer"]));

        // Putting back the bytes the engine wrote lets Recover confirm and undo that write.
        File.WriteAllText(At("PotPlayer/a.dll"), "PotPlayer/a.dll");
        Assert.Equal("recovered", SuiteEngine.Recover(Target).Status);
        // a.dll did not exist before this install, so recovery deletes it.
        Assert.False(File.Exists(At("PotPlayer/a.dll")));
        Assert.Equal("observed", SuiteEngine.Inspect(Target).Status);
    }

    [Fact]
    public void InterruptedCoreOwnershipTransferResolvesToTheFilesOnDisk()
    {
        Put(Payload, "ETCLauncher.exe", "launcher 1"); Directory.CreateDirectory(Target);
        // The size 10 is the byte count of "launcher 1".
        var manifest = new SuiteManifest("r1", "test", [new("Core", "Core", [new("ETCLauncher.exe", Sha("launcher 1"), 10, null, null, null)], true)]);
        Assert.Equal("completed", SuiteEngine.Install(manifest, Payload, Target, ["Core"]).Status);

        // The session is disposed without a commit, after the file already holds the new content.
        using (var session = SuiteEngine.BeginCoreOwnershipTransfer(Target, "ETCC-hmaint", [new SuiteCoreFileChange("ETCLauncher.exe", Sha("launcher 1"), Sha("launcher 2"))])!)
            File.WriteAllText(At("ETCLauncher.exe"), "launcher 2");

        Assert.Equal("recovery-required", SuiteEngine.Inspect(Target).Status);
        // Resolution follows the disk: the file matches the goal hash, so ownership moves to it.
        Assert.Equal("goal-owned", SuiteEngine.ResolveCoreOwnershipTransfer(Target));
        Assert.True(SuiteEngine.OwnsExactFile(Target, "ETCLauncher.exe", Sha("launcher 2")));
    }

    [Fact]
    public void WriteExactFileRefusesATargetThatChanged()
    {
        var path = At("ETCLauncher.exe");
        Put(Target, "ETCLauncher.exe", "changed");
        var bytes = Encoding.UTF8.GetBytes("new");

        // The expected current hash does not match the file, so nothing is written, while the
        // matching hash lets the write go through.
        Assert.Throws<IOException>(() => SuiteEngine.WriteExactFile(path, bytes, Sha("expected"), Sha("new")));
        SuiteEngine.WriteExactFile(path, bytes, Sha("changed"), Sha("new"));
        Assert.Equal("new", File.ReadAllText(path));
    }
}
