/*
 * Obtains and checks signed continuity receipts from a central API that tie this machine's
 * protected device key, hardware observation and install root to a stored binding. Proof runs the
 * shared exchange: it posts binding facts to get a challenge, checks the signed challenge payload
 * against the binding, and signs the canonical payload bytes with the stored key. It then posts
 * that signature and passes the returned envelope to VerifyAuthorization, which checks the
 * issuer's RSA-PSS signature against a pinned trust and then the receipt digest. RefreshAsync
 * renews or reconciles the stored lease and writes changes back through the store.
 * ProveActionAsync and ProveSettingsAsync need a healthy stored lease and matching hardware, then
 * obtain a proof that lasts only seconds.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace TorvaRix.EtcEngine;

public sealed class DeviceContinuityClient
{
    /// <summary>
    /// Web defaults give camelCase names, so anonymous request bodies and scope records serialize
    /// with the lower-camel property names that the payload checks below compare against.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    DeviceIdentityV2Store store;
    /// <summary>
    /// When these hooks are null, the code uses the hardware signal reader, the UTC clock and the
    /// configured trust pin file.
    /// </summary>
    Func<string>? observeHardware;
    Func<DateTimeOffset>? now;
    Func<UtilityTransferTrust>? trustProvider;
    const string Route = "/api/v2/etc-agent/device-continuity";
    public DeviceContinuityClient(DeviceIdentityV2Store store, Func<string>? observeHardware = null, Func<DateTimeOffset>? now = null, Func<UtilityTransferTrust>? trustProvider = null)
    { this.store = store; this.observeHardware = observeHardware; this.now = now; this.trustProvider = trustProvider; }
    /// <summary>
    /// Every time window below calls Now again, so a clock passed in as now controls all expiry
    /// checks.
    /// </summary>
    DateTimeOffset Now => now?.Invoke() ?? DateTimeOffset.UtcNow;
    /// <summary>
    /// Every mismatch, missing field or oversized body raises this same exception, so callers see
    /// one code and not which check failed.
    /// </summary>
    static DeviceContinuityException Invalid() => new("identity-v2-proof-invalid",
        "중앙 신원 연속성 응답을 검증하지 못했습니다. 원래 등록·인증 정보와 요청을 보존했습니다.");
    /// <summary>
    /// Returns the property only when it is a JSON string; a missing property, null, number or any
    /// other kind throws Invalid, so required fields can be compared directly.
    /// </summary>
    static string Text(JsonElement value, string name) =>
        value.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? throw Invalid() : throw Invalid();
    /// <summary>
    /// Digests and fingerprints are compared ordinally while ignoring case; ids, states and
    /// audiences elsewhere use exact ordinal equality.
    /// </summary>
    static bool Same(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    static void Context(HttpClient http, DeviceBindingData data)
    {
        // Runs before any request, so the bearer token goes only to the bound origin; only scheme,
        // host and port are compared, so a base address that has a path still matches.
        if (http.BaseAddress == null || http.DefaultRequestHeaders.Authorization is not { Scheme: "Bearer", Parameter.Length: > 0 } ||
            !string.Equals(http.BaseAddress.GetLeftPart(UriPartial.Authority), data.ApiOrigin, StringComparison.OrdinalIgnoreCase)) throw Invalid();
    }
    /// <summary>
    /// Reads the central binding record, which must echo the caller's device, server and legacy
    /// fingerprint; it returns true only when exists is JSON false and state is "unbound". A
    /// missing schemaVersion or exists makes GetProperty throw, not return false.
    /// </summary>
    public static async Task<bool> IsCentrallyUnboundAsync(HttpClient http, string deviceId, string serverId, string legacyFingerprint, CancellationToken ct)
    {
        using HttpResponseMessage response = await http.GetAsync(Route + "/binding", ct); response.EnsureSuccessStatusCode();
        JsonElement root = await Read(response, ct);
        if (root.GetProperty("schemaVersion").GetInt32() != 2 || Text(root, "deviceId") != deviceId ||
            Text(root, "serverId") != serverId || !Same(Text(root, "legacyFingerprint"), legacyFingerprint)) throw Invalid();
        return root.GetProperty("exists").ValueKind == JsonValueKind.False && Text(root, "state") == "unbound";
    }
    /// <summary>
    /// Performs one challenge-sign-submit round trip and returns the verified envelope. At most one
    /// of the two scopes is passed by the callers shown.
    /// </summary>
    async Task<JsonElement> Proof(HttpClient http, DeviceBindingData data, string observed, DeviceActionScope? scope, CancellationToken ct,
        DeviceSettingsScope? settingsScope = null)
    {
        Context(http, data);
        // The body echoes the binding facts plus the fresh observation, and the signed payload
        // checked below must reflect them back.
        var body = new { schemaVersion = 2, data.ServerId, data.LegacyFingerprint, data.KeyFingerprint, data.LegacyCertificateFingerprint, data.Epoch,
            ObservedHardwareHash = observed, data.AcceptedHardwareHash, Audience = "etc-device-continuity",
            data.EtcRootSha256, BindingSha256 = DeviceIdentityV2Store.BindingHash(data), ActionScope = scope, SettingsScope = settingsScope };
        using HttpResponseMessage challengeResponse = await http.PostAsJsonAsync(Route + "/challenges", body, Json, ct); challengeResponse.EnsureSuccessStatusCode();
        JsonElement challenge = await Read(challengeResponse, ct); JsonElement payload = challenge.GetProperty("signedPayload");
        ValidateScope(payload, data); Match(payload, data, observed);
        if (!Same(Text(payload, "baselineHardwareHash"), data.AcceptedHardwareHash) || payload.GetProperty("schemaVersion").GetInt32() != 2) throw Invalid();
        // The challenge must expire in the future and at most six minutes ahead; at 10:00 an
        // expiry of 10:05 passes and 10:07 throws.
        DateTimeOffset expires = DateTimeOffset.Parse(Text(payload, "expiresAt"), CultureInfo.InvariantCulture); if (expires <= Now || expires > Now.AddMinutes(6)) throw Invalid();
        string challengeId = Text(payload, "challengeId"), nonce = Text(payload, "nonce");
        // An id is 1 to 128 characters long and a nonce 16 to 256; a value outside these bounds
        // rejects the challenge.
        if (challengeId.Length is < 1 or > 128 || nonce.Length is < 16 or > 256) throw Invalid();
        // With no requested scope, an actionScope in the payload must be absent or null. With a
        // scope, the echoed value must equal the request byte for byte after canonical
        // serialization, so key order in the server's JSON doesn't matter but any changed value
        // does.
        if (scope == null ? payload.TryGetProperty("actionScope", out JsonElement emptyScope) && emptyScope.ValueKind is not JsonValueKind.Null :
            !payload.TryGetProperty("actionScope", out JsonElement acceptedScope) || !DeviceCanonicalJson.Bytes(acceptedScope).SequenceEqual(
                DeviceCanonicalJson.Bytes(JsonSerializer.SerializeToElement(scope, Json)))) throw Invalid();
        // The settings scope is checked the same way.
        if (settingsScope == null ? payload.TryGetProperty("settingsScope", out JsonElement emptySettings) && emptySettings.ValueKind is not JsonValueKind.Null :
            !payload.TryGetProperty("settingsScope", out JsonElement acceptedSettings) || !DeviceCanonicalJson.Bytes(acceptedSettings).SequenceEqual(
                DeviceCanonicalJson.Bytes(JsonSerializer.SerializeToElement(settingsScope, Json)))) throw Invalid();
        using IDeviceKeyProof key = store.Open(data); if (!key.MachineProtected || key.Fingerprint != data.KeyFingerprint) throw Invalid();
        // The key opened above must be machine-protected and match KeyFingerprint. The signature
        // covers the canonical bytes of exactly the payload just validated.
        string signature = Convert.ToBase64String(key.Sign(DeviceCanonicalJson.Bytes(payload)));
        using HttpResponseMessage response = await http.PostAsJsonAsync(Route, new { schemaVersion = 2, challengeId, nonce, data.Certificate, signature }, Json, ct);
        // The envelope is fully verified before any caller reads its receipt.
        response.EnsureSuccessStatusCode(); JsonElement envelope = await Read(response, ct); VerifyAuthorization(envelope, data); return envelope;
    }
    /// <summary>
    /// Buffers the body in 8 KiB reads and parses it only after the whole body fits under 262144
    /// bytes. Clone keeps the root usable after the document is disposed.
    /// </summary>
    static async Task<JsonElement> Read(HttpResponseMessage response, CancellationToken ct)
    {
        using Stream input = await response.Content.ReadAsStreamAsync(ct);
        using MemoryStream memory = new();
        byte[] buffer = new byte[8192]; int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            // With 260000 bytes held, an 8192-byte read throws before it is written.
            if (memory.Length + read > 262144) throw Invalid();
            memory.Write(buffer, 0, read);
        }
        using JsonDocument document = JsonDocument.Parse(memory.ToArray()); return document.RootElement.Clone();
    }
    /// <summary>
    /// The provider takes precedence; otherwise the pin file is read from the parent of the
    /// security directory that holds the store file. When neither yields a trust, Invalid is
    /// thrown.
    /// </summary>
    UtilityTransferTrust Trust() => trustProvider?.Invoke() ??
        UtilityTransferClient.LoadConfiguredTrust(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(store.PathFor))!, "transfer-authority-pin.json")) ?? throw Invalid();
    static void ValidateScope(JsonElement receipt, DeviceBindingData data)
    {
        // A binding with a null EtcRootSha256 is compared as "", so it matches only a receipt
        // whose root is an empty string.
        if (Text(receipt, "audience") != "etc-device-continuity" || !Same(Text(receipt, "etcRootSha256"), data.EtcRootSha256 ?? "") ||
            !Same(Text(receipt, "bindingSha256"), DeviceIdentityV2Store.BindingHash(data))) throw Invalid();
    }
    /// <summary>
    /// Checks the authorization metadata against the pinned trust, then the signature over the
    /// receipt, then its digest and scope, and returns only the receipt.
    /// </summary>
    public JsonElement VerifyAuthorization(JsonElement envelope, DeviceBindingData data)
    {
        JsonElement receipt = envelope.GetProperty("receipt"), authorization = envelope.GetProperty("authorization");
        UtilityTransferTrust trust = Trust();
        if (Text(authorization, "issuerKeyId") != trust.KeyId || !Same(Text(authorization, "publicKeySha256"), trust.PublicKeySha256) ||
            Text(authorization, "trustConfigurationReference") != trust.ConfigurationReference || Text(authorization, "algorithm") != "RSA-PSS-SHA256") throw Invalid();
        using RSA key = RSA.Create(); key.ImportFromPem(trust.PublicKeyPem);
        // Convert.ToHexString yields uppercase, and this comparison is exact, so the pinned
        // PublicKeySha256 must be uppercase hex to pass here even though the earlier check ignores
        // case.
        if (Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo())) != trust.PublicKeySha256 || !key.VerifyData(
            VELVEVIO.Shared.Updates.Blocks.RelayApprovalVerifier.SignatureInput(DeviceCanonicalJson.Bytes(receipt)), Convert.FromBase64String(Text(authorization, "signatureBase64")),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw Invalid();
        // These run after the signature check, so they read only issuer-signed content.
        VerifyDigest(receipt); ValidateScope(receipt, data); return receipt;
    }
    public void VerifyStoredLease(DeviceBindingData data)
    {
        // A candidate binding has no lease yet, so there is nothing to recheck.
        if (data.State == "candidate") return;
        using JsonDocument document = JsonDocument.Parse(data.ReceiptEnvelope ?? throw Invalid());
        JsonElement root = document.RootElement, payload = VerifyAuthorization(root, data);
        // A healthy lease was issued for the accepted hardware; other states were issued for the
        // pending observation and fall back to the accepted hash when none is pending.
        Match(payload, data, data.State == "healthy" ? data.AcceptedHardwareHash : data.PendingHardwareHash ?? data.AcceptedHardwareHash);
        // The stored id, digest, state and expiry instant must all agree with the signed receipt.
        if (Text(payload, "receiptId") != data.ReceiptId || Text(payload, "receiptSha256") != data.ReceiptSha256 || Text(payload, "state") != data.State ||
            DateTimeOffset.Parse(Text(payload, "expiresAt")) != DateTimeOffset.Parse(data.ExpiresAt!)) throw Invalid();
    }
    public static void VerifyDigest(JsonElement receipt)
    {
        string stated = Text(receipt, "receiptSha256");
        // Hashes the receipt without its own digest field; a receipt that repeats a property name
        // makes ToDictionary throw rather than reach the comparison.
        Dictionary<string, JsonElement> material = receipt.EnumerateObject().Where(x => x.Name != "receiptSha256")
            .ToDictionary(x => x.Name, x => x.Value.Clone(), StringComparer.Ordinal);
        string actual = Convert.ToHexString(SHA256.HashData(DeviceCanonicalJson.Bytes(JsonSerializer.SerializeToElement(material, Json))));
        if (!Same(stated, actual)) throw Invalid();
    }
    static void Match(JsonElement payload, DeviceBindingData data, string observed)
    {
        if (Text(payload, "deviceId") != data.DeviceId || Text(payload, "serverId") != data.ServerId ||
            !Same(Text(payload, "keyFingerprint"), data.KeyFingerprint) || payload.GetProperty("epoch").GetInt32() != data.Epoch ||
            !Same(Text(payload, "observedHardwareHash"), observed)) throw Invalid();
        // The legacy fields are optional in the payload, but when present they must match, and a
        // JSON null is compared as "".
        if (payload.TryGetProperty("legacyFingerprint", out JsonElement leg) && !Same(leg.GetString() ?? "", data.LegacyFingerprint)) throw Invalid();
        if (payload.TryGetProperty("legacyCertificateFingerprint", out JsonElement cert) && !Same(cert.GetString() ?? "", data.LegacyCertificateFingerprint)) throw Invalid();
    }
    public async Task<DeviceBindingData> RefreshAsync(HttpClient http, DeviceBindingData data, string currentHardware, CancellationToken ct)
    {
        Context(http, data);
        string observed = DeviceIdentityV2Store.HardwareHash(currentHardware);
        // This path skips the network. With the lease expiring at 12:30, a call at 11:00
        // reverifies and returns the stored data, and a call at 11:45 renews. An unparsable
        // ExpiresAt also renews.
        if (data.State == "healthy" && Same(data.AcceptedHardwareHash, observed) && DateTimeOffset.TryParse(data.ExpiresAt, out DateTimeOffset held) && held > Now.AddHours(1))
        { VerifyStoredLease(data); return data; }
        // A pending rebind polls its existing receipt instead of signing a new challenge, and the
        // pending hash becomes the observation to match.
        JsonElement payload, envelope; if (data.State == "rebind-pending" && data.ReceiptId != null)
        {
            using HttpResponseMessage response = await http.GetAsync(Route + "/receipts/" + Uri.EscapeDataString(data.ReceiptId), ct); response.EnsureSuccessStatusCode();
            envelope = await Read(response, ct); payload = VerifyAuthorization(envelope, data); observed = data.PendingHardwareHash ?? throw Invalid();
            // The polled receipt may be the same one or a successor that names the stored id as
            // previousReceiptId.
            if (Text(payload, "receiptId") != data.ReceiptId && (!payload.TryGetProperty("previousReceiptId", out JsonElement prev) || prev.GetString() != data.ReceiptId)) throw Invalid();
        }
        else { envelope = await Proof(http, data, observed, null, ct); payload = envelope.GetProperty("receipt"); }
        // In both branches the receipt must be based on the currently accepted hardware.
        Match(payload, data, observed); if (!Same(Text(payload, "baselineHardwareHash"), data.AcceptedHardwareHash)) throw Invalid();
        string state = Text(payload, "state");
        // "candidate" and any unlisted state are rejected here.
        if (state is not ("healthy" or "rebind-pending" or "revoked" or "conflict")) throw Invalid();
        DateTimeOffset expires = DateTimeOffset.Parse(Text(payload, "expiresAt"), CultureInfo.InvariantCulture);
        // A renewed lease may run at most nine hours ahead of now.
        if (expires <= Now || expires > Now.AddHours(9)) throw Invalid();
        // Only healthy adopts the observation as the accepted hash; rebind-pending keeps it as
        // pending. Legacy compatibility is cleared once the state is healthy.
        DeviceBindingData refreshed = data with
        {
            State = state,
            AcceptedHardwareHash = state == "healthy" ? observed : data.AcceptedHardwareHash,
            ReceiptId = Text(payload, "receiptId"), ReceiptSha256 = Text(payload, "receiptSha256"), ExpiresAt = expires.ToString("O"),
            PendingHardwareHash = state == "rebind-pending" ? observed : null,
            LegacyCompatibility = state != "healthy" && data.LegacyCompatibility,
            ReceiptEnvelope = envelope.GetRawText()
        };
        // When the server returns the same receipt, the stored envelope is reverified and kept, so
        // different formatting of the raw JSON doesn't count as a change.
        if (refreshed.ReceiptId == data.ReceiptId && refreshed.ReceiptSha256 == data.ReceiptSha256 && data.ReceiptEnvelope != null)
        {
            VerifyStoredLease(data);
            refreshed = refreshed with { ReceiptEnvelope = data.ReceiptEnvelope };
        }
        // Record equality decides whether to write; the key is opened from the old binding data.
        if (refreshed != data) { using IDeviceKeyProof key = store.Open(data); store.Write(refreshed, key); }
        return refreshed;
    }
    public async Task<DeviceActionProof> ProveActionAsync(HttpClient http, DeviceActionScope scope, CancellationToken ct, string? targetRoot = null)
    {
        // Only these two purposes with the etc-update audience are accepted. OperationId must be
        // non-blank and at most 128 characters, and the release, inventory and plan digests must
        // each pass the 64-character Hex check.
        bool updateAuthority = scope.Purpose is "update-admission" or "core-fresh-confirm";
        if (!updateAuthority || scope.Audience != "etc-update" || string.IsNullOrWhiteSpace(scope.OperationId) ||
            scope.OperationId.Length > 128 || !DeviceIdentityV2Store.Hex(scope.ReleaseSha256, 64) || !DeviceIdentityV2Store.Hex(scope.InventorySha256, 64) ||
            !DeviceIdentityV2Store.Hex(scope.PlanSha256, 64) || scope.Phase is not ("prepare" or "apply" or "core-confirm"))
            throw Invalid();
        DeviceBindingData data = store.Read()?.Data ??
            throw new DeviceContinuityException("identity-v2-not-bound", "기기 보호 키의 중앙 연속성 승인을 먼저 확인하세요. 원래 장치 등록은 보존했습니다.");
        // A blank targetRoot fails, and the root's hash must equal the bound one.
        if (string.IsNullOrWhiteSpace(targetRoot) || data.EtcRootSha256 != DeviceIdentityV2Store.RootHash(targetRoot)) throw Invalid();
        // The stored lease is reverified before the hardware comparison, so a tampered envelope
        // fails as invalid rather than as needing review.
        VerifyStoredLease(data);
        string observed = DeviceIdentityV2Store.HardwareHash(observeHardware?.Invoke() ?? DeviceHardwareSignal.Read());
        // A non-healthy state or changed hardware gets its own code, so callers can route it to
        // administrator approval.
        if (data.State != "healthy" || !Same(data.AcceptedHardwareHash, observed))
            throw new DeviceContinuityException("identity-v2-review", "현재 기기 신원 관측값의 관리자 승인이 필요합니다. 업데이트를 시작하지 않았습니다.");
        string securityDirectory = Path.GetDirectoryName(store.PathFor)!;
        string legacyPath = Path.Combine(securityDirectory, "server-identity.json");
        // The legacy identity file and the local TLS certificate come from the same directory as
        // the store file.
        DeviceIdentityV2Store.ReadLegacy(data, legacyPath);
        using System.Security.Cryptography.X509Certificates.X509Certificate2 cert = LocalTls.LoadExisting(securityDirectory);
        if (!Same(LocalTls.Fingerprint(cert), data.LegacyCertificateFingerprint)) throw Invalid();
        JsonElement envelope = await Proof(http, data, observed, scope, ct), receipt = envelope.GetProperty("receipt");
        Match(receipt, data, observed);
        // The receipt is a separate object from the challenge payload, so its echoed scope is
        // checked again.
        if (!receipt.TryGetProperty("actionScope", out JsonElement accepted) || !DeviceCanonicalJson.Bytes(accepted).SequenceEqual(DeviceCanonicalJson.Bytes(JsonSerializer.SerializeToElement(scope, Json)))) throw Invalid();
        DateTimeOffset issued = DateTimeOffset.Parse(Text(receipt, "issuedAt"), CultureInfo.InvariantCulture), expires = DateTimeOffset.Parse(Text(receipt, "expiresAt"), CultureInfo.InvariantCulture);
        // Proof window: issued no more than 30 s ahead, at least 2 s left, lifetime at most 45 s,
        // and expiry at most 75 s ahead. At 10:00:00, issued 09:59:50 with expiry 10:00:40 has a
        // 50 s lifetime and fails.
        if (issued > Now.AddSeconds(30) || expires <= Now.AddSeconds(2) || expires - issued > TimeSpan.FromSeconds(45) || expires > Now.AddSeconds(75)) throw Invalid();
        return new DeviceActionProof(Text(receipt, "machineProofId"), expires, Text(receipt, "receiptSha256"));
    }
    public async Task<DeviceActionProof> ProveSettingsAsync(
        HttpClient http,
        DeviceSettingsScope scope,
        string targetRoot,
        CancellationToken ct)
    {
        // OperationId is "ETCL2_" followed by 48 hex digits, 54 characters in all. RequestId is a
        // 32-digit GUID without hyphens. A claim must carry no receipt digest and a receipt phase
        // must carry one.
        if (scope.Audience is not "etc-local-settings" ||
            scope.OperationId.Length != 54 ||
            !scope.OperationId.StartsWith("ETCL2_", StringComparison.Ordinal) ||
            !scope.OperationId[6..].All(Uri.IsHexDigit) ||
            !Guid.TryParseExact(scope.RequestId, "N", out _) ||
            !DeviceIdentityV2Store.Hex(scope.RequestDigest, 64) ||
            scope.Phase is not ("claim" or "receipt") ||
            (scope.Phase == "claim" && scope.ReceiptDigest is not null) ||
            (scope.Phase == "receipt" && !DeviceIdentityV2Store.Hex(scope.ReceiptDigest, 64)) ||
            scope.TargetRootSha256 != DeviceIdentityV2Store.RootHash(targetRoot))
            throw Invalid();
        DeviceBindingData data = store.Read()?.Data ??
            throw new DeviceContinuityException("identity-v2-not-bound", "기기 신원 승인이 필요합니다.");
        VerifyStoredLease(data);
        string observed = DeviceIdentityV2Store.HardwareHash(observeHardware?.Invoke() ?? DeviceHardwareSignal.Read());
        // Unlike the action path, the hardware hash is compared exactly here, and the bound root
        // must equal the scope's root.
        if (data.State != "healthy" || data.AcceptedHardwareHash != observed || data.EtcRootSha256 != scope.TargetRootSha256)
            throw Invalid();
        string legacyPath = Path.Combine(Path.GetDirectoryName(store.PathFor)!, "server-identity.json");
        DeviceIdentityV2Store.ReadLegacy(data, legacyPath);
        using System.Security.Cryptography.X509Certificates.X509Certificate2 cert =
            LocalTls.LoadExisting(Path.GetDirectoryName(store.PathFor)!);
        if (LocalTls.Fingerprint(cert) != data.LegacyCertificateFingerprint) throw Invalid();
        // The action scope is passed as null, so the challenge payload must carry no action scope
        // and must echo this settings scope.
        JsonElement envelope = await Proof(http, data, observed, null, ct, scope), receipt = envelope.GetProperty("receipt");
        Match(receipt, data, observed);
        if (!receipt.TryGetProperty("settingsScope", out JsonElement accepted) ||
            !DeviceCanonicalJson.Bytes(accepted).SequenceEqual(
                DeviceCanonicalJson.Bytes(JsonSerializer.SerializeToElement(scope, Json)))) throw Invalid();
        DateTimeOffset issued = DateTimeOffset.Parse(Text(receipt, "issuedAt"), CultureInfo.InvariantCulture),
            expires = DateTimeOffset.Parse(Text(receipt, "expiresAt"), CultureInfo.InvariantCulture);
        // Same window as action proofs.
        if (issued > Now.AddSeconds(30) || expires <= Now.AddSeconds(2) ||
            expires - issued > TimeSpan.FromSeconds(45) || expires > Now.AddSeconds(75)) throw Invalid();
        return new DeviceActionProof(Text(receipt, "machineProofId"), expires, Text(receipt, "receiptSha256"));
    }
    /// <summary>
    /// These build a client on a store in the given or default security directory, with no
    /// hardware, clock or trust hooks.
    /// </summary>
    public static Task<DeviceActionProof> AcquireSettingsProofAsync(
        HttpClient http, DeviceSettingsScope scope, string targetRoot, CancellationToken ct,
        string? securityDirectory = null) =>
        new DeviceContinuityClient(new(securityDirectory ?? StoreSecurity.DefaultDirectory, null))
            .ProveSettingsAsync(http, scope, targetRoot, ct);
    public static Task<DeviceActionProof> AcquireActionProofAsync(HttpClient authorized, DeviceActionScope scope, CancellationToken ct, string? securityDirectory = null, string? targetRoot = null) =>
        new DeviceContinuityClient(new(securityDirectory ?? StoreSecurity.DefaultDirectory, null)).ProveActionAsync(authorized, scope, ct, targetRoot);
}
/// <summary>
/// Carries a stable Code next to the message, so callers can branch on it without parsing the text.
/// </summary>
public sealed class DeviceContinuityException(string code, string message) : InvalidOperationException(message)
{
    public string Code { get; } = code;
}
public sealed record DeviceLegacyIdentity(string ServerId, string HardwareKey, string CreatedAt);
