/*
 * Turns each finished installer outcome (a GUID-named .json in phase "installed" or "failed") into
 * a frozen request body, posts it to the agent API and stores the server's receipt beside it. For
 * each operation, FlushAsync writes ".wire" and ".wire.scope" once, then retries the post until an
 * ".ack" is saved. IsAcknowledged is the completion test used everywhere: it recomputes SHA-256 of
 * the outcome and wire bytes and matches them against the scope record and the ack.
 * WithExistingAgentAsync reads the device id and machine-protected credential from
 * central-agent.json and hands an authenticated transport to the flush.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvaRix.EtcEngine;

public sealed record InstallerReportAck(int SchemaVersion, bool Accepted, string OperationId, string ActorDeviceId, string PayloadSha256, DateTimeOffset ServerRecordedAt);
public sealed record InstallerReportResult(int Acknowledged, int Held, string Status);

public static class InstallerOutcomeReporting
{
    /// <summary>
    /// Web defaults write camelCase names and match names case-insensitively on read; the same
    /// options write the wire and scope files and read them back.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static string DirectoryPath => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "TorvaRix", "ETCAgent", "installer-outcomes");
    /// <summary>
    /// Walks from the file's parent directory up to the root, rejecting any existing directory that
    /// is a reparse point such as a symlink or junction, then the file itself; directories that do
    /// not exist yet are skipped, so a path about to be created still passes.
    /// </summary>
    static void SafePath(string path) { for (var cursor = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path))!); cursor is not null; cursor = cursor.Parent) if (cursor.Exists && cursor.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("installer-report-linked-path"); if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("installer-report-linked-file"); }
    /// <summary>
    /// The length is checked before allocating, so the buffer is exactly the file size; a file of
    /// exactly limit bytes is accepted.
    /// </summary>
    static byte[] Read(string path, int limit = 16384) { SafePath(path); using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); if (stream.Length > limit) throw new InvalidDataException("installer-report-size-limit"); var bytes = new byte[stream.Length]; stream.ReadExactly(bytes); return bytes; }
    /// <summary>
    /// Uppercase hex, so scope hashes compare exactly because both sides come from here, while the
    /// server's hash is compared ignoring case.
    /// </summary>
    static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Throws when two properties differ only in case, such as "DeviceId" and "deviceid"; an absent
    /// name returns default, whose ValueKind is Undefined.
    /// </summary>
    static JsonElement StateProperty(JsonElement state, string name) { var matches = state.EnumerateObject().Where(property => property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray(); if (matches.Length > 1) throw new InvalidDataException("duplicate-agent-state-field"); return matches.Length == 1 ? matches[0].Value : default; }

    /// <summary>
    /// True only when the outcome, wire, scope and ack files all exist and agree; a missing file,
    /// parse error or missing field lands in the catch and yields false.
    /// </summary>
    public static bool IsAcknowledged(string operationId, string? directory = null)
    {
        try
        {
            // Format "N" means 32 hex digits with no hyphens, so the id cannot carry path
            // separators into Path.Combine.
            if (!Guid.TryParseExact(operationId, "N", out _)) return false;
            directory ??= DirectoryPath;
            var outcomeBytes = Read(Path.Combine(directory, operationId + ".json")); using var outcome = JsonDocument.Parse(outcomeBytes);
            if (outcome.RootElement.GetProperty("OperationId").GetString() != operationId || outcome.RootElement.GetProperty("FinishedAt").ValueKind != JsonValueKind.String || outcome.RootElement.GetProperty("Phase").GetString() is not ("installed" or "failed")) return false;
            var wireBytes = Read(Path.Combine(directory, operationId + ".wire")); var scope = JsonSerializer.Deserialize<WireScope>(Read(Path.Combine(directory, operationId + ".wire.scope")), Json); var ack = JsonSerializer.Deserialize<InstallerReportAck>(Read(Path.Combine(directory, operationId + ".ack")), Json);
            // The scope hashes bind the ack to the exact bytes: editing the outcome .json after
            // freezing changes its hash, and the operation counts as unacknowledged again.
            return scope is not null && ack is not null && scope.SourceSha256 == Hash(outcomeBytes) && scope.PayloadSha256 == Hash(wireBytes) && AckMatches(ack, operationId, scope.ActorDeviceId, scope.PayloadSha256);
        }
        catch { return false; }
    }
    /// <summary>
    /// The server must echo schema 1, acceptance, the same operation, the same non-blank device id,
    /// the payload hash (ignoring case; a null hash fails) and a non-default recorded time.
    /// </summary>
    static bool AckMatches(InstallerReportAck ack, string op, string actor, string sha) => ack.SchemaVersion == 1 && ack.Accepted && !string.IsNullOrWhiteSpace(actor) && !string.IsNullOrWhiteSpace(ack.ActorDeviceId) && ack.OperationId == op && ack.ActorDeviceId == actor && (ack.PayloadSha256?.Equals(sha, StringComparison.OrdinalIgnoreCase) ?? false) && ack.ServerRecordedAt != default;
    /// <summary>
    /// Write-once: identical existing bytes are a no-op and different bytes throw. Up to 4097 names
    /// are counted; 4096 or more files, or a total over 16 MiB with the new bytes, holds the write.
    /// The bytes go to a unique temporary file flushed to disk and are then moved, so the final
    /// name appears only with complete content.
    /// </summary>
    static void Save(string path, byte[] bytes) { SafePath(path); if (File.Exists(path)) { if (!Read(path).SequenceEqual(bytes)) throw new InvalidDataException("installer-report-frozen-bytes-conflict"); return; } var count = Directory.EnumerateFiles(Path.GetDirectoryName(path)!).Take(4097).ToArray(); if (count.Length >= 4096 || count.Sum(file => new FileInfo(file).Length) + bytes.Length > 16777216) throw new IOException("installer-report-retention-hold"); var temporary = path + ".pending-" + Guid.NewGuid().ToString("N"); using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); } File.Move(temporary, path); }

    /// <summary>
    /// Returns counts of operations acknowledged and held, plus "flush-attempted" while any outcome
    /// still lacks a valid receipt.
    /// </summary>
    public static async Task<InstallerReportResult> FlushAsync(UtilityBlockTransport transport, Uri api, string deviceId, string directory, CancellationToken token = default, int maximumReports = 4)
    {
        SafePath(directory);
        int acknowledged = 0, held = 0;
        if (Directory.Exists(directory))
            foreach (var file in Directory.EnumerateFiles(directory, "*.json").Where(path => Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out _)))
            {
                // Acknowledged operations are skipped before the cap check, so they do not use up
                // maximumReports.
                var operation = Path.GetFileNameWithoutExtension(file); if (IsAcknowledged(operation, directory)) continue;
                var wirePath = Path.Combine(directory, operation + ".wire"); var scopePath = Path.Combine(directory, operation + ".wire.scope"); var ackPath = Path.Combine(directory, operation + ".ack");
                // Freezing happens once; an existing .wire is posted as is, so later calls resend
                // identical bytes.
                if (!File.Exists(wirePath))
                {
                    // The cap is checked here, before freezing, and after an iteration ending in
                    // acknowledgement; an operation whose wire already exists is still posted once
                    // the count is reached.
                    if (acknowledged + held >= maximumReports) break;
                    var source = Read(file); using var outcomeDocument = JsonDocument.Parse(source); var outcome = outcomeDocument.RootElement;
                    if (outcome.GetProperty("OperationId").GetString() != operation) throw new InvalidDataException("installer-report-outcome-operation");
                    // An outcome finished more than 30 days ago throws here, outside the retry
                    // catch, so it ends the whole flush.
                    if (!outcome.GetProperty("FinishedAt").TryGetDateTimeOffset(out var finishedAt) || finishedAt < DateTimeOffset.UtcNow.AddDays(-30)) throw new InvalidDataException("installer-report-stale");
                    var phase = outcome.GetProperty("Phase").GetString();
                    if (phase is not ("installed" or "failed")) throw new InvalidDataException("installer-report-preconfirmation-phase");
                    // "unknown-error" is used when ExitCode is absent or a number that does not fit
                    // Int32.
                    var code = phase == "installed" ? InstalledUpdateRetirement.CurrentMaximumOperationClass() : phase == "failed" && outcome.TryGetProperty("ExitCode", out var exitCode) && exitCode.TryGetInt32(out var exit) ? InstalledUpdateRetirement.BoundedOperationClass(exit) : "unknown-error";
                    // The observation id is the first 32 hex digits of SHA-256 over the operation
                    // id, lowercased, so one operation always gets the same id.
                    var observation = new UpdateObservation(1, Hash(Encoding.UTF8.GetBytes(operation))[..32].ToLowerInvariant(), operation, 0, "review", phase == "installed" ? "finished" : "failed", phase == "installed" ? "installed" : "unknown", "not-attempted", code, finishedAt.ToUniversalTime());
                    var envelope = new InstallerReportEnvelope(deviceId, operation, Hash(source), JsonSerializer.SerializeToElement(outcome, Json), observation);
                    var wire = JsonSerializer.SerializeToUtf8Bytes(envelope, Json);
                    // Round-trips the wire and compares the re-serialized payload with the
                    // outcome, so only a body carrying the outcome unchanged is frozen.
                    var extractedPayload = JsonSerializer.Deserialize<InstallerReportEnvelope>(wire, Json)?.Payload;
                    if (extractedPayload is null || JsonSerializer.Serialize(extractedPayload, Json) != JsonSerializer.Serialize(outcome, Json)) throw new InvalidDataException("installer-report-signed-payload-mismatch");
                    if (File.Exists(wirePath) || File.Exists(scopePath) || File.Exists(ackPath)) throw new InvalidDataException("installer-report-incomplete-freeze");
                    Save(wirePath, wire);
                    // The scope records the device id and both hashes that IsAcknowledged later
                    // checks against the outcome and wire.
                    Save(scopePath, JsonSerializer.SerializeToUtf8Bytes(new WireScope(deviceId, Hash(source), Hash(wire)), Json));
                }
                var retainedWire = Read(wirePath);
                // Delays between the five attempts are 1, 2, 4 and 8 seconds; the 900-second cap
                // is not reached within five attempts.
                int delay = 1; Exception? failure = null;
                for (int attempt = 1; attempt <= 5; attempt++)
                {
                    try
                    {
                        // A fresh request is built each attempt because an HttpRequestMessage
                        // cannot be sent twice.
                        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(api, "/api/v1/agent/installer-operation-outcomes")) { Content = new ByteArrayContent(retainedWire) };
                        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                        using var response = await transport.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                        // The buffer holds one byte past the 16384 limit so an oversized body is
                        // detected; a smaller Content-Length shrinks it, e.g. 300 gives a 300-byte
                        // buffer, and reading stops at end of stream without throwing.
                        using var stream = await response.Content.ReadAsStreamAsync(token); var bytes = new byte[Math.Min(16385, response.Content.Headers.ContentLength ?? 16385)]; var count = await stream.ReadAtLeastAsync(bytes, bytes.Length, throwOnEndOfStream: false, token); if (count > 16384) throw new InvalidDataException("installer-report-ack-size");
                        // A non-success status becomes an HttpRequestException carrying the code,
                        // so it is retried like a network error.
                        if (!response.IsSuccessStatusCode) throw new HttpRequestException(((int)response.StatusCode).ToString());
                        var ack = JsonSerializer.Deserialize<InstallerReportAck>(bytes.AsSpan(0, count), Json);
                        // Only a matching ack is stored; Save throws if a different ack file
                        // already exists.
                        if (ack is not null && AckMatches(ack, operation, deviceId, Hash(retainedWire))) Save(ackPath, bytes.AsSpan(0, count).ToArray());
                        // Success is re-verified from disk through IsAcknowledged, so it counts
                        // only when the full file chain checks out.
                        if (ack is null || !IsAcknowledged(operation, directory) || !AckMatches(ack, operation, deviceId, Hash(retainedWire))) throw new InvalidDataException("installer-report-ack-self-check");
                        acknowledged++; failure = null; break;
                    }
                    catch (Exception error) when (error is HttpRequestException or TaskCanceledException or InvalidOperationException or InvalidDataException or JsonException)
                    {
                        // Only the listed exception types are retried; any other leaves
                        // FlushAsync, and cancellation during the delay throws out of this catch.
                        failure = error;
                        if (attempt == 5) break;
                        await Task.Delay(TimeSpan.FromSeconds(delay), token); delay = Math.Min(900, delay * 2);
                    }
                }
                // Held counts operations whose five attempts all failed; their frozen files stay
                // for a later call.
                if (failure is not null) held++;
                if (acknowledged + held >= maximumReports && IsAcknowledged(operation, directory)) break;
            }
        // The report worker ends on "acknowledged" or "no-outcomes": only once no outcome is left without its receipt.
        var pending = Directory.Exists(directory) && Directory.EnumerateFiles(directory, "*.json").Any(path => Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out _) && !IsAcknowledged(Path.GetFileNameWithoutExtension(path), directory));
        // Example: one acknowledged and nothing pending gives "acknowledged"; an empty or missing
        // directory gives "no-outcomes".
        return new InstallerReportResult(acknowledged, held, pending ? "flush-attempted" : acknowledged > 0 ? "acknowledged" : "no-outcomes");
    }
    private sealed record WireScope(string ActorDeviceId, string SourceSha256, string PayloadSha256);

    /// <summary>
    /// Reads only the device id, allowing 64 KiB; returns null for a missing file or a non-string
    /// value.
    /// </summary>
    public static string? ExistingDeviceId(string stateRoot)
    {
        var file = Path.Combine(stateRoot, "central-agent.json"); if (!File.Exists(file)) return null;
        using var doc = JsonDocument.Parse(Read(file, 65536)); var state = StateProperty(doc.RootElement, "DeviceId"); return state.ValueKind == JsonValueKind.String ? state.GetString() : null;
    }

    public static Task<InstallerReportResult> TryExistingAgentAsync(string stateRoot, string? directory = null, CancellationToken token = default) => WithExistingAgentAsync(stateRoot, (transport, api, actor) => FlushAsync(transport, api, actor, directory ?? DirectoryPath, token));

    /// <summary>
    /// Each missing prerequisite returns "registration-pending" with zero counts; invalid base64 or
    /// a failed unprotect throws instead.
    /// </summary>
    internal static async Task<InstallerReportResult> WithExistingAgentAsync(string stateRoot, Func<UtilityBlockTransport, Uri, string, Task<InstallerReportResult>> action)
    {
        var file = Path.Combine(stateRoot, "central-agent.json"); if (!File.Exists(file)) return new(0, 0, "registration-pending");
        if (!MachineCredentialFile.IsPrivileged) return new(0, 0, "registration-pending");
        using var doc = JsonDocument.Parse(MachineCredentialFile.Read(file)); var root = doc.RootElement;
        var deviceState = StateProperty(root, "DeviceId"); var credentialState = StateProperty(root, "ProtectedDeviceCredential");
        if (deviceState.ValueKind != JsonValueKind.String || credentialState.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(credentialState.GetString())) return new(0, 0, "registration-pending");
        // LocalMachine scope lets any account on this machine unprotect the credential, so
        // privilege is checked first.
        var protectedCredential = Convert.FromBase64String(credentialState.GetString()!); byte[] credential = ProtectedData.Unprotect(protectedCredential, null, DataProtectionScope.LocalMachine); string value;
        // The decrypted bytes are zeroed once the string is built, whether or not decoding
        // succeeds.
        try { value = Encoding.UTF8.GetString(credential); } finally { CryptographicOperations.ZeroMemory(credential); }
        using var transport = UtilityBlockTransport.FromExistingCredential(new AuthenticationHeaderValue("Bearer", value));
        return await action(transport, ApiBase(root), deviceState.GetString()!);
    }

    /// <summary>
    /// The registered API base; no credential is read, so an unprivileged launcher can use it.
    /// </summary>
    public static Uri ExistingApiBase(string stateRoot) { using var doc = JsonDocument.Parse(Read(Path.Combine(stateRoot, "central-agent.json"), 65536)); return ApiBase(doc.RootElement); }
    /// <summary>
    /// An absent ApiBaseUrl falls back to a fixed address; a present value that is not a string
    /// makes GetString or the Uri constructor throw.
    /// </summary>
    static Uri ApiBase(JsonElement state) { var api = StateProperty(state, "ApiBaseUrl"); return new Uri(api.ValueKind == JsonValueKind.Undefined ? "https://agent-api.example" : api.GetString()!); }
}
