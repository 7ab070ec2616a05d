/*
 * Holds the result of one agent update attempt for JSON serialization.
 */
using System.Text.Json.Serialization;

namespace TorvaRix.EtcEngine;

/// <summary>
/// The five nullable readiness fields carry the same names as AgentStartupReadiness and are left
/// out of the written JSON while null.
/// </summary>
public sealed record AgentUpdateOutcome(Guid AttemptId, string TargetVersion, string ExpectedSha256,
    string Outcome, string FailureCode, string Message, DateTimeOffset FinishedAt,
    bool RecoveryVerified = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? StartupVerified = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? OperationalReady = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Readiness = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? RegistrationState = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ReasonCode = null);
