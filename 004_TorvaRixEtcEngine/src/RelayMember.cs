/*
 * Declares immutable records for relay membership: a reply carrying signed envelopes, a member's
 * discovery details within an ordered node list, and a grouping of an envelope with a member
 * record and block manifest.
 */
using VELVEVIO.Shared.Updates.Blocks;

namespace TorvaRix.EtcEngine;

/// <summary>
/// As a positional record it has value equality, but array fields such as OrderedNodes compare by
/// reference, not contents.
/// </summary>
public sealed record RelayMemberDiscovery(
    int SchemaVersion,
    string Protocol,
    string Purpose,
    string Product,
    string RelaySessionId,
    long ApprovedOrderRevision,
    RelayNode[] OrderedNodes,
    string Scope,
    int OrderIndex,
    string Role,
    RelayNode OwnNode,
    string OwnApprovalReference,
    string FileName,
    string PackageSha256,
    string ManifestSha256,
    string ManifestBytesBase64,
    bool PrefetchRequired,
    bool PrefetchSatisfied,
    string ReceiveState,
    string ControlState,
    string Reason,
    RelaySourceReport OwnReport,
    string OwnReportReceivedAt,
    long StateRevision,
    string SessionExpiresAt,
    string IssuedAt,
    string ExpiresAt,
    string IssuerKeyId);

public sealed record RelayMemberReply(int SchemaVersion, string Protocol, RelaySignedEnvelope[] Items);

/// <summary>
/// Only groups three values; the record itself runs no checks.
/// </summary>
public sealed record VerifiedRelayMember(
    RelaySignedEnvelope Signed,
    RelayMemberDiscovery Member,
    BlockManifest Manifest);
