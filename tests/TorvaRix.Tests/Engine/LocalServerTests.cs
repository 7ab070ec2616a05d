using System.Net;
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
        var console = new LocalClient(managementPassword: () => "secret", approveFirstConnection: (_, fingerprint) => (approved = fingerprint) is not null);
        var identified = await console.SendNodeAsync(server.Node with { ServerId = null, CertificateSha256 = null }, new WireRequest("identity"));
        Assert.Equal((server.Node.ServerId, server.Node.CertificateSha256), (identified.Node.ServerId, approved));
        Assert.True((await console.SendNodeAsync(identified.Node, new WireRequest("login"))).Response.Success);

        var guessing = new LocalClient(managementPassword: () => "guess");
        await Assert.ThrowsAsync<RemoteRequestException>(() => guessing.SendNodeAsync(server.Node, new WireRequest("login")));
        var stranger = server.Node with { CertificateSha256 = new string('B', 64) };   // the pin is not this server's key
        await Assert.ThrowsAsync<RemoteRequestException>(() => console.SendNodeAsync(stranger, new WireRequest("login")));
    }

    [Fact]
    public async Task TheConsolesDefaultExecutionSettingsAreSaved()
    {
        using var server = await LoopbackServer.StartAsync("srv-1", "secret");
        var settings = UtilityCatalog.DefaultExecutionSettings("all");
        // Read before the first save: the file is missing, so its expected hash is null.
        var request = new ApplyRequest(Guid.NewGuid().ToString("N"), "all", [settings], new() { [settings.Path] = null! });
        var saved = await new LocalClient(managementPassword: () => "secret").SendNodeAsync(server.Node, new WireRequest("apply", Apply: request));
        Assert.Equal("saved", saved.Response.Result!.Status);
    }

    [Fact]
    public void ServerNeverCreatesItsCertificateWithoutAllowCreate()
        => Assert.Throws<FileNotFoundException>(() => LocalTls.LoadOrCreate(EngineTemp.Directory(), allowCreate: false));

    [Fact]
    public async Task BrokerCarriesAnEditorsRequestsUnderItsLoginWithoutHandingOutThePassword()
    {
        using var server = await LoopbackServer.StartAsync("srv-1", "secret");
        using var access = new ConsoleAccess(new ManagementBroker.BrokerClient(new ConsoleAccess("secret")));
        Assert.Throws<UnauthorizedAccessException>(() => access.Password);
        var snapshot = await access.Client().SendNodeAsync(server.Node, new WireRequest("snapshot", "IconArrange"));
        Assert.NotNull(snapshot.Response.Snapshot);
        access.Logout();
        Assert.False(access.IsValid);
    }
}
