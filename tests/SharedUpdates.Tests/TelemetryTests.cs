/*
 * Covers transfer telemetry from failure classification through to central collection. An
 * exception at a transfer stage becomes a failure observation with a machine reason code, and
 * integrity or approval failures forbid a fallback record. A logged block download appends a log
 * row for each durably stored block. Uploads are batches of items, each carrying a sample id, a
 * SHA-256 of the raw JSON, the parsed element and a Base64 copy. The sender accepts only
 * acknowledgements that match what it sent, and collectors keep only samples within the sending
 * application, store and node.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using VELVEVIO.Shared.Updates.Blocks;
using VELVEVIO.Shared.Updates.Telemetry;
using Xunit;

namespace SharedUpdates.Tests;

public class TelemetryTests : TempFolder
{
    static readonly TransferObservationContext Context = new("Utility", "store-1", "node-1", "op-1", "ap-1", "attempt-1", 1, new('A', 64), new('B', 64), "lan");
    static readonly Uri Collector = new("https://central.test/transfer-logs");
    static TransferLogEvent Event(string node = "node-1") => new(1, Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, "Utility", "store-1", node,
        "op-1", "attempt-1", TransferUse.ProgramUpdate, TransferNetwork.StoreLan, new('A', 64), new('B', 64), TransferLogPhase.Started, "started", 0, 0);
    /// <summary>
    /// The JSON is parsed twice, once to read sampleId and once for the element; a supplied sha
    /// replaces the computed digest so a mismatch can be simulated.
    /// </summary>
    static BenchmarkUploadItem Item(byte[] json, string? sha = null) =>
        new(JsonDocument.Parse(json).RootElement.GetProperty("sampleId").GetString()!, sha ?? Web.Sha(json), JsonDocument.Parse(json).RootElement, Convert.ToBase64String(json));
    /// <summary>
    /// Each sample is serialized with its runtime type, so anonymous and record objects keep all
    /// their properties.
    /// </summary>
    static BenchmarkUploadBatch Batch(params object[] samples) => new(1, samples.Select(s => Item(JsonSerializer.SerializeToUtf8Bytes(s, s.GetType(), Web.Options))).ToArray());

    [Theory]
    [InlineData(TransferFailureStage.BlockVerify, "data", "block-hash-mismatch", true)]
    [InlineData(TransferFailureStage.WholeVerify, "data", "whole-hash-mismatch", true)]
    [InlineData(TransferFailureStage.Connect, "http", "http-connect-failed", false)]
    [InlineData(TransferFailureStage.Receive, "cancel", "transfer-timeout", false)]
    [InlineData(TransferFailureStage.Journal, "io", "journal-write-failed", false)]
    [InlineData(TransferFailureStage.Admission, "denied", "approval-auth-rejected", true)]
    public void FailuresGetMachineReasonsAndIntegrityFailuresBarFallback(TransferFailureStage stage, string kind, string reason, bool barred)
    {
        // InvalidDataException maps to a block or whole-file hash mismatch depending on the stage.
        // HttpRequestException maps to a connect failure, cancellation to a timeout, IOException
        // to a journal failure and UnauthorizedAccessException to an approval rejection. Only the
        // data and denied cases bar fallback.
        Exception error = kind switch
        {
            "data" => new InvalidDataException("x"), "http" => new HttpRequestException("x"), "cancel" => new OperationCanceledException(),
            "io" => new IOException("x"), _ => new UnauthorizedAccessException()
        };
        var failure = TransferFailureObservations.FromException(Context, stage, error);
        Assert.Equal((TransferObservationKind.Failure, reason, barred), (failure.Kind, failure.ReasonCode, TransferFailureObservations.IsLegacyFallbackProhibited(failure)));
        // For a barred failure even recording a fallback throws, so no fallback can follow a hash
        // mismatch or a rejected approval.
        if (barred) Assert.Throws<InvalidOperationException>(() => TransferFailureObservations.Fallback(failure, TransferObservationKind.FallbackSelected, "origin", "x"));
    }

    [Fact]
    public void FallbackRecordPointsBackToItsFailureAndTellsWhetherTheFallbackRouteWasTaken()
    {
        var failure = TransferFailureObservations.FromException(Context, TransferFailureStage.Connect, new HttpRequestException("x"));
        var fallback = TransferFailureObservations.Fallback(failure, TransferObservationKind.FallbackSelected, "origin", "lan-unavailable");
        // FallbackSelected marks the fallback as used and copies the failure's sample id as its
        // cause; RequestedPathSelected below does not count as a fallback.
        Assert.Equal((true, failure.SampleId, "origin"), (fallback.FallbackUsed, fallback.CauseSampleId, fallback.Context.SelectedPath));
        Assert.False(TransferFailureObservations.Fallback(failure, TransferObservationKind.RequestedPathSelected, "lan", "lan-recovered").FallbackUsed);
    }

    [Fact]
    public async Task LoggedDownloadAppendsOneRecordPerDurableBlock()
    {
        var source = File.ReadAllBytes(WriteFile("s.bin", 150000));
        var manifest = await BlockManifest.CreateAsync(PathOf("s.bin"), 65536);
        // The fake relay reads the last URL segment as a block index and returns exactly that
        // block's bytes from the source.
        var http = new FakeHttp(r => FakeHttp.Ok(Web.Slice(source, manifest.Blocks[int.Parse(r.RequestUri!.Segments.Last())])));
        var logs = new TransferLogSegments(PathOf("logs"));
        using (var target = new VerifiedBlockFile(PathOf("t.bin"), manifest))
            Assert.Equal(3, await LoggedBlockDownload.ReceiveObservedAsync(new HttpClient(http) { BaseAddress = new Uri("https://relay.test/pkg/") },
                manifest, target, null, Event(), logs, Context with { FileSha256 = manifest.Sha256 }, _ => { }));
        Assert.All(http.Requests, u => Assert.StartsWith("https://relay.test/pkg/blocks/", u.AbsoluteUri));
        var rows = Directory.GetFiles(PathOf("logs"), "*.jsonl").SelectMany(File.ReadAllLines)
            .Select(l => JsonSerializer.Deserialize<TransferLogEvent>(l, Web.Options)!.Validate()).ToArray();
        // Rows are sorted before comparing, because file and line order need not follow block
        // order.
        Assert.Equal(new int?[] { 0, 1, 2 }, rows.Select(r => r.BlockIndex).OrderBy(i => i));
        // Every row is expected to report 65,536, the block size given to the manifest, including
        // the last block, which holds 18,928 bytes.
        Assert.All(rows, r => Assert.Equal((TransferLogPhase.DurableStored, 65536), (r.Phase, r.BlockBytes!.Value)));
    }

    [Fact]
    public async Task SegmentsUploadOnceAndTheCollectorReturnsThem()
    {
        var logs = new TransferLogSegments(PathOf("logs"));
        await logs.AppendAsync([Event(), Event()]);
        var central = new TransferLogCollector(PathOf("central"));
        // The fake endpoint passes the decoded batch to a real collector as Utility, store-1,
        // node-1, so the acknowledgement the uploader checks comes from the collector itself.
        var http = new FakeHttp(async r => FakeHttp.Json(await central.AcceptAsync("Utility", "store-1", "node-1",
            JsonSerializer.Deserialize<BenchmarkUploadBatch>(await r.Content.ReadAsStringAsync(), Web.Options)!)));
        Assert.Equal(2, await logs.FlushAsync(Collector, new HttpClient(http)));
        // The second flush returns 0 and makes no request, because both events were already
        // acknowledged.
        Assert.Equal(0, await logs.FlushAsync(Collector, new HttpClient(http)));
        Assert.Single(http.Requests);
        Assert.Equal(2, (await central.ReadAsync("Utility", "store-1", "node-1", "op-1")).Count);
    }

    [Theory]
    [InlineData("wrong-hash")]
    [InlineData("foreign-sample")]
    [InlineData("acked-twice")]
    [InlineData("accepted-and-rejected")]
    public async Task AcksOutsideTheSentBatchAreRefusedAndNothingIsRecorded(string fault)
    {
        var line = JsonSerializer.Serialize(new { schemaVersion = 1, sampleId = Guid.NewGuid().ToString("N") });
        // A single sample line with a schema version and a fresh id forms a one-line batch file.
        File.WriteAllText(PathOf("b.jsonl"), line + "\n");
        var ack = Item(Encoding.UTF8.GetBytes(line));
        // Each reply differs from the sent batch in one way: a digest that is not the payload's,
        // an id never sent, the same id acknowledged twice, or one id both accepted and rejected.
        var reply = fault switch
        {
            "wrong-hash" => new BenchmarkUploadResponse([new(ack.SampleId, new string('0', 64))]),
            "foreign-sample" => new([new(Guid.NewGuid().ToString("N"), ack.PayloadSha256)]),
            "acked-twice" => new([new(ack.SampleId, ack.PayloadSha256), new(ack.SampleId, ack.PayloadSha256)]),
            _ => new([new(ack.SampleId, ack.PayloadSha256)], [new(ack.SampleId, "late")])
        };
        await Assert.ThrowsAsync<InvalidDataException>(() => BenchmarkUploadPump.FlushAsync(PathOf("b.jsonl"), Collector, new HttpClient(new FakeHttp(_ => FakeHttp.Json(reply)))));
        // The refused reply leaves no acknowledgement file, so nothing is recorded as
        // acknowledged.
        Assert.False(File.Exists(PathOf("b.jsonl.acks.jsonl")));
    }

    [Theory]
    [InlineData("other-node")]
    [InlineData("unknown-field")]
    [InlineData("hash-mismatch")]
    [InlineData("envelope-id-differs")]
    public async Task CollectorRejectsSamplesOutsideTheSendersScope(string fault)
    {
        // In the other-node case the event names node-2, while the upload below is always
        // attributed to node-1.
        var json = JsonNode.Parse(JsonSerializer.SerializeToUtf8Bytes(Event(fault == "other-node" ? "node-2" : "node-1"), Web.Options))!;
        // hostName is not an event field, so adding it must get the sample rejected.
        if (fault == "unknown-field") json["hostName"] = "pc-7";
        var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
        var central = new TransferLogCollector(PathOf("central"));
        // The pattern binds the built item, so the envelope-id case replaces only SampleId and
        // leaves the payload and its hash untouched.
        var result = await central.AcceptAsync("Utility", "store-1", "node-1", new(1, [Item(bytes, fault == "hash-mismatch" ? new string('0', 64) : null) is var item && fault == "envelope-id-differs"
            ? item with { SampleId = Guid.NewGuid().ToString("N") } : item]));
        // Each fault yields one rejection and no acceptance, and nothing can be read back
        // afterwards.
        Assert.Equal((0, 1), (result.Accepted.Count, result.Rejected!.Count));
        Assert.Empty(await central.ReadAsync("Utility", "store-1", "node-1"));
    }

    [Fact]
    public async Task ResourceSamplesAreKeptPerSenderAndReadBack()
    {
        var sample = new TransferResourceEvent(1, Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow,
            new("Utility", "store-1", "node-1", "op-1", "attempt-1", "gen-1", "lan-default", "edge-1", new('C', 64)), "receive-verify-store", 1.5, 0.25, 4096);
        // A copy moved to node-2 under a new id is sent by node-1, so it must be rejected while
        // the original is kept.
        var foreign = sample with { SampleId = Guid.NewGuid().ToString("N"), Context = sample.Context with { NodeId = "node-2" } };
        var central = new TransferResourceCollector(Root);
        var result = await central.AcceptAsync("Utility", "store-1", "node-1", Batch(sample, foreign));
        Assert.Equal((sample.SampleId, foreign.SampleId), (result.Accepted.Single().SampleId, result.Rejected!.Single().SampleId));
        // Reading back returns a sample equal by value to the one sent.
        Assert.Equal(sample, (await central.ReadAsync("Utility", "store-1", "node-1", "op-1")).Single());
    }

    [Fact]
    public void BenchmarkSummaryGroupsRunsAndTakesMediansOfSuccessfulOnes()
    {
        // All three runs share every grouping field, so they form one group. Only the two
        // succeeded runs feed the median, (2 + 4) / 2 = 3, and the failed run's 100 is ignored.
        var rows = new[] { ("succeeded", 2), ("succeeded", 4), ("failed", 100) }.Select(r => JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            environment = "lab", mode = "relay", wholeSha256 = new string('A', 64), length = 150000, blockBytes = 65536, simulatedMbps = 100,
            outcome = r.Item1, firstNodeCompletedMs = r.Item2
        })).RootElement).ToArray();
        var summary = BenchmarkAnalysis.Summarize(rows).Single();
        Assert.Equal((3, 2, 1, (double?)3), (summary.Samples, summary.Successful, summary.Unsuccessful, summary.MedianFirstNodeMs));
    }
}
