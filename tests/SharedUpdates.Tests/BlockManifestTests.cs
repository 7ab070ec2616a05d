/*
 * Exercises the block transfer pieces together. BlockManifest splits a file into 64 KiB blocks
 * with hashes, and VerifiedBlockFile stores only blocks whose hash matches. VerifiedBlockDownload
 * fetches the missing blocks through a fake HTTP handler, TransferRetryPolicy decides retries, and
 * publishing and serving read the blocks back. Files are written under the TempFolder base class
 * through WriteFile and PathOf. Most tests use a 150000-byte file, which splits into two full
 * blocks and an 18928-byte tail.
 */
using System.Net;
using System.Text.Json;
using VELVEVIO.Shared.Updates.Blocks;
using Xunit;

namespace SharedUpdates.Tests;

public class BlockManifestTests : TempFolder
{
    const int Block = 65536;
    /// <summary>
    /// The URL ends in the block index, which the fake handler parses back to pick the slice to
    /// return.
    /// </summary>
    static readonly Func<BlockDescriptor, Uri> Relay = block => new Uri("https://relay.test/blocks/" + block.Index);

    [Fact]
    public async Task ManifestCoversTheFileInContiguousBlocks()
    {
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(file, new byte[150000]);
            var manifest = await BlockManifest.CreateAsync(file, 65536);
            // 150000 = 65536 + 65536 + 18928, so only the last block is short.
            Assert.Equal(new[] { 65536, 65536, 18928 }, manifest.Blocks.Select(b => b.Length));
        }
        finally { File.Delete(file); }
    }

    [Theory]
    [InlineData("gap")]
    [InlineData("short-block")]
    [InlineData("bad-hash")]
    [InlineData("missing-tail")]
    public async Task ManifestWithABrokenLayoutIsRefused(string fault)
    {
        var manifest = await BlockManifest.CreateAsync(WriteFile("s.bin", 150000), Block);
        var blocks = manifest.Blocks.ToList();
        // Each fault breaks one layout rule: gap leaves a one-byte hole after block 0, short-block
        // shrinks a block that is not the last, bad-hash is not a 64-character digest, and
        // missing-tail leaves the blocks covering only 131072 of the 150000 bytes.
        if (fault == "gap") blocks[1] = blocks[1] with { Offset = blocks[1].Offset + 1 };
        if (fault == "short-block") blocks[0] = blocks[0] with { Length = 1000 };
        if (fault == "bad-hash") blocks[2] = blocks[2] with { Sha256 = "not-a-hash" };
        if (fault == "missing-tail") blocks.RemoveAt(2);
        Assert.Throws<InvalidDataException>(() => (manifest with { Blocks = blocks }).Validate());
    }

    [Fact]
    public async Task DownloadResumesFromStoredBlocksAndFetchesOnlyTheRest()
    {
        var source = File.ReadAllBytes(WriteFile("s.bin", 150000));
        var manifest = await BlockManifest.CreateAsync(PathOf("s.bin"), Block);
        // An earlier session stores block 0 and is disposed, so the reopened file must find that
        // block on disk and reuse it.
        using (var earlier = new VerifiedBlockFile(PathOf("t.bin"), manifest))
            await earlier.WriteVerifiedAsync(0, Web.Slice(source, manifest.Blocks[0]));
        var http = new FakeHttp(r => FakeHttp.Ok(Web.Slice(source, manifest.Blocks[int.Parse(r.RequestUri!.Segments.Last())])));
        var seen = new List<DurableBlockObservation>();
        // ReceiveAsync must return 2, the count of blocks fetched over HTTP; block 0 is reported
        // as reused, not fetched.
        using (var target = new VerifiedBlockFile(PathOf("t.bin"), manifest))
            Assert.Equal(2, await VerifiedBlockDownload.ReceiveAsync(new HttpClient(http), manifest, target, Relay,
                observe: (o, _) => { seen.Add(o); return Task.CompletedTask; }));
        // Only blocks 1 and 2 are requested, and the observations come in block order with just
        // the first marked reused.
        Assert.Equal(new[] { "1", "2" }, http.Requests.Select(u => u.Segments.Last()));
        Assert.Equal(new[] { true, false, false }, seen.Select(o => o.Reused));
        Assert.Equal(source, File.ReadAllBytes(PathOf("t.bin")));
    }

    [Theory]
    [InlineData("corrupt", "block-hash-mismatch", TransferFailureStage.BlockVerify)]
    [InlineData("oversized", "response-length-mismatch", TransferFailureStage.ResponseHeaders)]
    [InlineData("forbidden", "http-forbidden", TransferFailureStage.ResponseHeaders)]
    [InlineData("plain-http", "scope-rejected", TransferFailureStage.Admission)]
    public async Task BadBlockResponsesAreRefusedObservedAndNeverStored(string fault, string reason, TransferFailureStage stage)
    {
        var source = File.ReadAllBytes(WriteFile("s.bin", Block));
        var manifest = await BlockManifest.CreateAsync(PathOf("s.bin"), Block);
        // corrupt has the right length but only zero bytes, oversized is one byte over the block,
        // and forbidden is a 403; plain-http gets a good body, but its URL scheme is http.
        var http = new FakeHttp(_ => fault switch
        {
            "corrupt" => FakeHttp.Ok(new byte[Block]),
            "oversized" => FakeHttp.Ok(new byte[Block + 1]),
            "forbidden" => new HttpResponseMessage(HttpStatusCode.Forbidden),
            _ => FakeHttp.Ok(source)
        });
        var context = new TransferObservationContext("Utility", "store-1", "node-1", "op-1", "ap-1", "attempt-1", 1, manifest.Sha256, new('B', 64), "lan");
        TransferFailureObservation? observed = null;
        using var target = new VerifiedBlockFile(PathOf("t.bin"), manifest);
        // ThrowsAnyAsync is used because the failures throw different exception types; what is
        // checked is the observation handed to the callback.
        await Assert.ThrowsAnyAsync<Exception>(() => VerifiedBlockDownload.ReceiveObservedAsync(new HttpClient(http), manifest, target,
            b => new Uri((fault == "plain-http" ? "http" : "https") + "://relay.test/blocks/" + b.Index), context, o => observed = o));
        // The stages show where each fault is caught: the scheme at admission, length and status
        // at the response headers, and the hash only after the body is read.
        Assert.Equal((reason, stage), (observed!.ReasonCode, observed.Stage));
        // No block from a failed response is left readable as verified.
        Assert.False(await target.ReadVerifiedAsync(0, new byte[Block]));
    }

    [Theory]
    [InlineData(TransferFailureKind.HashMismatch, 1, 0, false, "hash-mismatch-hold", 0)]
    [InlineData(TransferFailureKind.AuthenticationRejected, 1, 0, false, "non-transient-transfer-hold", 0)]
    [InlineData(TransferFailureKind.SourceNotReady, 5, 0, false, "transfer-retry-budget-exhausted", 0)]
    [InlineData(TransferFailureKind.Timeout, 2, 297, false, "transfer-retry-deadline-reached", 0)]
    [InlineData(TransferFailureKind.Timeout, 3, 0, true, "bounded-transfer-retry", 8)]
    [InlineData(TransferFailureKind.SourceNotReady, 4, 0, true, "bounded-transfer-retry", 10)]
    public void RetryBacksOffWithinItsBudgetAndHoldsIntegrityFailures(TransferFailureKind kind, int attempts, int elapsed, bool retry, string reason, int delay)
    {
        // Allows a budget of 5 attempts within 5 minutes, with delays from 2 s up to 10 s. The
        // expected values fit a doubling wait at jitterUnit .5. Attempt 3 gives 2 × 2² = 8 s, and
        // attempt 4 would give 16 s, capped at 10 s. At attempt 2, a 4 s wait after 297 s would
        // pass the 300 s deadline. Hash mismatch and rejected authentication are held at once, and
        // the fifth attempt uses up the budget.
        var decision = new TransferRetryPolicy(5, TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10))
            .Evaluate(kind, attempts, TimeSpan.FromSeconds(elapsed), jitterUnit: .5);
        Assert.Equal((retry, reason, TimeSpan.FromSeconds(delay)), (decision.Retry, decision.Reason, decision.Delay));
    }

    [Fact]
    public async Task BlockFileStoresOnlyVerifiedBlocksAndChecksTheWholeFile()
    {
        var source = File.ReadAllBytes(WriteFile("s.bin", 150000));
        var manifest = await BlockManifest.CreateAsync(PathOf("s.bin"), Block);
        using var file = new VerifiedBlockFile(PathOf("t.bin"), manifest);
        // Zeros fail block 1's hash, and the whole-file check fails while blocks are still
        // missing.
        await Assert.ThrowsAsync<InvalidDataException>(() => file.WriteVerifiedAsync(1, new byte[Block]));
        await Assert.ThrowsAsync<InvalidDataException>(() => file.VerifyCompleteAsync());
        foreach (var block in manifest.Blocks) await file.WriteVerifiedAsync(block.Index, Web.Slice(source, block));
        await file.VerifyCompleteAsync();
        // The 64 KiB buffer is larger than the 18928-byte tail, which still reads as verified.
        Assert.True(await file.ReadVerifiedAsync(2, new byte[Block]));
    }

    [Fact]
    public async Task BlockFileRefusesAForeignLayoutOrAWriteWhenReadOnly()
    {
        var manifest = await BlockManifest.CreateAsync(WriteFile("s.bin", 150000), Block);
        var other = await BlockManifest.CreateAsync(WriteFile("o.bin", 70000), Block);
        // Opening the 70000-byte file against the 150000-byte manifest is refused at construction.
        Assert.Throws<InvalidDataException>(() => new VerifiedBlockFile(PathOf("o.bin"), manifest));
        using var file = new VerifiedBlockFile(PathOf("s.bin"), manifest, readOnly: true);
        Assert.Throws<InvalidDataException>(() => file.RequireLayout(other));
        // The zero block would also fail its hash, so getting InvalidOperationException shows the
        // read-only refusal comes before the hash check.
        await Assert.ThrowsAsync<InvalidOperationException>(() => file.WriteVerifiedAsync(0, new byte[Block]));
    }

    [Fact]
    public async Task PublishedPackageHoldsFlushedBlocksAndItsManifest()
    {
        var source = WriteFile("s.bin", 150000);
        // The package folder holds the manifest and one file per block, named with a six-digit
        // index, as block-000002.bin shows.
        var package = await BlockPublishPreparation.PrepareAsync(source, PathOf("pkg"), Block);
        var written = JsonSerializer.Deserialize<BlockManifest>(File.ReadAllBytes(package.ManifestPath), Web.Options)!.Validate();
        Assert.Equal((await BlockManifest.CreateAsync(source, Block)).Blocks, written.Blocks);
        // ManifestSha256 is the hash of the manifest file's own bytes as written.
        Assert.Equal(Web.Sha(File.ReadAllBytes(package.ManifestPath)), package.ManifestSha256);
        Assert.Equal(written.Blocks[2].Sha256, Web.Sha(File.ReadAllBytes(Path.Combine(PathOf("pkg"), "block-000002.bin"))));
        // A second preparation into an existing package folder throws IOException.
        await Assert.ThrowsAsync<IOException>(() => BlockPublishPreparation.PrepareAsync(source, PathOf("pkg"), Block));
    }

    [Fact]
    public async Task PublishedFileIsServedBlockByBlockOnlyWhileItsHashesHold()
    {
        var bytes = File.ReadAllBytes(WriteFile("s.bin", 150000));
        await using (var console = await ConsoleBlockSource.OpenAsync(PathOf("s.bin"), Block))
        {
            var buffer = new byte[Block];
            // The tail block reads 18928 bytes into the larger buffer, and only that prefix is
            // compared.
            Assert.Equal(18928, await console.ReadAsync(2, buffer));
            Assert.Equal(Web.Slice(bytes, console.Manifest.Blocks[2]), buffer.Take(18928));
        }
        var manifest = await BlockManifest.CreateAsync(PathOf("s.bin"), Block);
        // Byte 70000 lies in block 1 (65536 to 131071), so block 0 still matches and block 1 no
        // longer does.
        bytes[70000] ^= 1;
        File.WriteAllBytes(PathOf("s.bin"), bytes);
        using var file = new VerifiedBlockFile(PathOf("s.bin"), manifest, readOnly: true);
        var provider = new VerifiedBlockProvider(file, manifest);
        var copy = new MemoryStream();
        Assert.True(await provider.TryCopyAsync(0, copy));
        Assert.False(await provider.TryCopyAsync(1, copy));
        // The failed copy adds nothing: the stream holds exactly one block after both calls.
        Assert.Equal(Block, copy.Length);
    }
}
