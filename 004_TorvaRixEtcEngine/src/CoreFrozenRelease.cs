/*
 * Records for a frozen core release, a staged update directory, an activation target and an action
 * scope, with JSON names fixed for System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace TorvaRix.EtcEngine;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, so these camelCase
/// names hold regardless of the serializer's naming policy.
/// </summary>
public sealed record CoreFrozenRelease(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("operationId")] string OperationId,
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("coreProtocol")] string CoreProtocol,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("launcherVersion")] string LauncherVersion,
    [property: JsonPropertyName("updaterVersion")] string UpdaterVersion,
    [property: JsonPropertyName("recipient")] CoreTransferRecipient Recipient,
    [property: JsonPropertyName("files")] CoreTransferFile[] Files)
{
    /// <summary>
    /// These init-only properties sit outside the constructor, so they stay null when the JSON
    /// omits them or no initializer sets them.
    /// </summary>
    [JsonPropertyName("coreInstallProtocol")] public string? CoreInstallProtocol { get; init; }
    [JsonPropertyName("localCandidate")] public LocalCandidateReference? LocalCandidate { get; init; }
    [JsonPropertyName("releaseSha256")] public string? ReleaseSha256 { get; init; }
}

/// <summary>
/// Has no JSON attributes, so its names follow the serializer options' naming policy.
/// </summary>
public sealed record CoreUpdateStage(
    CoreFrozenRelease Release,
    string Directory)
{
    public CoreActivationTarget? ActivationTarget { get; init; }
}

public sealed record CoreActivationTarget(
    [property: JsonPropertyName("etcRoot")] string EtcRoot,
    [property: JsonPropertyName("agentCanonicalPath")] string AgentCanonicalPath);

public sealed record CoreActionScope(
    [property: JsonPropertyName("purpose")] string Purpose,
    [property: JsonPropertyName("operationId")] string OperationId,
    [property: JsonPropertyName("releaseSha256")] string ReleaseSha256,
    [property: JsonPropertyName("inventorySha256")] string InventorySha256,
    [property: JsonPropertyName("planSha256")] string PlanSha256,
    [property: JsonPropertyName("phase")] string Phase,
    [property: JsonPropertyName("audience")] string Audience,
    [property: JsonPropertyName("targetRoot")] string TargetRoot);
