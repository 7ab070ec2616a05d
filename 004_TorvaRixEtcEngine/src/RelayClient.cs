/*
 * Declares immutable positional records for relay data: an acknowledgement of a submitted report,
 * a snapshot of a relay session's source state, and a bundle holding a signed envelope, its
 * envelope, manifest and envelope hash.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using VELVEVIO.Shared.Updates.Blocks;

namespace TorvaRix.EtcEngine;

/// <summary>
/// Timestamps are kept as strings, so no parsing happens here.
/// </summary>
public sealed record RelayReportAck(bool Accepted,bool Duplicate,string RelaySessionId,string SourceDeviceId,long Sequence,string PayloadSha256,long StateRevision,string ServerRecordedAt,string ControlState,string Reason);
public sealed record RelaySourceState(string RelaySessionId,long StateRevision,string ControlState,string Reason,
    string ServerObservedAt,string ExpiresAt,RelayNode Source,string SourceGrantId,string PackageSha256,string ManifestSha256,
    RelaySourceReport Report,RelayNode Recipient,string ApprovalReference,int SchemaVersion,string Protocol,string OperationId,
    string? TransferAttemptId,bool Active,bool Paused,bool Revoked);
/// <summary>
/// OriginTransferAttemptId is outside the positional list, so it defaults to null unless set by an
/// initializer or with-expression.
/// </summary>
public sealed record VerifiedRelay(RelaySignedEnvelope Signed,RelayEnvelope Envelope,BlockManifest Manifest,string EnvelopeSha256) { public string? OriginTransferAttemptId{get;init;} }
