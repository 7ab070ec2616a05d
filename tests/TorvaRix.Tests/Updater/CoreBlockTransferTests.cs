/*
 * Checks that a core file received through UtilityTransferClient.ReceiveAsync is written only when
 * the signed plan, the grant state and the block routes all agree with the pinned transfer
 * authority, and that CoreTransferSession.Open refuses a missing or mismatched pin. Receive writes
 * the pin, builds a block manifest and a signed approval plan for the payload, and then answers
 * the client from one in-process handler chosen by request path. A fault name changes exactly one
 * part of those replies. Each test instance works in its own temporary directory, which Dispose
 * removes.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using TorvaRix.EtcAgentUpdater;
using TorvaRix.EtcEngine;
using VELVEVIO.Shared.Updates.Blocks;
using Xunit;
using static TorvaRix.Tests.Reporting.ReplyHandler;

namespace TorvaRix.Tests.Updater;

/// <summary>
/// A core file by signed block transfer (with --transfer-command-id), as CoreTransferSession asks for it: the plan
/// is checked against the pinned transfer authority, the grant state is polled, the blocks are verified and the
/// metrics uploaded. The central service is an in-process handler.
/// </summary>
public class CoreBlockTransferTests : IDisposable
{
    /// <summary>
    /// The plan and state replies echo Command and Reference, so the client's binding checks pass
    /// unless a fault alters them.
    /// </summary>
    const string Command = "ETCC-core-1", Store = "store-1", Node = "server-1", Device = "device-1", Reference = "TA-1";
    static readonly Uri Api = new("https://agent-portal.example/api/v1/etc-agent/");
    /// <summary>
    /// Authority signs the plan and is the pinned key; Other signs under "other-key" and supplies
    /// the wrong fingerprint under "other-fingerprint".
    /// </summary>
    static readonly RSA Authority = Key(), Other = Key();
    readonly string top = TempDirectory();
    /// <summary>
    /// The 300000 bytes split into 65536-byte blocks give five blocks (4 × 65536 = 262144, leaving
    /// 37856 for the last); the byte cast of i * 7 wraps, so the blocks differ in content.
    /// </summary>
    readonly byte[] payload = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
    string Destination => Path.Combine(top, "Updates", "EtcAgent.exe");
    public void Dispose() => Directory.Delete(top, true);

    static RSA Key()
    {
        // Under Mono the program's module initializer puts the BouncyCastle RSA behind RSA.Create(), for PSS.
        System.Runtime.CompilerServices.RuntimeHelpers.RunModuleConstructor(typeof(UtilityTransferClient).Module.ModuleHandle);
        var key = RSA.Create(); key.KeySize = 2048; return key;
    }

    /// <summary>
    /// Writes key id "k1", the key as PEM and a SHA-256 of the fingerprint key's
    /// SubjectPublicKeyInfo. Passing another fingerprint key makes that hash disagree with the PEM,
    /// and a "k2" reference disagrees with the "k1" id; both are expected to give
    /// "transfer-trust-pin-invalid".
    /// </summary>
    string Pin(RSA key, string reference = "etc-transfer-authority/k1", RSA? fingerprint = null)
    {
        var path = Path.Combine(top, "transfer-authority-pin.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new UtilityTransferTrust("k1",
            "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) + "\n-----END PUBLIC KEY-----",
            Sha256((fingerprint ?? key).ExportSubjectPublicKeyInfo()), reference)));
        return path;
    }

    async Task<string> Receive(string fault)
    {
        // Reads the pin back the way the client would, so the plan reply can quote its key id, key
        // hash and configuration reference.
        var trust = UtilityTransferClient.LoadConfiguredTrust(Pin(Authority))!;
        File.WriteAllBytes(Path.Combine(top, "source"), payload);
        // The serialized bytes are kept and reused, because Sha256(manifest) in the approval and
        // the base64 manifest in the plan reply must describe the same bytes.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(await BlockManifest.CreateAsync(Path.Combine(top, "source"), 65536), Web);
        var blocks = JsonSerializer.Deserialize<BlockManifest>(manifest, Web)!.Blocks;
        var attempt = Guid.NewGuid().ToString("N");
        // The approval window opens a minute in the past and closes 30 minutes ahead; the plan and
        // state replies quote the same expiry.
        DateTimeOffset now = DateTimeOffset.UtcNow, expires = now.AddMinutes(30);
        var approval = JsonSerializer.SerializeToUtf8Bytes(new RelayApprovalPlan(1, "Utility", Command, Reference, Sha256(payload), Sha256(manifest),
            now.AddMinutes(-1), expires, RelayNetworkMode.StoreLan, [new(Store, Node, Device)]), Web);
        // Under "other-key" the plan still names Authority's key id and hash, so only the
        // signature check can catch it.
        var signature = (fault == "other-key" ? Other : Authority).SignData(RelayApprovalVerifier.SignatureInput(approval), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        // The trailing slash makes "blocks/N" resolve below the grant path instead of replacing
        // its last segment.
        var grant = new Uri(Api, "commands/" + Command + "/transfer-grants/" + Reference + "/");
        // "other-host" keeps the grant path but moves block URLs to another host.
        var origin = fault == "other-host" ? new Uri("https://mirror.example" + grant.AbsolutePath) : grant;
        using var transport = UtilityBlockTransport.Fixture(new Reporting.ReplyHandler((request, body) =>
        {
            // Requests are told apart by path: plan, state, blocks, and anything else is taken as
            // a metrics upload.
            var path = request.RequestUri!.AbsolutePath;
            if (path.EndsWith("/transfer-plan"))
                return Json(new UtilityTransferPlanResponse(1, Command, Reference, fault == "other-attempt" ? Guid.NewGuid().ToString("N") : attempt,
                    Convert.ToBase64String(manifest), Convert.ToBase64String(approval), Convert.ToBase64String(signature), trust.KeyId, "RSA-PSS-SHA256",
                    trust.PublicKeySha256, blocks.Select(b => new Uri(origin, "blocks/" + b.Index).AbsoluteUri).ToArray(), 1, expires.ToString("o"), trust.ConfigurationReference));
            // "inactive" clears the active flag; "clock-skew" reports a server time five minutes
            // ahead.
            if (path.EndsWith("/state"))
                return Json(new UtilityTransferState(1, Command, Reference, attempt, 1, fault != "inactive", "approved",
                    DateTimeOffset.UtcNow.AddMinutes(fault == "clock-skew" ? 5 : 0).ToString("o"), expires.ToString("o")));
            // The block index is the last URI segment; Take(65536) yields the shorter final block
            // from its offset.
            if (path.Contains("/blocks/"))
                return new(HttpStatusCode.OK) { Content = new ByteArrayContent(payload.Skip((int)blocks[int.Parse(request.RequestUri.Segments.Last())].Offset).Take(65536).ToArray()) };
            // Every uploaded sample is echoed back as accepted by its id and payload hash, which
            // produces the ack files counted in the success test.
            var samples = JsonDocument.Parse(body).RootElement.GetProperty("samples").EnumerateArray();
            return Json(new { accepted = samples.Select(s => new { sampleId = s.GetProperty("sampleId").GetString(), payloadSha256 = s.GetProperty("payloadSha256").GetString() }) });
        }));
        return await UtilityTransferClient.ReceiveAsync(transport, Api, Command, new UtilityTransferPlanRequest(1, attempt, "EtcAgent.exe", Node, "1.1.9.0", Sha256(payload)),
            Store, Device, trust, Destination, Path.Combine(top, "transfer-logs"));
    }

    [Fact]
    public async Task CoreFileArrivesBlockByBlockUnderThePinnedAuthorityAndItsMetricsAreAcked()
    {
        // ReceiveAsync returns the received file's SHA-256, expected to match the payload's.
        Assert.Equal(Sha256(payload), await Receive("none"));
        Assert.Equal(payload, File.ReadAllBytes(Destination));
        // One segment per stored block and one for the verified file, each acknowledged by the central service.
        Assert.Equal(6, Directory.GetFiles(Path.Combine(top, "transfer-logs"), "*.acks.jsonl", SearchOption.AllDirectories).Length);
    }

    [Theory]
    [InlineData("other-key", "relay-approval-signature-rejected")]
    [InlineData("other-attempt", "transfer-plan-binding-invalid")]
    [InlineData("clock-skew", "transfer-state-binding-invalid")]
    [InlineData("inactive", "current-approval-unconfirmed")]
    [InlineData("other-host", "approved-origin-required")]
    public async Task PlanStateOrBlockRouteOutsideThePinnedGrantIsRefusedAndNothingIsWritten(string fault, string reason)
    {
        // Each fault must fail with exactly its reason as the exception message.
        Assert.Equal(reason, (await Assert.ThrowsAnyAsync<Exception>(() => Receive(fault))).Message);
        // Nothing may reach the destination when any check fails.
        Assert.False(File.Exists(Destination));
    }

    [Theory]
    [InlineData("missing", "transfer-independent-pin-required")]
    [InlineData("other-fingerprint", "transfer-trust-pin-invalid")]
    [InlineData("other-reference", "transfer-trust-pin-invalid")]
    public void SessionOpensOnlyUnderAPinOfItsOwnKey(string fault, string reason)
    {
        // "missing" writes no pin file at all, so Open finds no pin in top.
        if (fault != "missing") Pin(Authority, fault == "other-reference" ? "etc-transfer-authority/k2" : "etc-transfer-authority/k1", fault == "other-fingerprint" ? Other : null);
        Assert.Equal(reason, Assert.ThrowsAny<Exception>(() => CoreTransferSession.Open(Command, top)).Message);
    }
}
