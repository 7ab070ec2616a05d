/*
 * Tests two relay rules. OrderedRelayContract.Parse reads a relay node only when its JSON has
 * exactly the expected fields, each named once. The transport resends a request after a busy
 * update-gate reply only on the routes that allow it.
 */
using System.Net;
using System.Text;
using TorvaRix.EtcEngine;
using Xunit;

namespace TorvaRix.Tests.Reporting;

/// <summary>The busy-gate retry has a two-second budget, so these tests run alone, after the parallel ones.</summary>
[CollectionDefinition("timed retries", DisableParallelization = true)]
public class TimedRetriesCollection { }

[Collection("timed retries")]
public class RelayRuleTests
{
    /// <summary>
    /// Head and Tail split the node so that a row can leave out the commandId member between them.
    /// </summary>
    const string Head = "\"organizationId\":\"org-1\",\"serverId\":\"srv-1\",\"deviceId\":\"dev-1\",";
    const string Tail = "\"transferAttemptId\":\"0123456789abcdef0123456789abcdef\",\"sourceUrl\":\"https://relay.test:47831/api/v1/etc-relay/\",\"certificateSha256\":\"AB0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCD\"";
    const string Node = Head + "\"commandId\":null," + Tail;

    /// <summary>
    /// Each row changes the valid node in one way. The exception type shows where the refusal comes
    /// from: the JSON reader for an unknown member, and the contract's own checks for a duplicate
    /// name or a missing commandId. A missing commandId is refused even though its value would be
    /// null.
    /// </summary>
    [Theory]
    [InlineData("{" + Node + "}", null)]
    [InlineData("{" + Node + ",\"mac\":\"00-11\"}", typeof(System.Text.Json.JsonException))]              // unknown member
    [InlineData("{" + Node + ",\"DeviceId\":\"dev-2\"}", typeof(InvalidDataException))]                   // one name twice, in another case
    [InlineData("{" + Head + Tail + "}", typeof(InvalidDataException))]                                    // the null commandId left out
    public void RelayNodeReaderTakesExactlyTheSevenSignedFields(string json, Type? refusal)
    {
        var parse = () => OrderedRelayContract.Parse<RelayNode>(Encoding.UTF8.GetBytes(json));
        if (refusal is null) Assert.Equal("dev-1", parse().DeviceId);
        else Assert.IsType(refusal, Record.Exception(parse));
    }

    /// <summary>
    /// The relay prefetch-poll route is retried, so the second send's 204 is returned. The
    /// update-observations route is not retried, so the first 503 comes back as is.
    /// </summary>
    [Theory]
    [InlineData("https://central.test/api/v1/etc-agent/relay/prefetch-poll", 2, HttpStatusCode.NoContent)]
    [InlineData("https://central.test/api/v1/agent/update-observations", 1, HttpStatusCode.ServiceUnavailable)]
    public async Task BusyUpdateGateIsRetriedOnlyOnAllowListedRoutes(string url, int expectedSends, HttpStatusCode expected)
    {
        var bodies = new List<string>(); var marks = new List<object?>();
        var handler = new ReplyHandler((request, body) =>
        {
            // Records each sent body and the request's mark property, to show the retry resends
            // the same content with the same request properties.
            bodies.Add(Encoding.UTF8.GetString(body)); marks.Add(request.Properties.TryGetValue("mark", out var mark) ? mark : null);
            // Only the first send gets the retryable busy-gate body; every later send gets 204 No
            // Content.
            return bodies.Count == 1
                ? new(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("{\"code\":\"update_gate_busy\",\"ready\":false,\"retryable\":true}") }
                : new(HttpStatusCode.NoContent);
        });
        using var transport = UtilityBlockTransport.Fixture(handler);
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent("{\"poll\":1}") };
        request.Properties["mark"] = "kept";

        using var response = await transport.Client.SendAsync(request);

        Assert.Equal(expected, response.StatusCode);
        Assert.Equal(expectedSends, handler.Sends);
        Assert.All(bodies, body => Assert.Equal("{\"poll\":1}", body));
        Assert.All(marks, mark => Assert.Equal("kept", mark));
    }
}
