/*
 * Tests how UpdateObservationReporting.FlushAsync posts stored observation events and records the
 * result on disk. Each test enqueues one failed event bound to an actor device, serves acks
 * through ReplyHandler, and then flushes twice as device-1. An acknowledged event leaves a
 * .json.ack file and is not posted again. An event is held with a .json.retry file counting
 * attempts when the server fails, when the ack hash is wrong, or when the event is bound to
 * another device.
 */
using System.Net;
using System.Text.Json;
using TorvaRix.EtcEngine;
using Xunit;

namespace TorvaRix.Tests.Reporting;

public class ObservationOutboxFlushTests
{
    static readonly Uri Api = new("https://agent-api.test");

    /// <summary>
    /// Writes one event under the given actor into a fresh outbox folder, so each test sees only
    /// its own event.
    /// </summary>
    static (string Directory, UpdateObservation Event) Outbox(string actor)
    {
        var directory = ReplyHandler.TempDirectory();
        var value = new UpdateObservation(1, Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), 0, "report", "failed", "unknown", "unknown", "network-unavailable", DateTimeOffset.UtcNow);
        UpdateObservationReporting.Enqueue(value, directory, _ => { }, actor);
        return (directory, value);
    }

    /// <summary>
    /// The ack names the event and operation ids. With rightHash false it carries the hash of one
    /// unrelated byte instead of the posted body. The status sets the HTTP code even when the body
    /// is an ack.
    /// </summary>
    static ReplyHandler Server(UpdateObservation value, HttpStatusCode status, bool rightHash) => new((request, body) =>
        ReplyHandler.Json(new UpdateObservationAck(1, true, value.EventId, value.OperationId, "device-1", rightHash ? ReplyHandler.Sha256(body) : ReplyHandler.Sha256([1]), DateTimeOffset.UtcNow), status));

    [Fact]
    public async Task StoredEventIsPostedOnceAndItsAckKept()
    {
        var (directory, value) = Outbox("device-1");
        var server = Server(value, HttpStatusCode.OK, rightHash: true);
        using var transport = UtilityBlockTransport.Fixture(server);

        var first = await UpdateObservationReporting.FlushAsync(transport, Api, "device-1", directory, CancellationToken.None);
        var second = await UpdateObservationReporting.FlushAsync(transport, Api, "device-1", directory, CancellationToken.None);

        Assert.Equal((1, 0), (first.Acknowledged, first.Held));
        Assert.Equal((0, 0), (second.Acknowledged, second.Held));
        // Sends stays at 1 because the second flush finds the .ack file and does not post again.
        Assert.Equal(1, server.Sends);
        Assert.True(File.Exists(Path.Combine(directory, value.EventId + ".json.ack")));
    }

    /// <summary>
    /// expectedSends counts posts over both flushes. It is two when the event is posted but not
    /// confirmed each time, and zero when the event belongs to another device and is never posted.
    /// </summary>
    [Theory]
    [InlineData("device-1", HttpStatusCode.OK, false, 2)]                  // the ack does not match the sent bytes
    [InlineData("device-1", HttpStatusCode.InternalServerError, true, 2)]  // the server fails
    [InlineData("device-2", HttpStatusCode.OK, true, 0)]                   // the event is bound to another device
    public async Task UnconfirmedEventKeepsRetryStateAndNoAck(string boundActor, HttpStatusCode status, bool rightHash, int expectedSends)
    {
        var (directory, value) = Outbox(boundActor);
        var server = Server(value, status, rightHash);
        using var transport = UtilityBlockTransport.Fixture(server);

        var first = await UpdateObservationReporting.FlushAsync(transport, Api, "device-1", directory, CancellationToken.None);
        var second = await UpdateObservationReporting.FlushAsync(transport, Api, "device-1", directory, CancellationToken.None);

        Assert.Equal((0, 1, 0, 1), (first.Acknowledged, first.Held, second.Acknowledged, second.Held));
        Assert.Equal(expectedSends, server.Sends);
        Assert.False(File.Exists(Path.Combine(directory, value.EventId + ".json.ack")));
        using var retry = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(directory, value.EventId + ".json.retry")));
        // attempts is 2 in every row, including the row with no sends, so each flush counts an
        // attempt whether or not it posted.
        Assert.Equal(2, retry.RootElement.GetProperty("attempts").GetInt32());
    }
}
