/*
 * Declares two positional records that only carry data and compare by value: an acknowledgment
 * tied to three SHA-256 digests, and a grant for one file.
 */
namespace TorvaRix.EtcEngine;

/// <summary>
/// ExpiresAt is a DateTimeOffset here and can be compared directly with IssuedAt.
/// </summary>
public sealed record CoreFreshAck(int SchemaVersion, string OperationId, string AttemptId, string ReleaseSha256, string InventorySha256, string PlanSha256, bool Accepted, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt);
/// <summary>
/// ExpiresAt is a plain string here, unlike the acknowledgment's, so it must be parsed before any
/// time comparison.
/// </summary>
public sealed record CoreVerifiedGrant(string FileName, string Sha256, string Version, string ApprovalReference, string AttemptId, string ExpiresAt, long StateRevision, string IssuerKeyId, string PublicKeySha256, string TrustConfigurationReference);
