using System.Text.Json;
using System.Text.Json.Serialization;
using VELVEVIO.Shared.Updates.Blocks;

namespace TorvaRix.EtcEngine;

/// <summary>
/// Signed authorization to fetch one exact allowlisted native peer-cache file by trusted source origin.
/// Relay order and relay state remain coordination hints; this bootstrap carries the retained stable order.
/// </summary>
public sealed record RelaySourceBootstrap(
    int SchemaVersion, string Protocol, string Purpose, string Product,
    string RelaySessionId, long ApprovedOrderRevision, RelayNode[] OrderedNodes,
    string Scope, RelayNode Source, string SourceGrantId,
    string FileName, string PackageSha256,
    string ManifestSha256, string ManifestBytesBase64,
    UtilityTransferPlanResponse OriginTransferPlan, bool CacheOnly,
    long StateRevision, string IssuedAt, string ExpiresAt, string IssuerKeyId)
{
    /// <summary>
    /// Signed `slot=origin` transfer-attempt evidence restored for the governed finalize call.
    /// Older bootstrap envelopes omit this field and therefore leave cold origin attempt tracking inactive.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OriginTransferAttemptId { get; init; }
}

/// <summary>Gateway-scoped source-authorization response. The client may not select an origin.</summary>
public sealed record RelayBootstrapReply(int SchemaVersion, string Protocol, RelaySignedEnvelope[] Items);

/// <summary>Verified source authorization plus the block manifest it names.</summary>
public sealed record VerifiedRelayBootstrap(
    RelaySignedEnvelope Signed, RelaySourceBootstrap Bootstrap, BlockManifest Manifest);
