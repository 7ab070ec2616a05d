/*
 * Tests CoreLocalRecovery.Review on a single prepared receipt, using a stub host that approves a
 * file only when its SHA-256 is in a set. Prepared records a receipt and its claim, and Core
 * writes the four current core files and registers each file's hash. Each test then tampers with
 * one file, removes one, or adds a copy before calling Review. Review searches for backups only
 * when a test passes restoreFiles.
 */
using System.Security.Cryptography;
using System.Text;
using TorvaRix.EtcAgentUpdater;
using TorvaRix.EtcEngine;
using Xunit;

namespace TorvaRix.Tests.Updater;

/// <summary>
/// The recovery review behind the failure dialog's "로컬 복구 검토": records read back through
/// CoreInstallOwnership.Inspect, current core files checked through a host that approves by hash.
/// </summary>
public class CoreLocalRecoveryReviewTests : IDisposable
{
    /// <summary>
    /// A fresh directory for each test instance; every root, agent and receipt path sits below it
    /// and Dispose deletes it.
    /// </summary>
    readonly string top = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hupdater-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly Host host = new();
    string Root => Path.Combine(top, "etc");
    string Agent => Path.Combine(top, "agent");
    string Receipts => Path.Combine(top, "receipts");

    public void Dispose() => Directory.Delete(top, true);

    /// <summary>
    /// Approved ignores name and version and tests only the hash. Processes returns none, and Stop
    /// and ServerLease throw, so any Review that tried to stop a process or lease the server would
    /// fail the test.
    /// </summary>
    sealed class Host : ILocalRecoveryHost
    {
        internal readonly HashSet<string> Hashes = new(StringComparer.OrdinalIgnoreCase);
        public void Authority(AgentUpdateReceipt receipt) { }
        public string Version(string path) => "";
        public bool Approved(string name, string sha256, string version) => Hashes.Contains(sha256);
        public RecoveryProcess[] Processes(AgentUpdateReceipt receipt) => [];
        public void Stop(RecoveryProcess process) => throw new InvalidOperationException();
        public IDisposable ServerLease() => throw new InvalidOperationException();
        public void Protect(string directory) { }
    }

    PendingCoreUpdateEvidence Prepared()
    {
        Directory.CreateDirectory(Root); Directory.CreateDirectory(Agent);
        var hex = new string('A', 64);
        var receipt = new AgentUpdateReceipt("ETCC-hupdater", Guid.NewGuid(), "device", "2.6.6.5", hex, Path.Combine(top, "staged", "ETCAgent.exe"),
            Path.Combine(Root, "ETCAgent.exe"), Path.Combine(Agent, "ETCAgent.exe"), Path.Combine(top, "updater", "ETCAgentUpdater.exe"), hex, Root,
            "2.7.2.4", hex, "1.1.9.9", 0, 0, DateTimeOffset.UtcNow);
        // The receipt is stored first and then claimed: CreateNew fails if a claim already exists,
        // and Inspect must then report exactly one pending preparation.
        AgentUpdateReceipts.Create(Receipts, receipt);
        using (var claim = new FileStream(LocalUpdateRetirement.ClaimPath(Receipts, receipt.CommandId), FileMode.CreateNew, FileAccess.ReadWrite))
            AgentUpdateReceipts.Write(claim, receipt);
        return Assert.Single(CoreInstallOwnership.Inspect(Receipts));
    }

    string Write(string path, string text, bool approved = true)
    {
        File.WriteAllText(path, text);
        // The registered hash is uppercase hex without dashes; the set ignores case, so a
        // lowercase hash from Review still matches.
        if (approved) host.Hashes.Add(BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", ""));
        return path;
    }

    /// <summary>
    /// The agent goes under Agent and the launcher, updater and shortcut under Root; these four
    /// make the four files the first test expects.
    /// </summary>
    void Core(string launcherText = "launcher", bool launcherApproved = true)
    {
        Write(Path.Combine(Agent, "ETCAgent.exe"), "agent");
        Write(Path.Combine(Root, "EtcLauncher.exe"), launcherText, launcherApproved);
        Write(Path.Combine(Root, "EtcAgentUpdater.exe"), "updater");
        Write(Path.Combine(Root, "EtcLauncher 콘솔.lnk"), "shortcut");
    }

    LocalRecoveryReview Review(PendingCoreUpdateEvidence evidence, bool restoreFiles = false) =>
        CoreLocalRecovery.Review(evidence, Root, receipts: Receipts, agentRoot: Agent, host: host, restoreFiles: restoreFiles);

    [Fact]
    public void VerifiedFilesAreKeptForAnUndispatchedPreparation()
    {
        var evidence = Prepared();
        Core();
        var review = Review(evidence);
        Assert.Equal("admission-unconfirmed-before-dispatch", evidence.Classification);
        Assert.True(review.UnconfirmedPreparationRecord);
        Assert.False(review.RequiresRestoration);
        Assert.Equal(4, review.Files.Length);
    }

    [Fact]
    public void AnUnapprovedFileOffersARestorationReviewThatUsesAVerifiedBackup()
    {
        var evidence = Prepared();
        Core(launcherText: "tampered", launcherApproved: false);
        var plain = Assert.Throws<CoreCurrentFileVerificationException>(() => Review(evidence));
        Assert.True(plain.CanReviewRestoration);
        // Without a verified backup the review fails again, and another folder may still be tried.
        Assert.True(Assert.Throws<CoreCurrentFileVerificationException>(() => Review(evidence, restoreFiles: true)).CanReviewRestoration);
        // The backup holds the approved "launcher" content, so the restore review can verify it
        // and point the launcher entry at it.
        var backup = Write(Path.Combine(Root, "EtcLauncher.exe.previous"), "launcher");
        var review = Review(evidence, restoreFiles: true);
        Assert.True(review.RequiresRestoration);
        Assert.Equal(backup, review.Files.Single(f => f.RestorePath is not null).RestorePath);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AnUnreadableFileOffersNoRestorationReview(bool restoreFiles)
    {
        var evidence = Prepared();
        Core();
        File.Delete(Path.Combine(Root, "EtcAgentUpdater.exe"));
        // A directory under the updater's file name can't be read as a file; whether or not
        // restoreFiles is set, the review must report "unreadable" and offer no restoration.
        Directory.CreateDirectory(Path.Combine(Root, "EtcAgentUpdater.exe"));
        var error = Assert.Throws<CoreCurrentFileVerificationException>(() => Review(evidence, restoreFiles));
        Assert.Equal("unreadable", error.Checks[0].State);
        Assert.False(error.CanReviewRestoration);
    }

    [Fact]
    public void TwoAgentCopiesRequireTheOperatorToChoose()
    {
        var evidence = Prepared();
        Core();
        // A second approved agent copy under Root gives two candidate sources, so the operator
        // must choose between them.
        Write(Path.Combine(Root, "ETCAgent.exe"), "agent");
        Assert.Throws<CoreRecoverySourceSelectionRequired>(() => Review(evidence));
    }
}
