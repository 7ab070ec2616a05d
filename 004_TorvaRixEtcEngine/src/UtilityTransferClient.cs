/*
 * Loads a pinned RSA trust record from a local file or an embedded resource, checks it, then uses
 * it to run a signed block transfer. The client posts a transfer-plan request and checks that the
 * plan matches the trust and the request. It then decodes the manifest and passes the offer to
 * UtilitySharedTransfer.AcquireAsync, along with a signature verifier, a grant-state poll and a
 * LAN relay URI filter. All JSON read here is size-capped, rejected if any object repeats a
 * property name in any letter case, and deserialized with options that refuse unknown members.
 * Once acquisition has started, metrics and failure logs are flushed best-effort afterwards,
 * whether it succeeded or failed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using VELVEVIO.Shared.Updates.Blocks;

namespace TorvaRix.EtcEngine;

/// <summary>
/// Grant state returned by the state endpoint; the poll callback in ReceiveCoreAsync compares it
/// with the plan before trusting Active.
/// </summary>
public sealed record UtilityTransferState(
    int SchemaVersion,
    string OperationId,
    string ApprovalReference,
    string RegisteredAttemptId,
    long StateRevision,
    bool Active,
    string Reason,
    string ServerObservedAt,
    string ExpiresAt);
/// <summary>
/// PublicKeySha256 must equal the uppercase hex SHA-256 of the key's DER SubjectPublicKeyInfo, and
/// ConfigurationReference must be "etc-transfer-authority/" followed by KeyId.
/// </summary>
public sealed record UtilityTransferTrust(
    string KeyId,
    string PublicKeyPem,
    string PublicKeySha256,
    string ConfigurationReference);
public static class UtilityTransferClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; Disallow makes
    /// deserialization throw on any JSON member with no matching property. The same options also
    /// serialize the plan request.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    [RequiresDynamicCode("JSON deserialization reflects preserved transfer contract types."), RequiresUnreferencedCode("JSON deserialization uses transfer DTOs in reflection.")]
    public static UtilityTransferTrust? LoadConfiguredTrust(string localPinPath)
    {
        // A local pin file takes precedence, and its errors propagate instead of falling back to
        // the embedded resource.
        if (File.Exists(localPinPath)) return LoadPinnedTrust(localPinPath);
        using var resource = typeof(UtilityTransferClient).Assembly
            .GetManifestResourceStream("UtilityTransferAuthority.json");
        // Null means no trust is configured at all.
        if (resource == null) return null;
        if (resource.Length > 16 * 1024) throw new InvalidDataException("embedded-trust-size-limit");
        using var document = JsonDocument.Parse(resource);
        RejectDuplicates(document.RootElement);
        var embedded = document.RootElement.Deserialize<UtilityTransferTrust>(Json)
            ?? throw new InvalidDataException("embedded-trust-empty");
        ValidateTrust(embedded);
        return embedded;
    }
    /// <summary>
    /// The comparison is ordinal, so a lowercase hex pin never matches; e.g. KeyId "k1" requires
    /// ConfigurationReference "etc-transfer-authority/k1".
    /// </summary>
    private static void ValidateTrust(UtilityTransferTrust trust)
    {
        using var key = RSA.Create();
        key.ImportFromPem(trust.PublicKeyPem);
        var fingerprint = Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
        if (string.IsNullOrWhiteSpace(trust.KeyId) ||
            trust.ConfigurationReference != "etc-transfer-authority/" + trust.KeyId ||
            key.KeySize < 2048 || fingerprint != trust.PublicKeySha256)
            throw new UnauthorizedAccessException("transfer-trust-pin-invalid");
    }
    [RequiresDynamicCode("JSON deserialization reflects preserved transfer contract types."), RequiresUnreferencedCode("JSON deserialization uses transfer DTOs in reflection.")]
    public static UtilityTransferTrust? LoadPinnedTrust(string path)
    {
        if (!File.Exists(path)) return null;
        // Walks from the file's directory up to the root, rejecting any existing ancestor that is
        // a reparse point such as a symlink or junction.
        for (var directory = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path))!);
             directory != null; directory = directory.Parent)
            if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("transfer-trust-linked-path");
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("transfer-trust-linked-file");
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The 16 KiB cap is checked before allocating; ReadExactly throws if the file yields fewer
        // bytes than its reported length.
        if (input.Length > 16 * 1024) throw new InvalidDataException("transfer-trust-size-limit");
        var bytes = new byte[checked((int)input.Length)];
        input.ReadExactly(bytes); using var document = JsonDocument.Parse(bytes);
        RejectDuplicates(document.RootElement);
        var trust = document.RootElement.Deserialize<UtilityTransferTrust>(Json)
            ?? throw new InvalidDataException("transfer-trust-empty");
        ValidateTrust(trust);
        return trust;
    }
    /// <summary>
    /// Non-2xx responses throw before any body is read.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken token)
    {
        response.EnsureSuccessStatusCode();
        using var input = await response.Content.ReadAsStreamAsync(token);
        using var output = new MemoryStream(); var buffer = new byte[8192];
        int read;
        while ((read = await input.ReadAsync(buffer, token)) != 0)
        {
            // Checked before writing, so the buffer never exceeds 2 MiB; e.g. 2,090,000 buffered
            // plus an 8,192-byte read gives 2,098,192, which throws.
            if (output.Length + read > 2 * 1024 * 1024) throw new InvalidDataException("transfer-response-limit");
            output.Write(buffer, 0, read);
        }
        // The whole body is parsed into a DOM first so the duplicate check runs before typed
        // deserialization.
        using var document = JsonDocument.Parse(output.ToArray());
        RejectDuplicates(document.RootElement);
        return document.RootElement.Deserialize<T>(Json)
            ?? throw new InvalidDataException("transfer-response-empty");
    }
    /// <summary>
    /// Case-insensitive binding would let "id" and "Id" both land on one property, so names are
    /// compared OrdinalIgnoreCase. Each object gets its own set, so the same name in sibling or
    /// nested objects is allowed.
    /// </summary>
    private static void RejectDuplicates(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject())
            {
                if (!seen.Add(property.Name)) throw new InvalidDataException("transfer-duplicate-field");
                RejectDuplicates(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var child in element.EnumerateArray()) RejectDuplicates(child);
    }
    /// <summary>
    /// Takes a caller-chosen control timeout but no plan callback or local source.
    /// </summary>
    [RequiresDynamicCode("JSON deserialization reflects preserved transfer contract types."), RequiresUnreferencedCode("JSON deserialization uses transfer DTOs in reflection.")]
    public static Task<string> ReceiveAsync(
        UtilityBlockTransport transport, Uri api, string commandId,
        UtilityTransferPlanRequest request, string storeId, string deviceId,
        UtilityTransferTrust trust, string destination, string logRoot,
        CancellationToken token = default, TimeSpan? controlTimeout = null)
        => ReceiveCoreAsync(transport, api, commandId, request, storeId, deviceId,
            trust, destination, logRoot, null, token, controlTimeout, null);
    /// <summary>
    /// Uses the default 15-second control timeout; verifiedPlan runs only after acquisition returns
    /// successfully.
    /// </summary>
    [RequiresDynamicCode("JSON deserialization reflects preserved transfer contract types."), RequiresUnreferencedCode("JSON deserialization uses transfer DTOs in reflection.")]
    public static Task<string> ReceiveWithPlanAsync(
        UtilityBlockTransport transport, Uri api, string commandId,
        UtilityTransferPlanRequest request, string storeId, string deviceId,
        UtilityTransferTrust trust, string destination, string logRoot,
        Action<UtilityTransferPlanResponse>? verifiedPlan,
        CancellationToken token = default,
        Func<UtilityTransferPlanResponse, BlockManifest, CancellationToken, Task<bool>>? verifiedLocalSource = null)
        => ReceiveCoreAsync(transport, api, commandId, request, storeId, deviceId,
            trust, destination, logRoot, verifiedPlan, token, null, verifiedLocalSource);
    [RequiresDynamicCode("JSON deserialization reflects preserved transfer contract types."), RequiresUnreferencedCode("JSON deserialization uses transfer DTOs in reflection.")]
    private static async Task<string> ReceiveCoreAsync(
        UtilityBlockTransport transport, Uri api, string commandId,
        UtilityTransferPlanRequest request, string storeId, string deviceId,
        UtilityTransferTrust trust, string destination, string logRoot,
        Action<UtilityTransferPlanResponse>? verifiedPlan, CancellationToken token,
        TimeSpan? controlTimeout,
        Func<UtilityTransferPlanResponse, BlockManifest, CancellationToken, Task<bool>>? verifiedLocalSource = null)
    {
        // The accepted range is above zero and at most two minutes.
        var controlWait = controlTimeout ?? TimeSpan.FromSeconds(15);
        if (controlWait <= TimeSpan.Zero || controlWait > TimeSpan.FromMinutes(2))
            throw new ArgumentOutOfRangeException(nameof(controlTimeout));
        // Requires https, no user info, and an attempt id of exactly 32 hex digits without hyphens
        // ("N" format).
        if (api.Scheme != "https" || !String.IsNullOrEmpty(api.UserInfo) ||
            !Guid.TryParseExact(request.TransferAttemptId, "N", out _))
            throw new UnauthorizedAccessException("transfer-entry-scope-invalid");
        // Key size and fingerprint are checked again here; the key stays open for the signature
        // verifier used during acquisition.
        using var key = RSA.Create();
        key.ImportFromPem(trust.PublicKeyPem);
        var fingerprint = Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
        if (key.KeySize < 2048 || fingerprint != trust.PublicKeySha256)
            throw new UnauthorizedAccessException("transfer-trust-pin-invalid");
        var prefix = new Uri(api, "commands/" + Uri.EscapeDataString(commandId) + "/");
        // A single budget covers both the POST and reading its body.
        using var planBudget = CancellationTokenSource.CreateLinkedTokenSource(token);
        planBudget.CancelAfter(controlWait);
        using var response = await transport.Client.PostAsJsonAsync(
            new Uri(prefix, "transfer-plan"), request, Json, planBudget.Token);
        var plan = await ReadAsync<UtilityTransferPlanResponse>(response, planBudget.Token);
        // The plan must echo the command, the attempt, the trusted key, its fingerprint and its
        // configuration reference, and must start at revision 1 or higher.
        if (plan.SchemaVersion != 1 || plan.OperationId != commandId ||
            plan.RegisteredAttemptId != request.TransferAttemptId ||
            String.IsNullOrWhiteSpace(plan.ApprovalReference) ||
            plan.IssuerKeyId != trust.KeyId || plan.Algorithm != "RSA-PSS-SHA256" ||
            plan.PublicKeySha256 != trust.PublicKeySha256 ||
            plan.TrustConfigurationReference != trust.ConfigurationReference || plan.StateRevision < 1)
            throw new UnauthorizedAccessException("transfer-plan-binding-invalid");
        // The raw decoded bytes, not a reserialization, go into the offer and into the metrics
        // hash; bad base64 throws FormatException.
        var manifestBytes = Convert.FromBase64String(plan.ManifestBytesBase64);
        var manifest = JsonSerializer.Deserialize<BlockManifest>(manifestBytes, Json) ??
            throw new InvalidDataException("transfer-manifest-empty");
        manifest.Validate();
        var stateUri = new Uri(prefix, "transfer-grants/" + Uri.EscapeDataString(plan.ApprovalReference) + "/state");
        // The poll callback captures and updates this, so the grant revision may never go
        // backwards between polls.
        var revision = plan.StateRevision;
        var offer = new UtilitySharedTransferOffer(1, manifestBytes,
            Convert.FromBase64String(plan.ApprovalBytesBase64),
            Convert.FromBase64String(plan.SignatureBase64), plan.BlockUrls);
        var identity = new UtilityTransferIdentity(commandId, request.TransferAttemptId,
            storeId, request.NodeId, deviceId, plan.ApprovalReference);
        try
        {
            // Signatures are verified as RSA-PSS over SHA-256, and the downgrade callback always
            // throws.
            var result = await UtilitySharedTransfer.AcquireAsync(
                offer, identity, destination, request.ExpectedSha256, manifest.Length,
                api, transport, (message, proof) => key.VerifyData(message, proof, HashAlgorithmName.SHA256, RSASignaturePadding.Pss),
                _ => throw new UnauthorizedAccessException("transfer-downgrade-forbidden"), logRoot,
                async ct => {
                    // Each poll gets its own controlWait budget, linked to the token that
                    // AcquireAsync supplies.
                    using var stateBudget = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    stateBudget.CancelAfter(controlWait);
                    using var result = await transport.Client.GetAsync(stateUri, stateBudget.Token);
                    var state = await ReadAsync<UtilityTransferState>(result, stateBudget.Token);
                    // Besides echoing the identifiers and expiry, the server timestamp must parse
                    // and lie within 90 seconds of local UTC; one observed 100 seconds ago fails.
                    if (state.SchemaVersion != 1 || state.OperationId != commandId ||
                        state.ApprovalReference != plan.ApprovalReference ||
                        state.RegisteredAttemptId != request.TransferAttemptId ||
                        state.StateRevision < revision || state.ExpiresAt != plan.ExpiresAt ||
                        !DateTimeOffset.TryParse(state.ServerObservedAt, out var observed) ||
                        Math.Abs((DateTimeOffset.UtcNow - observed).TotalSeconds) > 90)
                        throw new UnauthorizedAccessException("transfer-state-binding-invalid");
                    // e.g. plan revision 3 and a poll returning 5 raise this to 5, so a later poll
                    // returning 4 throws.
                    revision = state.StateRevision;
                    return state.Active;
                }, token,
                (approval, uri) => approval.NetworkMode == RelayNetworkMode.StoreLan &&
                    uri.GetLeftPart(UriPartial.Authority) == api.GetLeftPart(UriPartial.Authority) &&
                    uri.AbsolutePath.StartsWith(
                        new Uri(prefix, "transfer-grants/" + Uri.EscapeDataString(plan.ApprovalReference) + "/blocks/").AbsolutePath,
                        StringComparison.Ordinal),
                verifiedLocalSource == null ? null : ct => verifiedLocalSource(plan, manifest, ct));
            verifiedPlan?.Invoke(plan);
            return result;
        }
        finally { try {
                using var budget = CancellationTokenSource.CreateLinkedTokenSource(token);
                budget.CancelAfter(TimeSpan.FromSeconds(6));
                // The scope from the identity and destination names the log directory that both
                // flushes read.
                var scope = UtilitySharedTransfer.Scope(identity, destination);
                var manifestHash = Convert.ToHexString(SHA256.HashData(manifestBytes));
                await UtilityTransferMetrics.FlushAsync(Path.Combine(logRoot, scope),
                    new Uri(prefix, "transfer-grants/" + Uri.EscapeDataString(plan.ApprovalReference) + "/metrics"),
                    transport, identity, request.ExpectedSha256, manifestHash, budget.Token, false);
                // The second flush covers the failures subdirectory and endpoint; the final true
                // distinguishes it from the metrics flush.
                await UtilityTransferMetrics.FlushAsync(Path.Combine(logRoot, scope, "failures"),
                    new Uri(prefix, "transfer-grants/" + Uri.EscapeDataString(plan.ApprovalReference) + "/failures"),
                    transport, identity, request.ExpectedSha256, manifestHash, budget.Token, true);
            } catch { } }
    }
}
