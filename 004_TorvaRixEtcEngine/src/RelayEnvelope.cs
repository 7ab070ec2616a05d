/*
 * Declares an immutable positional record that bundles a relay session's ordered nodes, source and
 * recipient, package and manifest hashes, base64 manifest bytes and string timestamps.
 */
using System.Text.Json;
using TorvaRix.EtcEngine;

namespace TorvaRix.EtcEngine;

/// <summary>
/// Generated record equality compares OrderedNodes and SkippedOrderIndexes by array reference, so
/// two envelopes with equal contents but separate arrays are unequal.
/// </summary>
public sealed record RelayEnvelope(
    int SchemaVersion,
    string Protocol,
    string Product,
    string RelaySessionId,
    long ApprovedOrderRevision,
    RelayNode[] OrderedNodes,
    string Scope,
    string SelectionPolicy,
    RelayNode Source,
    string SourceGrantId,
    RelayNode Recipient,
    string ApprovalReference,
    string PackageSha256,
    string ManifestSha256,
    string ManifestBytesBase64,
    long StateRevision,
    int[] SkippedOrderIndexes,
    string IssuedAt,
    string ExpiresAt,
    string IssuerKeyId,
    string OperationId,
    string TransferAttemptId);
