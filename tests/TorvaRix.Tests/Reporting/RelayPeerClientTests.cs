/*
 * Tests RelayPeerClient.ReadAsync against a loopback TLS peer that plays scripted HTTP replies.
 * Serve accepts one connection per queued reply, reads the request head up to the blank line, and
 * writes the reply. In one row the peer answers 425 with Retry-After 0 and then sends the whole
 * block. In another it sends a body shorter than its Content-Length. In the third it keeps the
 * good replies while the source node pins another certificate. A block comes back only when the
 * whole body arrives from a peer matching the pin; otherwise the read throws the row's exception
 * type.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TorvaRix.EtcEngine;
using VELVEVIO.Shared.Updates.Blocks;
using Xunit;

namespace TorvaRix.Tests.Reporting;

public class RelayPeerClientTests
{
    // A self-signed test certificate (CN=relay.test, password "relay"), used as both the source and the recipient key.
    const string Pfx = "MIIJUQIBAzCCCRcGCSqGSIb3DQEHAaCCCQgEggkEMIIJADCCA7cGCSqGSIb3DQEHBqCCA6gwggOkAgEAMIIDnQYJKoZIhvcNAQcBMBwGCiqGSIb3DQEMAQMwDgQIxKJkRV6YIQMCAggAgIIDcAsaXxMgaUCp35MpGpXQHKvJDhkP+ujQZSDXlsZXtX1BYVBcCbIrYZiCskPul6OvxV9MZ1Sna2MtwXZzqlIlKQqzMZAmL6DebXgSn0LJThqKnNYkUhIZim6ZcFehX3jjmkaesS/oUKbVdhCn3+QwzPOGzCAAvqAwfWE4mftNxVpbVySg5tnDpvE3KSGOaQEBikton+GtVByKwxVoVQvMQH9qhwuS2BeYs/uvIpIyPoikR1JOJ0FVhgjxOJzlVI8k3UW9C2BDkwfIhaANFQiPTfNKDi7tNtxjL4ijKJOwvAqEVQTWTxysiioDljYz90Yis3lZ4rcmaNPer84KjtmXmPxb5vhirua1kUHBGPANrAFEgqECd/LGmfs/nJRIJOda/fp8bVPU84fEC63Y+saoz0JyDi/9YW/W15l63dbzjPk5tmfEN+znf/YVB0Jgl+Pw2lkrUQBRdhYt5tdY9ZrvNE51ax+AMoVvzOgi3vZILwrHIDtep97sxXgW4mCXQ+x4YbpQ0v5yoKKrMv8hd3L5dfIiOchqJjszEP+fFdyjxRv/IJOVPco7D6+nU91rayp3+ywzksSWn7q3oU5l2VNL2js5az/6yIEY5MpLLsCTwRbeOE75Ref6uF5Zmy9+4CohwZN0M7NeEa9gczbsuCsZds0k4nir/M4x+KsMJWpe3HndpEnKSpnKJYTFZh0Xxrm8Q5JcECiKfEF9qpjhcvjhXUNA8ouewX1DQt8zzga4tUyqfvSmiTpMo6rnr6M+uZ1rnJ5xPQfx9KltsF2Qcr74wihWFmUPSWZhscrCr+3UPSxQNCVhMidbk58DEF7bxe4VRnNZV4kufPAO06KywigxLm9lwLNwD2clTkdmKigh1HKksJhgJ8gPapgxmGq8kaQzSay7mVU48CJy1YqY3J7iqLzM4q73wsHQZ8i2MMxmgPtWuegDwouo2UQvpvkiDACDjpGtBpbWFCJ5Fohp7zD21hrxCeCaPD3dhZzFTQ5zoAOMcLQuYUHPzlB8G4lVCr53fIVgRsnlYhruC0phiruhSDVuSUDo9FK5DzbujLIlVX8bX9K0SkMykO9kp56YwZfB7F/rCnM34zanXEL+kAUfNGqRXu53qzc7ywuxu8z0Lzi0ROlW8XbfsS0wDF+d0IWX/V6AgKnB3uOP7ducHKRCXEEwggVBBgkqhkiG9w0BBwGgggUyBIIFLjCCBSowggUmBgsqhkiG9w0BDAoBAqCCBO4wggTqMBwGCiqGSIb3DQEMAQMwDgQIwuG9F6r4iUACAggABIIEyAU/Ay//PExzk4z3ZRnPYFbmKu/Uj6etTLq8UqBSoH8VjfvHkGeLnP9TC1RTpg2OgZTXVpzRZgPoUfZHeJnBm72FPcxmsoqJvBQApge3bDm8R7pYso1T7olqrqUF72RJrN2Dn/TXE2J0IVDQehN6PZLLtvkBhzj1Mjhv7YV7RIblxrSAGER09brrp/zq/zlEXJBQ7AHEKERNU84/So8p6jVqf5c507DLDKBNZAeWK0MCP6JNKsei3w+Kd4H72nME+RB9LATsJcZU047c4e7vMxWoi5f3y2nLRfWEMINYS4zdnr2Ooi232f1cyoe51VN+LJCeiIDSwyEOZbswa5bUUP9LjhmNUCwQQTIAmAmQF+b/ZlWlCO7+NaaDh+B5YtcLaLvb1xSKoTr5DRTJTFscY46qTrM2EAKrD0H7nXxQi9Ocr7/s7Rr1KsKHXCAf/k8ZrYwPqvmSk3Lq8eX2r5cbTBzl6sT3BANvJiVJiAIS48XaPlFse4Br7WTzc+QEWtbAccOxv4x3QQHXJXQgScqT/xNFkGIkQnZuz9ULzh2tFJE1cf9aOskHt5KZ2GJk1/Sm01c7l6rofYre7oYrhsVyEHd27Gih462aZ8ZMzZFAfta8rs8c5Z+wfZuy/oBmbhKMONz7f+P5G10AeRu1jeCcQUGa9incZvQlV7yplTNJBLcTPeVwP9t+xQHHZej0ewnbTNQHZnaVfR7ikzVQZsdAk64IOnbWVaeL+dAHzYvOtpmUjg3nSW2g8PrgVaUszXTnF449w+6UPCFzNiV5fU4DsIVngIm/0NWexx1fGE8ao9inpSfD5axjytlMwvKneDv8Feov/JVptp4w1TTsWycFIuzYhk9sfWk+vmXRhevQz2Zhv3RSBW3MgmJXv8Xu3d6CVVXeb4yfqRt6ssB4hi1mP0+Yg5+SwPor4FXdKnj003/stAu3ZGFxCx99Ej25c81aGX00OBeOreT+T25fIB9EgbRTHSB/AE6pBOdlNi/QRtX+SDZYcjrKNDihEdZfkr8nPg4cjc7JrBo+ohrbWdmEgYkcIkPnzWD6p69gtWLoruhOL1GBC/UQgLMsHcHIeGt4Dt/M9SFWsyrandXRL2P6dZaIHZLUGPjQ5+R4usIcUMDvzd1mq8ezjfsyg3QjFDFXUTbbSoZDLixsGLPEbg+blsuNhDqLpfVHNMV0kH657wEuVHfOdTHOKFzT40dZEm+agEAqljC+uQglPhYFwQaFcpCO5U77z/DLyMsnnMMe2vXWdJvu+UWKJpY1Kf8H38rIVV1Dljq2IH6/wyKoCkiuOYwh3cjZ1OUBzh2ucaGL+WAwN1TIopDC02wb2Y2GARVAvAO4Tx3J1xJ/gpe+hrf611FK2w9FwGp3oxC7SyYQfBl1TYkmyQoQ8NHvtB3ErvVMIDiVDt9jWXO7qjch2UyklwTl/Yfxfduud/059CA81NkgzsMgYYrkSlt8Fc8iT56TwuHG8zORI9/+FJ53a+2htsunH51Am5kUrztTZQpGeUhpOgMWaKOlSG0iaNt7S0U27PUI3a40P5Ci1q0F9xFWxmmNzwjGffFay9ZfoykjVyK9Vs5Ecbn6jtP14s6TbRRG77cm4k5OcmQ4PKvbk0jtRA56khdXNnGvkTElMCMGCSqGSIb3DQEJFTEWBBSYCMuC1u1SRHnhlOwwPxV/80z9zDAxMCEwCQYFKw4DAhoFAAQUDzyAwoTkWD/3RpTohwJ6huqYZkIECAFFqxBKOMx+AgIIAA==";
    /// <summary>
    /// The block the peer serves; the manifest below describes it as one descriptor covering all
    /// its bytes.
    /// </summary>
    static readonly byte[] Block = Encoding.ASCII.GetBytes("ordered relay block");

    /// <summary>
    /// Builds a raw HTTP/1.1 response whose Content-Length is given apart from the body, so a reply
    /// can declare more bytes than it carries. Connection: close tells the client the connection
    /// ends after this reply.
    /// </summary>
    static byte[] Reply(int status, int length, byte[] body, string extra = "") =>
        [.. Encoding.ASCII.GetBytes($"HTTP/1.1 {status} X\r\nContent-Length: {length}\r\nConnection: close\r\n{extra}\r\n"), .. body];

    /// <summary>A loopback TLS peer answering each connection with the next scripted reply.</summary>
    static async Task Serve(TcpListener listener, X509Certificate2 certificate, Queue<byte[]> replies)
    {
        // Loops while replies remain. An IOException or AuthenticationException clears the queue
        // and ends the loop, so a failed handshake or a dropped connection stops the peer instead
        // of leaving it waiting for another client.
        while (replies.Count > 0)
            try
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var tls = new SslStream(client.GetStream());
                // Server-side TLS 1.2 with the test certificate, no client certificate and no
                // revocation check.
                await tls.AuthenticateAsServerAsync(certificate, false, SslProtocols.Tls12, false);
                var seen = new List<byte>(); var one = new byte[1];
                while (!(seen.Count > 4 && seen.Skip(seen.Count - 4).SequenceEqual<byte>([13, 10, 13, 10])) && await tls.ReadAsync(one, 0, 1) == 1) seen.Add(one[0]);
                var reply = replies.Dequeue();
                await tls.WriteAsync(reply, 0, reply.Length); await tls.FlushAsync();
            }
            catch (IOException) { replies.Clear(); }
            catch (AuthenticationException) { replies.Clear(); }
    }

    /// <summary>
    /// Each row pairs a peer behaviour with the exception type ReadAsync must throw, or null when
    /// the block must be returned.
    /// </summary>
    public static TheoryData<string, Type?> Peers => new()
    {
        { "ready-after-425", null },
        { "body-cut-short", typeof(RelayPeerInterruptedException) },
        { "source-pin-differs", typeof(UnauthorizedAccessException) },
    };

    [Theory]
    [MemberData(nameof(Peers))]
    public async Task PeerBlockIsTakenOnlyWhole(string peer, Type? refusal)
    {
        // The same certificate serves the peer's TLS and is passed to ReadAsync.
        using var certificate = new X509Certificate2(Convert.FromBase64String(Pfx), "relay", X509KeyStorageFlags.Exportable);
        // Port 0 takes any free loopback port, which is read back below for the source URL.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        try
        {
            // The cut-short row queues a single reply that declares the full length but carries
            // only five bytes. The other rows queue a 425 with Retry-After 0 first, so the client
            // must connect again to get the block.
            var replies = new Queue<byte[]>(peer == "body-cut-short" ? [Reply(200, Block.Length, Block.Take(5).ToArray())] : [Reply(425, 0, [], "Retry-After: 0\r\n"), Reply(200, Block.Length, Block)]);
            // The peer runs in the background without being awaited. The finally block stops the
            // listener, which ends a pending accept.
            _ = Serve(listener, certificate, replies);
            var pin = LocalTls.Fingerprint(certificate)!;
            var url = "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            // The source node carries the peer's URL. In the source-pin-differs row its pin is not
            // the certificate's fingerprint, so the read is refused as unauthorized.
            var source = new RelayNode("org-1", "srv-1", "dev-1", "cmd-1", Guid.NewGuid().ToString("N"), url, peer == "source-pin-differs" ? new string('0', 64) : pin);
            var recipient = new RelayNode("org-1", "srv-2", "dev-2", "cmd-2", Guid.NewGuid().ToString("N"), "https://relay.test/api/v1/etc-relay/", pin);
            var now = DateTimeOffset.UtcNow;
            // The envelope is valid for thirty seconds from now. It has the source and recipient
            // as its two nodes and carries the recipient's transfer attempt id.
            var envelope = new RelayEnvelope(1, OrderedRelayContract.Protocol, "Utility", Guid.NewGuid().ToString("N"), 1, [source, recipient], "store-lan", "nearest-preceding", source, "grant-1", recipient, "approval-1", "PKG", "MAN", "", 1, [], now.ToString("O"), now.AddSeconds(30).ToString("O"), "key-1", "cmd-2", recipient.TransferAttemptId);
            // The single descriptor covers the whole block with its hash; the read below asks for
            // index 0.
            var manifest = new BlockManifest(Block.Length, 65536, OrderedRelayContract.Hash(Block), [new BlockDescriptor(0, 0, Block.Length, OrderedRelayContract.Hash(Block))]);
            var verified = new VerifiedRelay(new RelaySignedEnvelope("e30=", "AA==", "key-1", "RSA-PSS-SHA256", "PK"), envelope, manifest, "ENVELOPE");

            var read = () => RelayPeerClient.ReadAsync(verified, 0, certificate, _ => Task.FromResult(true), CancellationToken.None);

            // Without a refusal, the returned bytes must equal the whole block; otherwise the
            // exact exception type is checked.
            if (refusal is null) Assert.Equal(Block, await read());
            else Assert.IsType(refusal, await Record.ExceptionAsync(read));
        }
        finally { listener.Stop(); }
    }
}
