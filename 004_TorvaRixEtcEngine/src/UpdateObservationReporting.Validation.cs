/*
 * Defines the accepted shape of an update observation: a serializer setup that refuses unknown
 * JSON members, the closed set of reason codes, the id format, and Validate. Validate throws
 * InvalidDataException("observation-invalid") for any value that breaks a field range or a
 * cross-field rule. Enqueue calls Validate before serializing, so only values passing these checks
 * reach the outbox.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvaRix.EtcEngine;

/// <summary>Local user-layer outbox. The update transaction cannot depend on this.</summary>
public static partial class UpdateObservationReporting
{
    /// <summary>
    /// Web defaults bind camelCase property names case-insensitively, and Disallow makes
    /// deserialization throw on any JSON member with no matching property.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// Ordinal comparison, so reason codes must match in exact case and "None" is rejected.
    /// </summary>
    private static readonly HashSet<string> Reasons = new(StringComparer.Ordinal)
    {
        "none", "unknown-error", "auth-required", "permission-denied", "unsupported-version",
        "invalid-selection", "plan-changed", "request-unconfirmed", "offline", "network-unavailable",
        "transfer-failed", "content-invalid", "disk-space", "path-invalid", "ownership-unconfirmed",
        "process-busy", "backup-unavailable", "recovery-unavailable", "recovery-failed",
        "record-invalid", "storage-unavailable", "report-unconfirmed", "report-rejected",
        "version-unconfirmed", "operation-cancelled", "file-missing", "file-mismatch",
        "lock-busy", "handoff-rejected", "actor-changed", "capacity-hold", "receipt-unconfirmed"
    };

    /// <summary>
    /// Accepts exactly 32 lowercase hex digits with at least one nonzero digit, so an all-zero id
    /// or one with any uppercase letter fails.
    /// </summary>
    public static bool ValidId(string? id) => id is { Length: 32 } &&
        id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') &&
        id.Any(c => c is not '0');

    /// <summary>Rejects values outside the fixed schema, states and reason codes.</summary>
    public static void Validate(UpdateObservation value)
    {
        // CommandId and AttemptId must both be null or both be present. A present CommandId is
        // "ETCC-" plus 32 lowercase hex digits (5 + 32 = 37 characters). OccurredAt may be at most
        // five minutes ahead of the clock.
        if (value.SchemaVersion != 1 || !ValidId(value.EventId) || !ValidId(value.OperationId) ||
            value.Sequence is < 0 or > 1_000_000 ||
            value.Phase is not ("review" or "verify" or "report" or "receive" or "handoff" or
                "replace" or "restart" or "recovery-review" or "recovery-commit") ||
            value.EventState is not ("started" or "finished" or "failed" or "cancelled") ||
            value.FilesState is not ("unchanged" or "installed" or "restored" or "unknown") ||
            value.RecoveryState is not ("not-attempted" or "verified" or "failed" or "unknown") ||
            !Reasons.Contains(value.ReasonCode) ||
            value.EventState == "failed" && value.ReasonCode == "none" ||
            value.RecoveryState == "verified" && value.FilesState == "unknown" ||
            value.OccurredAt == default || value.OccurredAt > DateTimeOffset.UtcNow.AddMinutes(5) ||
            (value.CommandId is null) != (value.AttemptId is null) ||
            value.CommandId is not null && (!value.CommandId.StartsWith("ETCC-", StringComparison.Ordinal) ||
                value.CommandId.Length != 37 || !value.CommandId[5..].All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') ||
                !ValidId(value.AttemptId)))
            throw new InvalidDataException("observation-invalid");
    }
}
