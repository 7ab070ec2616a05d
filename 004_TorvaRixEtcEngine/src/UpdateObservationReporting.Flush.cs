using System.Net.Http.Headers;
using System.Text.Json;

namespace TorvaRix.EtcEngine;

public static partial class UpdateObservationReporting
{
    /// <summary>Retry state of one event, rewritten after every failed post.</summary>
    private sealed record Retry(string EventId, int Attempts, string ReasonCode, DateTimeOffset LastAttemptAt);

    /// <summary>
    /// Posts every stored event that has no verified receipt yet, one attempt each, as the exact
    /// stored bytes. An event enqueued without an actor is bound to this actor first; one bound to
    /// another actor is held. The reply is stored as &lt;eventId&gt;.json.ack only when Matches accepts
    /// it. A failed event keeps its attempt count and reason in &lt;eventId&gt;.json.retry, and the
    /// flush goes on with the next event.
    /// </summary>
    public static async Task<InstallerReportResult> FlushAsync(UtilityBlockTransport transport, Uri api, string actorDeviceId, string directory, CancellationToken token)
    {
        Safe(Path.Combine(directory, ".outbox.lock"));
        int acknowledged = 0, held = 0;
        if (Directory.Exists(directory))
            foreach (var path in Directory.EnumerateFiles(directory, "*.json").Where(file => ValidId(Path.GetFileNameWithoutExtension(file))).Take(1000).ToArray())
            {
                var retryPath = path + ".retry";
                try
                {
                    var bytes = Read(path);
                    var value = Parse<UpdateObservation>(bytes) ?? throw new InvalidDataException("observation-invalid-existing");
                    Validate(value);
                    if (value.EventId != Path.GetFileNameWithoutExtension(path)) throw new InvalidDataException("observation-event-path");
                    var scopePath = path + ".scope";
                    if (!File.Exists(scopePath)) Save(scopePath, JsonSerializer.SerializeToUtf8Bytes(new Binding(actorDeviceId, Hash(bytes)), Json));
                    var binding = Parse<Binding>(Read(scopePath)) ?? throw new InvalidDataException("observation-binding-invalid");
                    if (binding.ActorDeviceId != actorDeviceId) throw new InvalidDataException("observation-actor-changed");
                    if (!string.Equals(binding.PayloadSha256, Hash(bytes), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("observation-payload-changed");
                    var ackPath = path + ".ack";
                    if (File.Exists(ackPath))
                    {
                        if (Parse<UpdateObservationAck>(Read(ackPath)) is { } stored && Matches(stored, value, binding)) continue;
                        throw new InvalidDataException("observation-ack-invalid");
                    }
                    using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(api, "/api/v1/agent/update-observations")) { Content = new ByteArrayContent(bytes) };
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    using var response = await transport.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                    // One byte over the 4096 limit that Read puts on stored files, so a longer
                    // reply shows up as count > 4096.
                    using var stream = await response.Content.ReadAsStreamAsync(token);
                    var reply = new byte[4097]; var count = await stream.ReadAtLeastAsync(reply, reply.Length, throwOnEndOfStream: false, token);
                    if (count > 4096) throw new InvalidDataException("observation-ack-size");
                    if (!response.IsSuccessStatusCode) throw new HttpRequestException(((int)response.StatusCode).ToString());
                    var ack = Parse<UpdateObservationAck>(reply.AsSpan(0, count).ToArray());
                    if (ack is null || !Matches(ack, value, binding)) throw new InvalidDataException("observation-ack-mismatch");
                    Save(ackPath, reply.AsSpan(0, count).ToArray());
                    acknowledged++;
                }
                catch (Exception error) when (!token.IsCancellationRequested && error is HttpRequestException or IOException or InvalidDataException or JsonException or UnauthorizedAccessException or InvalidOperationException or TaskCanceledException)
                {
                    held++;
                    try
                    {
                        var attempts = File.Exists(retryPath) ? Parse<Retry>(Read(retryPath))?.Attempts ?? 0 : 0;
                        SaveRetry(retryPath, JsonSerializer.SerializeToUtf8Bytes(new Retry(Path.GetFileNameWithoutExtension(path), attempts + 1, UpdateObservationOperation.Reason(error), DateTimeOffset.UtcNow), Json));
                    }
                    catch (Exception retryError) when (retryError is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { }
                }
            }
        return new InstallerReportResult(acknowledged, held, "flush-attempted");
    }
}
