/*
 * Checks an update release for the core files and makes sure it still holds before the files are
 * applied. Validate checks a frozen release: who it is for, its versions and its four file
 * entries. ValidateStage, FileMatches, BaselineMatches and GoalMatches compare staged, recorded
 * and installed files against that release. SaveGrant stores one grant record per staged file in
 * the stage directory. ConfirmCurrentAsync reads those records back, checks them with the registry
 * and, when a release digest is present, records a before-inventory, obtains a machine proof and
 * posts a confirmation whose acknowledgement must echo the same digests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using VELVEVIO.Shared.Updates;
using VELVEVIO.Shared.Updates.Blocks;
namespace TorvaRix.EtcEngine;

public static class CoreTransferContract
{
    /// <summary>
    /// Hook that ConfirmCurrentAsync calls with the action scope to get a proof string; if it is
    /// null when a confirmation is needed, that method throws instead of posting.
    /// </summary>
    public static Func<HttpClient, CoreActionScope, CancellationToken, Task<string>>? ActionProofProvider;
    /// <summary>
    /// Called by ValidateStage with the staged shortcut path and the receipt's Etc root, only when
    /// files are verified and the stage has an activation target; a null value at that point
    /// throws.
    /// </summary>
    public static Action<string, string>? CoreShortcutValidator;
    /// <summary>
    /// The exact set of managed files; callers sort before comparing, so order here does not
    /// matter. EtcAgent.exe is always resolved to the canonical agent path rather than under the
    /// Etc root.
    /// </summary>
    public static readonly string[] Names = ["EtcAgent.exe", "EtcLauncher.exe", "EtcAgentUpdater.exe", "EtcLauncher 콘솔.lnk"];
    public const string Protocol = "su-core-block-v1", InstallProtocol = "core-stage-receipt-v1";
    /// <summary>
    /// Serializes with the shared receipt options, reparses, and rewrites the JSON with object
    /// properties in ordinal order while arrays keep their order. For example {"b":1,"a":[2,1]}
    /// becomes {"a":[2,1],"b":1}, so equal values give equal bytes and digests.
    /// </summary>
    public static byte[] Canonical(object value)
    {
        static void Write(Utf8JsonWriter writer, JsonElement node)
        {
            switch (node.ValueKind)
            {
                case JsonValueKind.Object:
                    writer.WriteStartObject(); foreach (var p in node.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal)) { writer.WritePropertyName(p.Name); Write(writer, p.Value); } writer.WriteEndObject(); break;
                case JsonValueKind.Array:
                    writer.WriteStartArray(); foreach (var item in node.EnumerateArray()) Write(writer, item); writer.WriteEndArray(); break;
                default: node.WriteTo(writer); break;
            }
        }
        // The round trip through JsonDocument applies the shared naming options to anonymous
        // objects and records alike before the sort.
        using var document = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(value, AgentUpdateReceipts.Json));
        using var buffer = new MemoryStream();
        using var writer = new Utf8JsonWriter(buffer);
        Write(writer, document.RootElement);
        // The writer buffers internally, so it must flush before the stream's bytes are copied
        // out.
        writer.Flush();
        return buffer.ToArray();
    }
    /// <summary>
    /// Uppercase hex SHA-256 of the canonical bytes; BaselineMatches compares stored hashes with
    /// this exact casing.
    /// </summary>
    public static string Digest(object value) => Convert.ToHexString(SHA256.HashData(Canonical(value)));
    /// <summary>
    /// Only the listed fields enter the digest, so OperationId, Recipient and ReleaseSha256 do not
    /// affect it; two recipients of the same files and versions get the same value.
    /// </summary>
    public static string StableReleaseDigest(CoreFrozenRelease value) => Digest(new { SchemaVersion = 1, Product = "core", value.CoreProtocol, value.CoreInstallProtocol, value.Version, value.LauncherVersion, value.UpdaterVersion, Files = value.Files.Select(f => new { f.Name, f.Url, f.Sha256, f.Size, f.Version }) });
    /// <summary>
    /// Captures the size and hash of each managed file at the activation target. The first call
    /// writes core-before.json into the stage directory, and every later call must rebuild
    /// byte-identical JSON. Returns the hash of those JSON bytes.
    /// </summary>
    static string BeforeInventory(CoreUpdateStage stage)
    {
        var target = stage.ActivationTarget ?? throw new UnauthorizedAccessException("core-activation-target-required");
        var root = Path.GetFullPath(target.EtcRoot); var agent = Path.GetFullPath(target.AgentCanonicalPath);
        var rows = Names.Select(name =>
        {
            // The agent path comes from the canonical path, which may lie outside the Etc root;
            // the other files sit directly under the root.
            var path = name == "EtcAgent.exe" ? agent : Path.Combine(root, name);
            // Walks every ancestor up to the volume root; any existing directory that is a reparse
            // point aborts the inventory.
            for (var parent = new DirectoryInfo(Path.GetDirectoryName(path)!); parent != null; parent = parent.Parent)
                if (parent.Exists && (parent.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("core-before-linked-parent");
            try
            {
                if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new IOException("core-before-path-invalid");
                using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Same size cap that Validate applies to release entries.
                if (file.Length > 188_743_680) throw new IOException("core-before-size-limit");
                return new { name, path, size = (long?)file.Length, sha256 = (string?)Convert.ToHexString(SHA256.HashData(file)) };
            }
            catch (FileNotFoundException) { return new { name, path, size = (long?)null, sha256 = (string?)null }; }
            catch (DirectoryNotFoundException) { return new { name, path, size = (long?)null, sha256 = (string?)null }; }
        }).ToArray();
        // Canonical form makes the byte comparison with an earlier evidence file exact.
        var json = Canonical(new { root, agent, files = rows });
        var evidence = Path.Combine(stage.Directory, "core-before.json");
        if (File.Exists(evidence))
        {
            // An existing evidence file must be a plain file of at most 64 KiB whose bytes equal
            // the fresh inventory; any difference means a target file changed since the first
            // call.
            if ((File.GetAttributes(evidence) & FileAttributes.ReparsePoint) != 0 || new FileInfo(evidence).Length > 65536 || !File.ReadAllBytes(evidence).AsSpan().SequenceEqual(json)) throw new IOException("core-before-inventory-changed");
        }
        else
            using (var file = new FileStream(evidence, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                file.Write(json);
                file.Flush(true);
            }
        return Convert.ToHexString(SHA256.HashData(json));
    }
    /// <summary>
    /// Throws unless the release is bound to the given command, organization, device and node and
    /// every version and file entry has the required form.
    /// </summary>
    public static void Validate(CoreFrozenRelease value, string command, string organization, string device, string node)
    {
        // Each identifier must be non-blank, at most 256 characters and free of control
        // characters, and the command must equal the release's OperationId.
        if (value.SchemaVersion != 1 || value.Product != "core" || value.CoreProtocol != Protocol || value.CoreInstallProtocol != InstallProtocol || value.OperationId != command || value.Recipient == null || value.Recipient.OrganizationId != organization || value.Recipient.DeviceId != device || value.Recipient.NodeId != node || new[] { command, organization, device, node }.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 256 || x.Any(char.IsControl))) throw new UnauthorizedAccessException("core-frozen-identity-conflict");
        foreach (var version in new[] { value.Version, value.LauncherVersion, value.UpdaterVersion }) if (version == null || !Regex.IsMatch(version, @"^[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+$")) throw new InvalidDataException("core-frozen-version-invalid");
        // Exactly four entries whose names, once sorted, equal Names, so each file appears once.
        if (value.Files is not { Length: 4 } || !value.Files.Select(f => f.Name).Order().SequenceEqual(Names.Order())) throw new InvalidDataException("core-frozen-four-files-required");
        foreach (var file in value.Files)
        {
            if (file.Name == "EtcLauncher 콘솔.lnk" && file.Size > 65536) throw new InvalidDataException("core-shortcut-size-limit");
            // The launcher and updater carry their own versions; the agent and the shortcut both
            // use the main Version.
            var expected = file.Name == "EtcLauncher.exe" ? value.LauncherVersion : file.Name == "EtcAgentUpdater.exe" ? value.UpdaterVersion : value.Version;
            // The hash must be 64 hex characters and the size at least 1 byte and no more than the
            // cap. The URL must be HTTPS on the default port with no user info, query or fragment,
            // on the fixed host and under the download prefix. It is also checked after
            // unescaping, so a segment such as "%2E%2E" becomes ".." and is rejected.
            if (file.Version != expected || file.Size is < 1 or > 188_743_680 || file.Sha256 is not { Length: 64 } || !file.Sha256.All(Uri.IsHexDigit) || !Uri.TryCreate(file.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps || !url.IsDefaultPort || url.UserInfo != "" || url.Host != "www.vendor-updates.example" || url.Query != "" || url.Fragment != "" || !url.AbsolutePath.StartsWith("/downloads/etc-core/", StringComparison.Ordinal) || Uri.UnescapeDataString(url.AbsolutePath).Split('/').Any(p => p is "." or ".." || p.Contains('\\'))) throw new InvalidDataException("core-frozen-file-invalid");
        }
    }
    /// <summary>
    /// Returns false rather than throwing for any failure, including a missing file or an access
    /// error.
    /// </summary>
    public static bool FileMatches(string path, CoreTransferFile file)
    {
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
            using var stream = File.OpenRead(path);
            // Size and hash must match, with the hash compared case-insensitively. Files ending in
            // ".exe" must also carry the expected FileVersion; the shortcut skips that check.
            return stream.Length == file.Size && Convert.ToHexString(SHA256.HashData(stream)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase) && (!file.Name.EndsWith(".exe", StringComparison.Ordinal) || FileVersionInfo.GetVersionInfo(path).FileVersion == file.Version);
        }
        catch { return false; }
    }
    /// <summary>
    /// Checks that a receipt's core stage is consistent with its frozen release; with verifyFiles
    /// set it also rehashes the staged files and runs the shortcut validator.
    /// </summary>
    public static void ValidateStage(AgentUpdateReceipt receipt, bool verifyFiles)
    {
        var stage = receipt.CoreStage ?? throw new IOException("core-stage-required"); var release = stage.Release;
        // Only when an activation target exists: its root and agent path must resolve to the
        // receipt's own paths, compared without case.
        if (stage.ActivationTarget is { } target && (!Path.GetFullPath(target.EtcRoot).Equals(Path.GetFullPath(receipt.EtcRoot), StringComparison.OrdinalIgnoreCase) || !Path.GetFullPath(target.AgentCanonicalPath).Equals(Path.GetFullPath(receipt.CanonicalPath), StringComparison.OrdinalIgnoreCase))) throw new IOException("core-activation-target-receipt-conflict");
        if (release?.Recipient == null) throw new IOException("core-stage-release-required");
        // Organization and node are taken from the release itself, so for those two only the
        // format rules apply; command and device come from the receipt.
        Validate(release, receipt.CommandId, release.Recipient.OrganizationId, receipt.DeviceId, release.Recipient.NodeId);
        var directory = Path.GetFullPath(stage.Directory);
        // The stage directory must be fully qualified and named after AttemptId in "N" form. The
        // staged agent and updater must sit directly in it, and the receipt's versions and hashes
        // must equal the release's. Single cannot fail here because Validate already required each
        // name once.
        if (!Path.IsPathFullyQualified(stage.Directory) || Path.GetFileName(directory) != receipt.AttemptId.ToString("N") || !Path.GetFileName(receipt.CanonicalPath).Equals("EtcAgent.exe", StringComparison.OrdinalIgnoreCase) || !Path.GetFullPath(receipt.StagedPath).Equals(Path.Combine(directory, "EtcAgent.exe"), StringComparison.OrdinalIgnoreCase) || !Path.GetFullPath(receipt.UpdaterPath).Equals(Path.Combine(directory, "EtcAgentUpdater.exe"), StringComparison.OrdinalIgnoreCase) || release.Version != receipt.TargetVersion || release.LauncherVersion != receipt.LauncherVersion || release.UpdaterVersion != receipt.UpdaterVersion || !release.Files.Single(f => f.Name == "EtcAgent.exe").Sha256.Equals(receipt.ExpectedSha256, StringComparison.OrdinalIgnoreCase) || !release.Files.Single(f => f.Name == "EtcLauncher.exe").Sha256.Equals(receipt.LauncherSha256, StringComparison.OrdinalIgnoreCase) || !release.Files.Single(f => f.Name == "EtcAgentUpdater.exe").Sha256.Equals(receipt.UpdaterSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("core-stage-receipt-conflict");
        // Rejects the stage directory if it or any ancestor is a reparse point.
        for (var parent = new DirectoryInfo(directory); parent != null; parent = parent.Parent) if (parent.Exists && (parent.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("core-stage-linked-path");
        if (verifyFiles && release.Files.Any(file => !FileMatches(Path.Combine(directory, file.Name), file))) throw new IOException("core-stage-file-verification-failed");
        if (verifyFiles && stage.ActivationTarget != null) (CoreShortcutValidator ?? throw new IOException("core-shortcut-validator-required"))(Path.Combine(directory, "EtcLauncher 콘솔.lnk"), receipt.EtcRoot);
    }
    /// <summary>
    /// Reports whether the activation target still matches core-before.json; any exception,
    /// including a missing stage, yields false.
    /// </summary>
    public static bool BaselineMatches(AgentUpdateReceipt receipt)
    {
        try
        {
            // The bare IOException for a missing stage only routes control to the catch, which
            // returns false.
            var evidence = Path.Combine((receipt.CoreStage ?? throw new IOException()).Directory, "core-before.json");
            if (new FileInfo(evidence).Length > 65536 || (File.GetAttributes(evidence) & FileAttributes.ReparsePoint) != 0) return false;
            using var document = JsonDocument.Parse(File.ReadAllBytes(evidence)); var root = document.RootElement;
            if (!Path.GetFullPath(root.GetProperty("root").GetString()!).Equals(Path.GetFullPath(receipt.EtcRoot), StringComparison.OrdinalIgnoreCase) || !Path.GetFullPath(root.GetProperty("agent").GetString()!).Equals(Path.GetFullPath(receipt.CanonicalPath), StringComparison.OrdinalIgnoreCase)) return false;
            var files = root.GetProperty("files").EnumerateArray().ToArray();
            if (files.Length != 4 || !files.Select(f => f.GetProperty("name").GetString()).Order().SequenceEqual(Names.Order())) return false;
            foreach (var row in files)
            {
                var name = row.GetProperty("name").GetString()!;
                // Paths are recomputed from the receipt, and the stored path must resolve to the
                // same place.
                var path = name == "EtcAgent.exe" ? receipt.CanonicalPath : Path.Combine(receipt.EtcRoot, name);
                if (!Path.GetFullPath(row.GetProperty("path").GetString()!).Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) return false;
                var hash = row.GetProperty("sha256");
                // A null hash records that the file was absent, so it must still be absent now.
                if (hash.ValueKind == JsonValueKind.Null)
                {
                    if (File.Exists(path)) return false;
                    continue;
                }
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
                using var stream = File.OpenRead(path);
                // The stored hash was written by Convert.ToHexString, so an ordinal comparison
                // with the same uppercase form is enough.
                if (stream.Length != row.GetProperty("size").GetInt64() || Convert.ToHexString(SHA256.HashData(stream)) != hash.GetString()) return false;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// True when every installed file, at the canonical agent path or under the Etc root, equals
    /// its release entry; a null stage gives false.
    /// </summary>
    public static bool GoalMatches(AgentUpdateReceipt receipt)
    {
        var stage = receipt.CoreStage;
        return stage != null && stage.Release.Files.All(file => FileMatches(file.Name == "EtcAgent.exe" ? receipt.CanonicalPath : Path.Combine(receipt.EtcRoot, file.Name), file));
    }
    /// <summary>
    /// Records a verified transfer grant for one staged file as "&lt;name&gt;.core-grant.json" in
    /// the stage directory.
    /// </summary>
    public static void SaveGrant(CoreUpdateStage stage, CoreTransferFile file, UtilityTransferPlanResponse plan)
    {
        // The plan must belong to this operation and attempt, whose ID is the stage directory
        // name, and the file must be one of the release's entries by record equality.
        if (plan.OperationId != stage.Release.OperationId || plan.RegisteredAttemptId != Path.GetFileName(Path.GetFullPath(stage.Directory)) || !stage.Release.Files.Contains(file)) throw new IOException("core-verified-grant-stage-conflict");
        Validate(stage.Release, plan.OperationId, stage.Release.Recipient.OrganizationId, stage.Release.Recipient.DeviceId, stage.Release.Recipient.NodeId);
        var bytes = Convert.FromBase64String(plan.ManifestBytesBase64);
        // The decoded manifest must be between 1 byte and 1 MiB.
        if (bytes.Length is < 1 or > 1_048_576) throw new IOException("core-grant-manifest-limit");
        var manifest = JsonSerializer.Deserialize<BlockManifest>(bytes, AgentUpdateReceipts.Json)?.Validate() ?? throw new IOException("core-grant-manifest-missing");
        // The manifest must describe exactly this file, and the staged copy must already match it.
        if (!manifest.Sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase) || manifest.Length != file.Size || !FileMatches(Path.Combine(stage.Directory, file.Name), file)) throw new IOException("core-grant-file-manifest-or-version-conflict");
        // The same approval reference may not be recorded for two different files.
        foreach (var other in stage.Release.Files.Where(other => other.Name != file.Name))
        {
            var otherPath = Path.Combine(stage.Directory, other.Name + ".core-grant.json");
            if (!File.Exists(otherPath)) continue;
            if ((File.GetAttributes(otherPath) & FileAttributes.ReparsePoint) != 0 || new FileInfo(otherPath).Length > 16384) throw new IOException("core-grant-record-invalid");
            var previous = JsonSerializer.Deserialize<CoreVerifiedGrant>(File.ReadAllBytes(otherPath), AgentUpdateReceipts.Json) ?? throw new IOException("core-grant-record-invalid");
            if (previous.ApprovalReference == plan.ApprovalReference) throw new IOException("core-grant-reference-reused-for-another-file");
        }
        var verified = new CoreVerifiedGrant(file.Name, file.Sha256, file.Version, plan.ApprovalReference, plan.RegisteredAttemptId, plan.ExpiresAt, plan.StateRevision, plan.IssuerKeyId, plan.PublicKeySha256, plan.TrustConfigurationReference);
        var path = Path.Combine(stage.Directory, file.Name + ".core-grant.json");
        // A repeated save must match the stored record in everything except StateRevision, which
        // keeps the larger value: stored 5 and incoming 3 gives 5.
        if (File.Exists(path))
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > 16384) throw new IOException("core-grant-record-invalid");
            var previous = JsonSerializer.Deserialize<CoreVerifiedGrant>(File.ReadAllBytes(path), AgentUpdateReceipts.Json) ?? throw new IOException("core-grant-record-invalid");
            if (previous with { StateRevision = verified.StateRevision } != verified) throw new IOException("core-grant-record-conflict");
            verified = verified with { StateRevision = Math.Max(previous.StateRevision, verified.StateRevision) };
        }
        WriteGrant(path, verified);
    }
    /// <summary>
    /// Writes to a uniquely named pending file, flushes it to disk, then moves it over the target,
    /// so a reader sees either the old or the new record.
    /// </summary>
    private static void WriteGrant(string path, CoreVerifiedGrant grant)
    {
        var pending = path + ".pending-" + Guid.NewGuid().ToString("N");
        using (var output = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        { output.Write(JsonSerializer.SerializeToUtf8Bytes(grant, AgentUpdateReceipts.Json)); output.Flush(true); }
        File.Move(pending, path, true);
    }
    /// <summary>
    /// Confirms with the registry that the frozen release and every stored grant are still current,
    /// within a 20-second budget shared by all of its calls.
    /// </summary>
    public static async Task ConfirmCurrentAsync(HttpClient http, CoreUpdateStage stage, UtilityTransferTrust trust, CancellationToken token)
    {
        var registry = http.BaseAddress;
        // The client must point at one of the listed HTTPS hosts on the default port, without user
        // info, and carry an Authorization header.
        if (registry == null || registry.Scheme != "https" || !registry.IsDefaultPort || registry.UserInfo != "" || !new[]{"www.vendor-updates.example","vendor-updates.example","api.vendor-updates.example"}.Contains(registry.Host,StringComparer.OrdinalIgnoreCase) || http.DefaultRequestHeaders.Authorization == null) throw new UnauthorizedAccessException("core-activation-official-registration-required");
        using var budget=CancellationTokenSource.CreateLinkedTokenSource(token); budget.CancelAfter(TimeSpan.FromSeconds(20));
        var release = stage.Release;
        var prefix = "/api/v1/etc-agent/commands/" + Uri.EscapeDataString(release.OperationId) + "/";
        // The release is fetched again and must serialize identically to the frozen one, so any
        // server-side change stops activation.
        var current = await http.GetFromJsonAsync<CoreFrozenRelease>(prefix + "core-transfer-release", AgentUpdateReceipts.Json, budget.Token) ?? throw new IOException("core-activation-release-missing");
        Validate(current, release.OperationId, release.Recipient.OrganizationId, release.Recipient.DeviceId, release.Recipient.NodeId);
        if (JsonSerializer.Serialize(current, AgentUpdateReceipts.Json) != JsonSerializer.Serialize(release, AgentUpdateReceipts.Json)) throw new UnauthorizedAccessException("core-activation-frozen-release-changed");
        // references rejects a reused approval; grants feeds both the plan digest and the
        // confirmation body.
        var references = new HashSet<string>(StringComparer.Ordinal); var grants = new List<object>();
        foreach (var file in release.Files)
        {
            var path = Path.Combine(stage.Directory, file.Name + ".core-grant.json");
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > 16384) throw new IOException("core-grant-record-invalid");
            var grant = JsonSerializer.Deserialize<CoreVerifiedGrant>(await File.ReadAllBytesAsync(path, budget.Token), AgentUpdateReceipts.Json) ?? throw new IOException("core-grant-record-missing");
            // Each record must match its file and the configured trust key, carry an approval
            // reference of at most 256 characters, name this attempt, hold a revision of at least
            // 1 and not have expired.
            if (grant.FileName != file.Name || grant.Sha256 != file.Sha256 || grant.Version != file.Version || grant.IssuerKeyId != trust.KeyId || grant.PublicKeySha256 != trust.PublicKeySha256 || grant.TrustConfigurationReference != trust.ConfigurationReference || string.IsNullOrWhiteSpace(grant.ApprovalReference) || grant.ApprovalReference.Length > 256 || !Guid.TryParseExact(grant.AttemptId, "N", out _) || grant.AttemptId != Path.GetFileName(Path.GetFullPath(stage.Directory)) || grant.StateRevision < 1 || !DateTimeOffset.TryParse(grant.ExpiresAt, out var grantExpiry) || grantExpiry <= DateTimeOffset.UtcNow) throw new UnauthorizedAccessException("core-grant-record-binding-invalid-or-expired");
            if (!references.Add(grant.ApprovalReference)) throw new UnauthorizedAccessException("core-grant-record-reference-reused");
            var state = await http.GetFromJsonAsync<UtilityTransferState>(prefix + "transfer-grants/" + Uri.EscapeDataString(grant.ApprovalReference) + "/state", AgentUpdateReceipts.Json, budget.Token) ?? throw new IOException("core-grant-state-missing");
            // The server must report the grant active with the same expiry and a revision no lower
            // than the stored one. Its observed time may differ from the local clock by at most 90
            // seconds in either direction.
            if (state.SchemaVersion != 1 || state.OperationId != release.OperationId || state.ApprovalReference != grant.ApprovalReference || state.RegisteredAttemptId != grant.AttemptId || !state.Active || state.StateRevision < grant.StateRevision || state.ExpiresAt != grant.ExpiresAt || !DateTimeOffset.TryParse(state.ServerObservedAt, out var observed) || Math.Abs((DateTimeOffset.UtcNow - observed).TotalSeconds) > 90) throw new UnauthorizedAccessException("core-current-grant-inactive-or-conflicting");
            // Raises the stored revision so a later stored value is never lower than one already
            // seen.
            if (state.StateRevision > grant.StateRevision) WriteGrant(path, grant with { StateRevision = state.StateRevision });
            grants.Add(new { file.Name, grant.ApprovalReference, state.StateRevision });
        }
        // Only when a release digest or a local candidate is present; otherwise the method returns
        // after the grant checks without posting a confirmation.
        if (release.ReleaseSha256 != null || release.LocalCandidate != null)
        {
            // A local candidate's digest takes precedence over the computed stable digest, and any
            // stated ReleaseSha256 must equal the chosen value.
            var digest = release.LocalCandidate?.ReleaseSha256 ?? StableReleaseDigest(release);
            if (release.ReleaseSha256 != null && release.ReleaseSha256 != digest) throw new UnauthorizedAccessException("core-fresh-release-digest-conflict");
            // The inventory is recorded before the proof is requested, so the proof and the server
            // both bind to the files as they are before any change.
            var beforeInventory = CoreTransferContract.BeforeInventory(stage); var planDigest = CoreTransferContract.Digest(grants);
            var actionScope = new CoreActionScope("core-fresh-confirm", release.OperationId, digest, beforeInventory, planDigest, "apply", "etc-update", stage.ActivationTarget!.EtcRoot);
            var createProof = ActionProofProvider ?? throw new UnauthorizedAccessException("core-machine-proof-client-required");
            // A proof failure is rethrown as IOException carrying the inner type and message, and
            // it happens before any file is touched.
            string proof; try { proof = await createProof(http, actionScope, budget.Token); } catch (Exception ex) { throw new IOException("core-machine-proof-unconfirmed-before-file-mutation: " + ex.GetType().Name + " / " + ex.Message, ex); }
            using var confirmed = await http.PostAsJsonAsync("/api/v2/etc-agent/update-operations/" + Uri.EscapeDataString(release.OperationId) + "/core-confirm", new { schemaVersion = 2, machineProof = proof, releaseSha256 = digest, inventorySha256 = beforeInventory, planSha256 = planDigest, attemptId = Path.GetFileName(Path.GetFullPath(stage.Directory)), grants }, AgentUpdateReceipts.Json, budget.Token);
            confirmed.EnsureSuccessStatusCode();
            var ack = await confirmed.Content.ReadFromJsonAsync<CoreFreshAck>(AgentUpdateReceipts.Json, budget.Token) ?? throw new IOException("core-fresh-ack-missing"); var now = DateTimeOffset.UtcNow;
            // The acknowledgement must echo every digest and the attempt. It may be issued at most
            // 5 seconds ahead and at most 45 seconds ago, must not have expired, and may last at
            // most 45 seconds: issued 10 seconds ago and expiring in 30 seconds (a 40-second span)
            // passes.
            if (!ack.Accepted || ack.SchemaVersion != 2 || ack.OperationId != release.OperationId || ack.AttemptId != Path.GetFileName(Path.GetFullPath(stage.Directory)) || ack.ReleaseSha256 != digest || ack.InventorySha256 != beforeInventory || ack.PlanSha256 != planDigest || ack.IssuedAt > now.AddSeconds(5) || now - ack.IssuedAt > TimeSpan.FromSeconds(45) || ack.ExpiresAt <= now || ack.ExpiresAt - ack.IssuedAt > TimeSpan.FromSeconds(45)) throw new UnauthorizedAccessException("core-fresh-ack-binding-conflict");
            // A second inventory re-reads the four files against the evidence written by the first
            // call, so any change during the round trip throws.
            if (CoreTransferContract.BeforeInventory(stage) != beforeInventory) throw new IOException("core-before-inventory-changed-after-fresh");
            return;
        }
    }
}
