/*
 * Streams a 150,000-byte file as signed 65,536-byte blocks from a source to a receiver, and checks
 * what the receiver refuses. The source signs a grant that names one approved receiving device and
 * an expiry time. The receiver is opened with an expected identity that includes the digest of the
 * signed grant payload, and it checks each record with Keys.Verify. TransmitAsync hands every
 * block to a callback, which here feeds AcceptBlockAsync, and CompleteAsync takes the final record
 * to produce the receipt.
 */
using VELVEVIO.Shared.Updates.Blocks;
using VELVEVIO.Shared.Updates.Relay.Http;
using Xunit;

namespace SharedUpdates.Tests;

public class StreamingTransferTests : TempFolder
{
    static readonly RelayApprovedDevice Receiver = new("store-1", "node-2", "dev-2");
    static StreamingTransferGrant Grant(DateTimeOffset expiresAt) =>
        new(1, "Utility", "op-1", "ap-1", "gen-1", "dev-1", 150000, 65536, expiresAt, RelayNetworkMode.StoreLan, [Receiver]);
    static StreamingExpectedIdentity Expected(SignedStreamingRecord grant, RelayApprovedDevice? receiver = null) =>
        new("Utility", "op-1", "ap-1", "gen-1", "dev-1", RelayNetworkMode.StoreLan, receiver ?? Receiver, StreamingTransferRecords.Digest(grant.Payload));
    /// <summary>
    /// Every test stages into staged.bin inside its own temporary folder.
    /// </summary>
    StreamingBlockReceiver Open(SignedStreamingRecord grant) => new(PathOf("staged.bin"), grant, Expected(grant), Keys.Verify, _ => default);

    [Fact]
    public async Task SignedBlocksStreamIntoAVerifiedStagingFile()
    {
        var source = WriteFile("s.bin", 150000);
        await using var sender = new StreamingBlockSource(source, Grant(DateTimeOffset.UtcNow.AddHours(1)), Keys.Sign);
        StreamingTransferReceipt receipt;
        await using (var receiver = Open(sender.SignedGrant))
        {
            // The callback forwards each record and its bytes at once, so the receiver writes
            // blocks as the sender produces them.
            var final = await sender.TransmitAsync(new AdaptiveTransferBuffers(65536, 1), (record, bytes, token) => receiver.AcceptBlockAsync(record, bytes, token: token));
            receipt = await receiver.CompleteAsync(final);
        }
        // 150,000 bytes split as 65,536 + 65,536 + 18,928, which gives three blocks.
        Assert.Equal((3, 150000L), (receipt.BlockCount, receipt.Length));
        Assert.Equal((await BlockManifest.CreateAsync(source, 65536)).Sha256, receipt.WholeSha256);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(PathOf("staged.bin")));
    }

    [Theory]
    [InlineData("tampered-bytes", typeof(InvalidDataException))]
    [InlineData("forged-signature", typeof(UnauthorizedAccessException))]
    [InlineData("replayed-record", typeof(UnauthorizedAccessException))]
    [InlineData("skipped-record", typeof(UnauthorizedAccessException))]
    public async Task RecordsOutsideTheSignedChainAreRefused(string fault, Type error)
    {
        await using var sender = new StreamingBlockSource(WriteFile("s.bin", 150000), Grant(DateTimeOffset.UtcNow.AddHours(1)), Keys.Sign);
        var sent = new List<(SignedStreamingRecord Record, byte[] Bytes)>();
        // Capturing every record first lets the test replay the first record, or skip it by
        // offering the second.
        await sender.TransmitAsync(new AdaptiveTransferBuffers(65536), (record, bytes, _) => { sent.Add((record, bytes.ToArray())); return Task.CompletedTask; });
        await using var receiver = Open(sender.SignedGrant);
        var (record, bytes) = sent[fault == "skipped-record" ? 1 : 0];
        // In the replay case the first record is accepted once and then offered again, so one
        // verified block stays counted.
        if (fault == "replayed-record") await receiver.AcceptBlockAsync(record, bytes);
        if (fault == "tampered-bytes") bytes[0] ^= 1;
        // Flipping the first signature byte leaves the block bytes intact, so only signature
        // checking can catch it.
        if (fault == "forged-signature") record = record with { Signature = record.Signature.Select((b, i) => i == 0 ? (byte)(b ^ 1) : b).ToArray() };
        Assert.IsType(error, await Record.ExceptionAsync(() => receiver.AcceptBlockAsync(record, bytes)));
        Assert.Equal(fault == "replayed-record" ? 1 : 0, receiver.VerifiedBlockCount);
    }

    [Fact]
    public async Task ExpiredOrForeignGrantIsRefused()
    {
        var source = WriteFile("s.bin", 150000);
        // A grant that expired one second ago is refused at construction, before anything is sent.
        Assert.Throws<UnauthorizedAccessException>(() => new StreamingBlockSource(source, Grant(DateTimeOffset.UtcNow.AddSeconds(-1)), Keys.Sign));
        await using var sender = new StreamingBlockSource(source, Grant(DateTimeOffset.UtcNow.AddHours(1)), Keys.Sign);
        // The expected identity asks for device dev-9 while the grant approves dev-2, so the
        // receiver refuses to open.
        Assert.Throws<UnauthorizedAccessException>(() => new StreamingBlockReceiver(PathOf("staged.bin"), sender.SignedGrant,
            Expected(sender.SignedGrant, Receiver with { ExistingDeviceId = "dev-9" }), Keys.Verify, _ => default));
    }
}
