/*
 * Defines two immutable records: one holds a relay node's identifiers and source address, and the
 * other holds a signed envelope.
 */
using System.Text.Json;

namespace TorvaRix.EtcEngine;

public sealed record RelayNode(
    string OrganizationId,
    string ServerId,
    string DeviceId,
    string? CommandId,
    string TransferAttemptId,
    string SourceUrl,
    string CertificateSha256);

/// <summary>
/// The envelope bytes and the signature are stored as Base64 strings rather than byte arrays.
/// </summary>
public sealed record RelaySignedEnvelope(
    string EnvelopeBytesBase64,
    string SignatureBase64,
    string IssuerKeyId,
    string Algorithm,
    string PublicKeySha256);
