/*
 * Runs a loopback server and drives it with the console client. The first test connects with no
 * known id or pin, approves the certificate fingerprint on first contact, and logs in with the
 * learned node. It then checks that a wrong password or a foreign pin is refused. The second saves
 * default execution settings and shows that a later save keeps a stored section the snapshot never
 * carried. The third shows the server certificate is created only with allowCreate. The fourth
 * shows a broker-backed access withholds the password yet still carries requests until logout.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using TorvaRix.EtcEngine;
using Xunit;

namespace TorvaRix.Tests.Engine;

public class LocalServerTests
{
    [Fact]
    public async Task ConsoleLoginGoesOverPinnedTlsAndAWrongPasswordIsRefused()
    {
        using var server = await LoopbackServer.StartAsync("srv-1", "secret");
        string? approved = null;
        // The approval callback stores the offered fingerprint and accepts whenever one is
        // offered.
        var console = new LocalClient(managementPassword: () => "secret", approveFirstConnection: (_, fingerprint) => (approved = fingerprint) is not null);
        // With ServerId and CertificateSha256 cleared, the client must learn both, and the
        // returned node carries them for later calls.
        var identified = await console.SendNodeAsync(server.Node with { ServerId = null, CertificateSha256 = null }, new WireRequest("identity"));
        Assert.Equal((server.Node.ServerId, server.Node.CertificateSha256), (identified.Node.ServerId, approved));
        Assert.True((await console.SendNodeAsync(identified.Node, new WireRequest("login"))).Response.Success);

        var guessing = new LocalClient(managementPassword: () => "guess");
        // A wrong password fails at login as a remote request error, not a local one.
        await Assert.ThrowsAsync<RemoteRequestException>(() => guessing.SendNodeAsync(server.Node, new WireRequest("login")));
        var stranger = server.Node with { CertificateSha256 = new string('B', 64) };   // the pin is not this server's key
        // Even with the right password, a pin mismatch stops the request.
        await Assert.ThrowsAsync<RemoteRequestException>(() => console.SendNodeAsync(stranger, new WireRequest("login")));
    }

    [Fact]
    public async Task TheConsolesDefaultExecutionSettingsAreSaved()
    {
        using var server = await LoopbackServer.StartAsync("srv-1", "secret");
        var settings = UtilityCatalog.DefaultExecutionSettings("all");
        // Read before the first save: the file is missing, so its expected hash is null.
        var request = new ApplyRequest(Guid.NewGuid().ToString("N"), "all", [settings], new() { [settings.Path] = null! });
        var client = new LocalClient(managementPassword: () => "secret");
        // The apply response reports its outcome in Result.Status.
        var saved = await client.SendNodeAsync(server.Node, new WireRequest("apply", Apply: request));
        Assert.Equal("saved", saved.Response.Result!.Status);

        // A later change saved for the whole store keeps the stored sections that no console is sent.
        var stored = Path.Combine(server.Root, "Settings", "Controller", "published-config.json");
        // Adds an assets section straight into the stored file, outside any console request.
        var document = JsonNode.Parse(File.ReadAllBytes(stored))!;
        document["assets"] = new JsonArray("logo.png");
        File.WriteAllText(stored, document.ToJsonString());
        // The snapshot gives the file's bytes in base64 and its current hash, and the next apply
        // sends that hash as the expected one.
        var shown = (await client.SendNodeAsync(server.Node, new WireRequest("snapshot", "all"))).Response.Snapshot!.Files.Single(f => f.Path == settings.Path);
        var edited = JsonNode.Parse(Convert.FromBase64String(shown.ContentBase64))!;
        edited["utilities"]![0]!["retries"] = 2;
        var bytes = Encoding.UTF8.GetBytes(edited.ToJsonString());
        // The new SettingFile carries the edited bytes and their EngineJson.Hash, paired with the
        // hash the snapshot showed.
        var change = new ApplyRequest(Guid.NewGuid().ToString("N"), "all", [new SettingFile(settings.Path, Convert.ToBase64String(bytes), EngineJson.Hash(bytes))], new() { [settings.Path] = shown.Sha256 });
        Assert.Equal("saved", (await client.SendNodeAsync(server.Node, new WireRequest("apply", Apply: change))).Response.Result!.Status);
        // The assets entry added directly to the file survives the console's save.
        Assert.Equal("logo.png", JsonNode.Parse(File.ReadAllBytes(stored))!["assets"]![0]!.GetValue<string>());
    }

    [Fact]
    public void ServerNeverCreatesItsCertificateWithoutAllowCreate()
        => Assert.Throws<FileNotFoundException>(() => LocalTls.LoadOrCreate(EngineTemp.Directory(), allowCreate: false));

    [Fact]
    public async Task BrokerCarriesAnEditorsRequestsUnderItsLoginWithoutHandingOutThePassword()
    {
        using var server = await LoopbackServer.StartAsync("srv-1", "secret");
        // The outer access reaches the server through a broker that holds an inner access with the
        // password, so reading Password on the outer one throws.
        using var access = new ConsoleAccess(new ManagementBroker.BrokerClient(new ConsoleAccess("secret")));
        Assert.Throws<UnauthorizedAccessException>(() => access.Password);
        var snapshot = await access.Client().SendNodeAsync(server.Node, new WireRequest("snapshot", "IconArrange"));
        Assert.NotNull(snapshot.Response.Snapshot);
        // After Logout the access reports itself invalid.
        access.Logout();
        Assert.False(access.IsValid);
    }
}
