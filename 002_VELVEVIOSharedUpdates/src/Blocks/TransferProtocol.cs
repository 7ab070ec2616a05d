/*
 * Declares immutable positional records for a streaming block transfer: a grant, the identity a
 * receiver expects, per-block transfer records and a signed payload wrapper, holding data only and
 * sharing GrantSha256 as a field.
 */
using System;
using System.Collections.Generic;

namespace VELVEVIO.Shared.Updates.Blocks;

public sealed record StreamingTransferGrant(int SchemaVersion, string ProductId, string OperationId, string ApprovalReference, string SourceGeneration, string SenderDeviceId, long Length, int BlockBytes, DateTimeOffset ExpiresAt, RelayNetworkMode NetworkMode, IReadOnlyList<RelayApprovedDevice> Targets);
public sealed record StreamingExpectedIdentity(string ProductId, string OperationId, string ApprovalReference, string SourceGeneration, string SenderDeviceId, RelayNetworkMode NetworkMode, RelayApprovedDevice Receiver, string GrantSha256);
public sealed record StreamingTransferRecord(int SchemaVersion, StreamingRecordKind Kind, string GrantSha256, string PreviousRecordSha256, int Index, long Offset, int Length, string BlockSha256, string WholeSha256, int BlockCount);
/// <summary>
/// Generated record equality compares these two arrays by reference, not by their bytes.
/// </summary>
public sealed record SignedStreamingRecord(byte[] Payload, byte[] Signature);
