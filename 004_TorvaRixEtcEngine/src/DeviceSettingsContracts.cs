/*
 * Two sealed positional records hold immutable string and timestamp fields, and instances with
 * identical field values compare equal.
 */
using System;

namespace TorvaRix.EtcEngine;
public sealed record DeviceSettingsScope(
    string OperationId,
    string RequestId,
    string RequestDigest,
    string Phase,
    string ReceiptDigest,
    string TargetRootSha256,
    string Audience);
public sealed record DeviceActionProof(string MachineProofId, DateTimeOffset ExpiresAt, string ReceiptSha256);
