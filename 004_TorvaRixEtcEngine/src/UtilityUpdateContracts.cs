/*
 * Defines two immutable records for a utility update: a grant with operation, release and hash
 * fields plus issue and expiry times, and a receipt that repeats those identifiers alongside
 * outcome, file verification, launch observation and recovery details.
 */
namespace TorvaRix.EtcEngine;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// BaselinePolicy is the only optional parameter and takes the value listed-only when a caller
/// leaves it out.
/// </summary>
public sealed record UtilityUpdateGrant(int SchemaVersion, string OperationId, string GrantId, string Utility, string ReleaseId,
    string Channel, string ReleaseSha256, string InventorySha256, string PlanSha256, string Phase,
    DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt, bool Accepted,
    string BaselinePolicy = "listed-only");

/// <summary>
/// System.Text.Json leaves BaseReceiptSha256 and ObservationType out of the output while they are
/// null, so receipts without them serialize without those properties.
/// </summary>
public sealed record UtilityUpdateReceipt(int SchemaVersion, string ReceiptId, string OperationId, string GrantId,
    string Utility, string ReleaseId, string Channel, string ReleaseSha256,
    string InventorySha256, string PlanSha256, string Outcome, bool FilesVerified,
    string LaunchObservation, string RecoveryState, DateTimeOffset FinishedAt,
    string ReceiptSha256 = "",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? BaseReceiptSha256 = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ObservationType = null);
