/*
 * Tests the update pipeline's supporting pieces. Per-node results are projected onto a required
 * node list, and a worker process runs under a lifetime limit. A zip package is verified and
 * extracted into a staging folder under path and size rules, and the firewall helper is checked
 * away from Windows. Results carry an identity of store, application, operation and release
 * values, so a receipt from another operation can be told apart from the required ones.
 */
using System.Diagnostics;
using System.IO.Compression;
using VELVEVIO.Shared.Updates;
using VELVEVIO.Shared.Updates.Windows;
using Xunit;

namespace SharedUpdates.Tests;

public class UpdatesTests : TempFolder
{
    /// <summary>
    /// One shared timestamp makes repeated receipts for the same node identical.
    /// </summary>
    static readonly DateTimeOffset At = DateTimeOffset.UtcNow;
    static StoreUpdateIdentity Identity(string operation = "op-1") => new("store-1", "Utility", operation, "ap-1", "rel-1", new('A', 64), new('B', 64));
    /// <summary>
    /// Without an explicit phase, success maps to Completed and failure to Failed, so a receipt is
    /// consistent unless a test overrides the phase.
    /// </summary>
    static StoreUpdateNodeResult Result(string node, StoreUpdateOutcome outcome, string operation = "op-1", UpdatePhase? phase = null) =>
        new(Identity(operation), node, "attempt-" + node, outcome, phase ?? (outcome == StoreUpdateOutcome.Succeeded ? UpdatePhase.Completed : UpdatePhase.Failed), "done", At);
    static readonly ExpectedNodeResult[] Required = new[] { "n1", "n2", "n3" }.Select(n => new ExpectedNodeResult(Identity(), n, "attempt-" + n)).ToArray();

    [Fact]
    public void AggregateCountsMissingAndFailedRequiredNodes()
    {
        // n1 succeeds twice with identical receipts and counts once, n2 failed and n3 never
        // reported. That gives 1 missing, 1 failed and 2 distinct results.
        var aggregate = StoreUpdateAggregateProjection.Project(Required,
            [Result("n1", StoreUpdateOutcome.Succeeded), Result("n2", StoreUpdateOutcome.Failed), Result("n1", StoreUpdateOutcome.Succeeded)]);
        Assert.Equal((false, 1, 1, 2), (aggregate.AllRequiredSucceeded, aggregate.MissingRequired, aggregate.FailedRequired, aggregate.Results.Count));
        // With only n1 required, its success alone is enough for AllRequiredSucceeded.
        Assert.True(StoreUpdateAggregateProjection.Project(Required.Take(1).ToArray(), [Result("n1", StoreUpdateOutcome.Succeeded)]).AllRequiredSucceeded);
    }

    [Theory]
    [InlineData("conflicting-replay", typeof(InvalidDataException))]
    [InlineData("other-operation", typeof(InvalidDataException))]
    [InlineData("success-before-completion", typeof(ArgumentException))]
    public void ContradictoryReceiptsAreRefused(string fault, Type error)
    {
        // Conflicting outcomes for one node and a receipt from op-2 raise InvalidDataException,
        // while a success still at Verifying raises ArgumentException.
        StoreUpdateNodeResult[] receipts = fault switch
        {
            "conflicting-replay" => [Result("n1", StoreUpdateOutcome.Succeeded), Result("n1", StoreUpdateOutcome.Failed)],
            "other-operation" => [Result("n1", StoreUpdateOutcome.Succeeded, "op-2")],
            _ => [Result("n1", StoreUpdateOutcome.Succeeded, phase: UpdatePhase.Verifying)]
        };
        Assert.IsType(error, Record.Exception(() => StoreUpdateAggregateProjection.Project(Required, receipts)));
    }

    [Fact]
    public async Task WorkerReturnsItsExitCodeAndOutput()
    {
        // The shell prints one line to each stream and exits with 3; the worker returns the code
        // and both outputs and does not mark the run interrupted.
        var result = await OwnedUpdateWorker.RunAsync("/bin/sh", ["-c", "echo ready; echo warn >&2; exit 3"], TimeSpan.FromSeconds(30));
        Assert.Equal((3, false, "ready", "warn"), (result.ExitCode, result.Interrupted, result.Output.Trim(), result.Error.Trim()));
        // Calling with sh and no arguments is refused with ArgumentException instead of returning
        // a run result.
        await Assert.ThrowsAsync<ArgumentException>(() => OwnedUpdateWorker.RunAsync("sh", [], TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task WorkerPastItsLifetimeIsStopped()
    {
        var timer = Stopwatch.StartNew();
        // sleep 30 outlives the 300 ms lifetime, so after the 100 ms stop grace the run ends
        // marked interrupted, long before the sleep would finish.
        var result = await OwnedUpdateWorker.RunAsync("/bin/sh", ["-c", "sleep 30"], TimeSpan.FromMilliseconds(300), stopGrace: TimeSpan.FromMilliseconds(100));
        Assert.True(result.Interrupted);
        // The lower bound shows it was not stopped before its lifetime ran out; the 15-second
        // ceiling only catches a process that was never stopped.
        Assert.InRange(timer.Elapsed.TotalSeconds, 0.3, 15);
    }

    string Zip(string entryName, string text = "hello")
    {
        // Create mode writes p.zip with a single entry; each test builds its archive once.
        using (var archive = ZipFile.Open(PathOf("p.zip"), ZipArchiveMode.Create))
        {
            var entry = archive.CreateEntry(entryName);
            // Only the entry named link gets these attributes, set in the upper 16 bits where zip
            // archives keep Unix file mode bits.
            if (entryName == "link") entry.ExternalAttributes = 0xA1FF << 16;
            using var writer = new StreamWriter(entry.Open());
            writer.Write(text);
        }
        return PathOf("p.zip");
    }

    [Fact]
    public async Task VerifiedPackageExtractsIntoAnEmptyStagingFolder()
    {
        var zip = Zip("bin/app.txt");
        // Web.Sha returns uppercase hex, so it is lowercased here before being passed as the
        // expected digest.
        await VerifiedZipPackage.VerifySha256Async(zip, Web.Sha(File.ReadAllBytes(zip)).ToLowerInvariant());
        await Assert.ThrowsAsync<InvalidDataException>(() => VerifiedZipPackage.VerifySha256Async(zip, new string('0', 64)));
        VerifiedZipPackage.ExtractValidated(zip, PathOf("stage"));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(PathOf("stage"), "bin", "app.txt")));
        // Extracting again into stage, which now holds files, throws IOException, so extraction
        // only goes into an empty folder.
        Assert.Throws<IOException>(() => VerifiedZipPackage.ExtractValidated(zip, PathOf("stage")));
    }

    [Theory]
    [InlineData("../escape.txt")]
    [InlineData("/rooted.txt")]
    [InlineData("link")]
    [InlineData("too-big.txt")]
    public void ArchiveThatCouldEscapeOrOverflowTheStagingFolderIsRefused(string entry)
    {
        // too-big.txt holds five bytes, one over the 4-byte limit; the other entries hold two, so
        // only their path or link form can get them refused.
        var zip = Zip(entry, entry == "too-big.txt" ? "hello" : "hi");
        Assert.Throws<InvalidDataException>(() => VerifiedZipPackage.ExtractValidated(zip, PathOf("stage"), new ZipExtractionPolicy(MaximumExpandedBytes: 4)));
        // escape.txt would land in the test folder itself, just outside stage, if the
        // parent-folder entry had been extracted.
        Assert.False(File.Exists(Path.Combine(Root, "escape.txt")));
    }

    [Fact]
    public async Task FirewallRuleRefusesToRunOffWindows() =>
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => new WindowsRelayFirewall(Guid.NewGuid(), "/opt/relay/relay.exe", 8443).DeactivateAsync());
}
