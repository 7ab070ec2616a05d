/*
 * Tests that ApplyOutbox keeps an unacknowledged apply on disk across new instances over the same
 * folder and retries it under its original request id. The fake transport answers unreachable,
 * then conflict, then saved.
 */
using TorvaRix.EtcEngine;
using Xunit;

namespace TorvaRix.Tests.Engine;

public class ApplyOutboxTests
{
    [Fact]
    public async Task UnacknowledgedApplySurvivesARestartAndIsRetriedUnderItsRequestId()
    {
        var directory = EngineTemp.Directory();
        var node = new ServerNode("srv-1", "Main", [new ConnectionAddress("127.0.0.1")], null, new string('A', 64));
        var network = new NetworkSettings { Nodes = [node] };
        var baseline = new ServerResult(node.Key, true, "", new Snapshot([], [], ""), node);
        var sent = new List<string>();
        var replies = new Queue<string?>([null, "conflict", "saved"]);   // null: the server is unreachable
        var client = new LocalClient((_, request, _) =>
        {
            sent.Add(request.Apply!.RequestId);
            // A null reply throws IOException, which the client sees as an unreachable server.
            var status = replies.Dequeue() ?? throw new IOException("unreachable");
            return Task.FromResult(new WireResponse(true, null, null, new ApplyResult(request.Apply.RequestId, status, status),
                null, new PeerIdentity("srv-1", "Main", [])));
        });

        var failed = await client.ApplyAllAsync(network, "DeskTop", [], [baseline], null, default, new ApplyOutbox(directory));
        Assert.False(failed.Single().Success);
        // A new outbox on the same folder stands in for a restart and must find the failed apply.
        var restarted = new ApplyOutbox(directory);
        Assert.False((await restarted.RetryAsync(client, network, null, default)).Single().Success);
        Assert.Single(restarted.Read());                     // a conflict is kept, not dropped
        Assert.True((await restarted.RetryAsync(client, network, null, default)).Single().Success);
        Assert.Empty(new ApplyOutbox(directory).Read());
        Assert.Single(sent.Distinct());
        // Every attempt sends the same request id, three times in all.
        Assert.Equal(3, sent.Count);
    }
}
