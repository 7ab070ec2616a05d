/*
 * A record of identifiers for one transfer event. JsonRequired makes deserialization fail whenever
 * any of the nine properties is absent.
 */
using System.Text.Json.Serialization;

namespace VELVEVIO.Shared.Updates.Telemetry;

public sealed record TransferResourceContext(
    [property: JsonRequired] string ProductId,
    [property: JsonRequired] string StoreId,
    [property: JsonRequired] string NodeId,
    [property: JsonRequired] string OperationId,
    [property: JsonRequired] string AttemptId,
    [property: JsonRequired] string SourceGeneration,
    [property: JsonRequired] string PolicyTag,
    [property: JsonRequired] string EdgeId,
    [property: JsonRequired] string GrantSha256);
