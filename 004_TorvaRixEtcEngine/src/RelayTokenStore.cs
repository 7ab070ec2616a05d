using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace TorvaRix.EtcEngine;
/// <summary>
/// Signals that the retry budget ran out while the gate still reported busy or expired; it derives
/// from IOException, so handlers that catch I/O failures also catch it.
/// </summary>
internal sealed class RelayControlBusyException : IOException
{
    public RelayControlBusyException() : base("transfer-control-gate-busy") { }
}

/// <summary>
/// Retries a fixed set of HTTPS relay calls that the server answers with a 503 "gate busy/expired"
/// body, within a two-second budget measured from the first such reply; any other request or reply
/// passes through unchanged.
/// </summary>
internal sealed class TransferControlGateRetryHandler : DelegatingHandler
{
    public TransferControlGateRetryHandler(HttpMessageHandler inner) : base(inner) { }
    /// <summary>
    /// Only HTTPS qualifies, and the method must match its path group: POST for the relay polls,
    /// capabilities, source reports and transfer-plan, GET for status, grant state and numbered
    /// blocks. For example, GET .../transfer-grants/g1/blocks/12 matches, but blocks/abc and a POST
    /// to the status path do not.
    /// </summary>
    private static bool Allowed(HttpRequestMessage r)
    {
        var u = r.RequestUri;
        return u is not null && u.Scheme == Uri.UriSchemeHttps &&
            ((r.Method == HttpMethod.Post &&
              System.Text.RegularExpressions.Regex.IsMatch(u.AbsolutePath,
                  "^/api/v1/etc-agent/(relay/(capabilities|source-bootstrap-poll|member-discovery-poll|prefetch-poll|sessions/[^/]+/source-reports)|commands/[^/]+/transfer-plan)$")) ||
             (r.Method == HttpMethod.Get &&
              System.Text.RegularExpressions.Regex.IsMatch(u.AbsolutePath,
                  "^/api/v1/etc-agent/(relay/sessions/[^/]+/sources/[^/]+/status|commands/[^/]+/transfer-grants/[^/]+/(state|blocks/[0-9]+))$")));
    }
    /// <summary>
    /// A missing Content-Length passes the first check (null &gt; 4096 is false), so the copy loop
    /// enforces the 4096-byte cap itself and throws once the body exceeds it.
    /// </summary>
    private static async Task<bool> Busy(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.StatusCode != System.Net.HttpStatusCode.ServiceUnavailable ||
            response.Content.Headers.ContentLength > 4096) return false;
        var source = await response.Content.ReadAsStreamAsync(ct);
        using var stream = source;
        using var copy = new MemoryStream();
        var buffer = new byte[1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            if (copy.Length + read > 4096) throw new InvalidDataException("transfer-control-error-size");
            copy.Write(buffer, 0, read);
        }
        // The original stream has been consumed, so a buffered copy with the same content headers
        // replaces it; a caller that gets a non-busy 503 back can still read the body.
        var bytes = copy.ToArray();
        var replacement = new ByteArrayContent(bytes);
        foreach (var header in response.Content.Headers)
            replacement.Headers.TryAddWithoutValidation(header.Key, header.Value);
        response.Content.Dispose();
        response.Content = replacement;
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // A body with duplicate property names is never treated as busy, so two conflicting
            // "code" values cannot trigger a retry.
            if (root.ValueKind != JsonValueKind.Object ||
                root.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != root.EnumerateObject().Count())
                return false;
            // All three fields must agree: a known gate code, "ready" exactly false and
            // "retryable" exactly true. A missing field or a field of another type yields false.
            return root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String &&
                (c.GetString() == "update_gate_busy" || c.GetString() == "update_gate_expired") &&
                root.TryGetProperty("ready", out var ready) && ready.ValueKind == JsonValueKind.False &&
                root.TryGetProperty("retryable", out var retry) && retry.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { return false; }
    }
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken ct)
    {
        // The body is buffered only for requests that may be replayed; other traffic is forwarded
        // without that cost.
        if (!Allowed(request)) return await base.SendAsync(request, ct);
        // Buffer before the first send. Every caller carries a small JSON
        // body; the 2 MiB bound is far above that while keeping replay
        // deterministic instead of depending on stream rewindability.
        byte[]? body = null;
        if (request.Content is not null)
        {
            await request.Content.LoadIntoBufferAsync(2 * 1024 * 1024).WaitAsync(ct);
            body = await request.Content.ReadAsByteArrayAsync(ct);
        }
        var response = await base.SendAsync(request, ct);
        if (!await Busy(response, ct)) return response;
        // The two-second budget starts only after the first busy reply, so the first send's own
        // duration does not count against it.
        var elapsed = System.Diagnostics.Stopwatch.StartNew();
        for (var attempt = 0; attempt < 3; attempt++)
        {
            response.Dispose();
            var remaining = TimeSpan.FromSeconds(2) - elapsed.Elapsed;
            // The waits before the three retries are 150, 300 and 600 ms. If a wait would reach
            // the time left, for example 600 ms with 550 ms remaining, the handler throws at once
            // instead of sleeping and retrying.
            var backoff = TimeSpan.FromMilliseconds(150 * (1 << attempt));
            if (backoff >= remaining) throw new RelayControlBusyException();
            await Task.Delay(backoff, ct);
            remaining = TimeSpan.FromSeconds(2) - elapsed.Elapsed;
            if (remaining <= TimeSpan.Zero) throw new RelayControlBusyException();
            // Each retry may use only what remains of the budget. A timeout from this linked
            // source is turned into RelayControlBusyException, while cancellation by the caller's
            // own token propagates unchanged.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            budget.CancelAfter(remaining);
            // HttpClient refuses to send the same HttpRequestMessage twice, so each retry copies
            // the method, version, headers, options and buffered body into a new message.
            using var next = new HttpRequestMessage(request.Method, request.RequestUri)
            { Version = request.Version, VersionPolicy = request.VersionPolicy };
            foreach (var header in request.Headers) next.Headers.TryAddWithoutValidation(header.Key, header.Value);
            foreach (var option in request.Options) next.Options.Set(new HttpRequestOptionsKey<object?>(option.Key), option.Value);
            if (body is not null)
            {
                next.Content = new ByteArrayContent(body);
                // body is set only when request.Content was non-null, so the null-forgiving access
                // holds.
                foreach (var header in request.Content!.Headers)
                    next.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            try
            {
                response = await base.SendAsync(next, budget.Token);
                if (!await Busy(response, budget.Token)) return response;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new RelayControlBusyException();
            }
        }
        // Reached after the third retry also came back busy.
        response.Dispose();
        throw new RelayControlBusyException();
    }
}
/// <summary>
/// Reports one update phase as an ordered series of events under a single operation id: "started"
/// at construction, then at most one terminal event. Calls after the terminal event are ignored. A
/// throwing sink never reaches the caller and only sets RecordingFailed.
/// </summary>
public sealed class UpdateObservationOperation : IDisposable
{
    private readonly string operation = Guid.NewGuid().ToString("N");
    private readonly string phase;
    private readonly Action<UpdateObservation>? sink;
    private int sequence;
    private bool terminal;
    public bool RecordingFailed { get; private set; }
    public UpdateObservationOperation(string phase, Action<UpdateObservation>? sink = null)
    {
        this.phase = phase; this.sink = sink; Emit("started", "unknown", "not-attempted");
    }
    /// <summary>
    /// On a storage failure the production sink writes a marker line to a local log and rethrows;
    /// Emit catches the rethrow and records it as RecordingFailed.
    /// </summary>
    public static UpdateObservationOperation Production(string phase) => new(phase, value =>
    {
        try
        {
            var deviceId = InstallerOutcomeReporting.ExistingDeviceId(
                Path.GetDirectoryName(UpdateObservationReporting.DirectoryPath));
            UpdateObservationReporting.Enqueue(value, UpdateObservationReporting.DirectoryPath,
                AgentUpdateReceipts.ProtectDirectory, deviceId);
        }
        catch
        {
            UtilityExecutionLog.WriteTo(Path.Combine(AppContext.BaseDirectory, "ETC-observations.log"),
                $"UPDATE_OBSERVATION_STORAGE_PENDING phase={phase}");
            throw;
        }
    });
    public void Finish(string files = "unknown", string recovery = "not-attempted") => Emit("finished", files, recovery);
    /// <summary>
    /// Cancellation is reported with the state "cancelled" rather than "failed". The reason
    /// defaults to the mapping in Reason.
    /// </summary>
    public void Fail(Exception error, string files = "unknown", string recovery = "unknown", string? reason = null)
        => Emit(error is OperationCanceledException ? "cancelled" : "failed", files, recovery, reason ?? Reason(error));
    public void Unconfirmed(string reason = "request-unconfirmed", string files = "unknown") => Emit("failed", files, "unknown", reason);
    private void Emit(string state, string files = "unknown", string recovery = "not-attempted", string reason = "none")
    {
        if (terminal) return;
        // terminal is set before the sink runs, so even if the sink throws, no second terminal
        // event follows. Sequence advances only when a sink exists, giving 0 for "started" and 1
        // for the terminal event.
        if (state != "started") terminal = true;
        if (sink is null) return;
        try { sink(new(1, Guid.NewGuid().ToString("N"), operation, sequence++, phase, state, files, recovery, reason, DateTimeOffset.UtcNow)); }
        catch
        {
            RecordingFailed = true;
        }
    }
    /// <summary>
    /// Arms are matched in order, so a 401 HttpRequestException becomes "auth-required" before the
    /// general network arm. TaskCanceledException derives from OperationCanceledException and maps
    /// to "operation-cancelled".
    /// </summary>
    public static string Reason(Exception error) => error switch
    {
        OperationCanceledException => "operation-cancelled",
        UnauthorizedAccessException => "permission-denied",
        System.Net.Http.HttpRequestException x when x.StatusCode == System.Net.HttpStatusCode.Unauthorized => "auth-required",
        System.Net.Http.HttpRequestException => "network-unavailable",
        InvalidDataException => "content-invalid",
        FileNotFoundException => "file-missing",
        DirectoryNotFoundException => "path-invalid",
        _ => "unknown-error"
    };
    /// <summary>
    /// Success records "finished". Any exception records a failure and is rethrown, so the caller
    /// still sees it.
    /// </summary>
    public async Task RunAsync(Func<Task> action, string finishedFiles = "unknown", string failedFiles = "unknown")
    {
        try { await action(); Finish(finishedFiles); }
        catch (Exception e) { Fail(e, failedFiles); throw; }
    }
    public void Run(Action action, string finishedFiles = "unknown", string failedFiles = "unknown", string? failedReason = null)
    {
        try { action(); Finish(finishedFiles); }
        catch (Exception e) { Fail(e, failedFiles, reason: failedReason); throw; }
    }
    /// <summary>
    /// An operation disposed without Finish or Fail is recorded as failed with reason
    /// "request-unconfirmed" and recovery "unknown".
    /// </summary>
    public void Dispose() { if (!terminal) Unconfirmed(); }
}
/// <summary>
/// CommandId and AttemptId are left out of the JSON when null; Emit never sets them.
/// </summary>
public sealed record UpdateObservation(int SchemaVersion, string EventId, string OperationId,
    int Sequence, string Phase, string EventState, string FilesState, string RecoveryState,
    string ReasonCode, DateTimeOffset OccurredAt, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CommandId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? AttemptId = null);
public sealed record UpdateObservationAck(int SchemaVersion, bool Accepted, string EventId,
    string OperationId, string ActorDeviceId, string PayloadSha256, DateTimeOffset ServerRecordedAt);
