/*
 * Tests that ServerSync keeps a publish request's report across a restart. A request is queued and
 * cancelled, and another is queued after it. A new ServerSync on the same directories then replays
 * the first report when that id is sent again. Status lookups are tied to the request's scope, and
 * reusing an id with other content is refused.
 */
using System.Text;
using TorvaRix.EtcEngine;
using Xunit;

namespace TorvaRix.Tests.Engine;

public class SyncHistoryTests
{
    /// <summary>
    /// Builds a one-file publish for the given id, whose null expected hash treats the file as new.
    /// </summary>
    static ApplyRequest Publish(string id, string content)
    {
        var file = new SettingFile("IconArrange/Icons/shop.url", Convert.ToBase64String(Encoding.UTF8.GetBytes(content)),
            EngineJson.Hash(Encoding.UTF8.GetBytes(content)));
        return new ApplyRequest(id, "IconArrange", [file], new() { ["IconArrange/Icons/shop.url"] = null! });
    }

    [Fact]
    public async Task RepeatedPublishRequestIdReplaysItsArchivedReportAfterARestart()
    {
        var root = EngineTemp.Directory();
        var roster = new NetworkSettings { Nodes = [new ServerNode("srv-1", "Main", [new ConnectionAddress("127.0.0.1")], null, new string('A', 64))] };
        roster.Save(root);
        var store = new SettingsStore(root, Path.Combine(root, "operations"));
        var syncDirectory = Path.Combine(root, "sync");
        // The client's delegate always throws, so no peer is ever reached.
        var client = new LocalClient((_, _, _) => throw new IOException("no peers in this test"));
        var sync = new ServerSync(root, syncDirectory, "srv-1", store, client);
        var first = Publish(Guid.NewGuid().ToString("N"), "[InternetShortcut]\nURL=https://a.test/");
        var hash = ServerSync.RosterHash(roster);

        Assert.Equal("pending", (await sync.EnqueueAsync(first, hash, default)).State);
        Assert.Equal("cancelled", (await sync.CancelAsync(first.RequestId, default))!.State);
        // A later request follows the cancelled one, so the cancelled one is no longer the latest.
        await sync.EnqueueAsync(Publish(Guid.NewGuid().ToString("N"), "[InternetShortcut]\nURL=https://b.test/"), hash, default);

        // A second instance over the same root and sync directory acts as a restart.
        var restarted = new ServerSync(root, syncDirectory, "srv-1", store, client);
        var replayed = await restarted.EnqueueAsync(first, hash, default);
        // The replayed report's Revision is the request id, and its state is still cancelled.
        Assert.Equal((first.RequestId, "cancelled"), (replayed.Revision, replayed.State));
        Assert.Equal("cancelled", (await restarted.StatusAsync(first.RequestId, "IconArrange", default))!.State);
        // Asking under another scope is refused.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => restarted.StatusAsync(first.RequestId, "DeskTop", default));
        // The same id with different content is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => restarted.EnqueueAsync(Publish(first.RequestId, "changed"), hash, default));
    }
}
