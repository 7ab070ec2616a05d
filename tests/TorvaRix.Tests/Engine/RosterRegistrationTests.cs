/*
 * Builds a shared fixture of two loopback servers: a password-protected primary and an
 * unconfigured secondary. The console registers a roster of both through the primary. The tests
 * check that the primary assigned the secondary's id and pin, and that both servers hold the same
 * roster and password. They also check that a published image larger than one chunk reaches the
 * secondary's store and asset directory.
 */
using System.Net;
using TorvaRix.EtcEngine;
using Xunit;

namespace TorvaRix.Tests.Engine;

/// <summary>A primary with a password and a fresh secondary, which the console registers through the primary.</summary>
public sealed class RegisteredPair : IAsyncLifetime
{
    internal LoopbackServer Primary = null!, Secondary = null!;
    internal WireResponse Registration = null!;
    /// <summary>
    /// Its AssetRoot is a temp directory from which the console reads images to upload.
    /// </summary>
    internal readonly LocalClient Console = new(managementPassword: () => "secret") { AssetRoot = EngineTemp.Directory() };

    public async Task InitializeAsync()
    {
        Primary = await LoopbackServer.StartAsync("srv-1", "secret");
        Secondary = await LoopbackServer.StartAsync("srv-2", null);
        var desired = new NetworkSettings { SchemaVersion = 2, LocalSettingsEnabled = true,
            Nodes = [Primary.Node, new ServerNode(null, "새 서버", Secondary.Node.Addresses)] };
        Registration = await Console.RegisterRosterViaPrimaryAsync(Primary.Node, desired, default);
    }

    public Task DisposeAsync() { Primary.Dispose(); Secondary.Dispose(); return Task.CompletedTask; }
}

/// <summary>
/// The class fixture builds one pair for all tests in this class, so they share its servers and
/// registered roster.
/// </summary>
public class RosterRegistrationTests(RegisteredPair pair) : IClassFixture<RegisteredPair>
{
    [Fact]
    public void PrimaryEnrollsTheSecondaryWithItselfFirstAndTheConsolePassword()
    {
        // Targets keep the primary first and carry the id the secondary reported.
        Assert.Equal(["srv-1", "srv-2"], pair.Registration.Network!.Targets.Select(n => n.ServerId));
        Assert.Equal(pair.Secondary.Node.CertificateSha256, pair.Registration.Network.Targets[1].CertificateSha256);
        // Equal roster hashes show the secondary saved the same roster the primary returned.
        Assert.Equal(ServerSync.RosterHash(pair.Registration.Network), ServerSync.RosterHash(NetworkSettings.Load(pair.Secondary.Root)));
        // Verify throws unless the secondary now accepts the console's password.
        new StoreSecurity(pair.Secondary.Security).Verify("secret", "test", IPAddress.Loopback);
    }

    [Fact]
    public async Task PublishedImageReachesTheSecondaryInChunksBySignedSync()
    {
        // Over one 4 MiB chunk, so both the console's upload and the primary's signed push resume at an offset.
        var image = Path.Combine(EngineTemp.Directory(), "logo.png");
        // Byte i holds i modulo 256, for ChunkSize plus 100 bytes in all.
        File.WriteAllBytes(image, [.. Enumerable.Range(0, ImageAssets.ChunkSize + 100).Select(i => (byte)i)]);
        var file = ImageAssets.Describe("DeskTop/Images/Default/logo.png", image);
        // Placing the image under the console's asset root lets the publish find it by its
        // description.
        ImageAssets.AtomicCopy(image, ImageAssets.Installed(pair.Console.AssetRoot!, file));
        // A null expected hash says the file is not yet in the store.
        var request = new ApplyRequest(Guid.NewGuid().ToString("N"), "DeskTop", [file], new() { [file.Path] = null! });
        var network = pair.Registration.Network!;
        var report = await PublishClient.SubmitAsync(pair.Console, network, request, default);
        // Polls every 500 ms up to 60 times, about 30 seconds, until the report is complete.
        for (var wait = 0; !report.Complete && wait < 60; wait++)
        {
            await Task.Delay(500);
            report = (await PublishClient.StatusAsync(pair.Console, network, request.RequestId, "DeskTop", default))!;
        }
        Assert.True(report.Complete, report.Message);
        var replica = await pair.Secondary.Store.ReadAsync("DeskTop", default);
        Assert.Contains(replica.Files, f => f.Path == file.Path && f.Sha256 == file.Sha256);
        // Both the stored setting entry and the image bytes on the secondary are checked.
        Assert.True(ImageAssets.Available(pair.Secondary.Root, file));
    }
}
