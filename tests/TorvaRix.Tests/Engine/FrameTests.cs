/*
 * Tests the length-prefixed frame codec on a memory stream. A written request reads back equal
 * even when its four-byte header was read first and handed back as a prefix. A length of zero, or
 * one past the size bound, is refused after only the header is read.
 */
using TorvaRix.EtcEngine;
using Xunit;

namespace TorvaRix.Tests.Engine;

public class FrameTests
{
    [Fact]
    public async Task FrameRoundTripsWhenTheServerHasReadItsLengthFirst()
    {
        using var stream = new MemoryStream();
        var sent = new WireRequest("publish-status", "DeskTop", null, "0123") { PackageOffset = 7 };
        await Frame.WriteAsync(stream, sent, default);
        stream.Position = 0;
        var first = new byte[4];
        Assert.Equal(4, stream.Read(first, 0, 4));
        // The length header must not read as ASCII "GET ", which keeps a frame distinguishable
        // from text that starts that way.
        Assert.NotEqual("GET "u8.ToArray(), first);
        // The prefix argument supplies the header bytes already taken from the stream, so
        // ReadAsync does not expect them again.
        Assert.Equal(sent, await Frame.ReadAsync<WireRequest>(stream, default, prefix: first));
    }

    [Theory]
    [InlineData(new byte[] { 0x06, 0x00, 0x00, 0x01 })]   // one byte over 96 MiB
    [InlineData(new byte[] { 0x00, 0x00, 0x00, 0x00 })]
    public async Task FrameOutsideTheSizeBoundIsRefusedBeforeItsBodyIsRead(byte[] header)
    {
        using var stream = new MemoryStream([.. header, .. new byte[16]]);
        await Assert.ThrowsAsync<InvalidDataException>(() => Frame.ReadAsync<WireRequest>(stream, default));
        // Position 4 shows only the header was consumed and the 16 body bytes stay unread.
        Assert.Equal(4, stream.Position);
    }
}
