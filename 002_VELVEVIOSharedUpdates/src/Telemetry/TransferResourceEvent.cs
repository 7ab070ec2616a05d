using System.Text.Json.Serialization;

namespace VELVEVIO.Shared.Updates.Telemetry;

/// <summary>
/// One resource sample for one transfer: the CPU time and peak working set that a measured scope
/// used. Its context ties it to the product, store, node and operation it was taken for.
/// </summary>
public sealed record TransferResourceEvent(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] string SampleId,
    [property: JsonRequired] DateTimeOffset RecordedAt,
    [property: JsonRequired] TransferResourceContext Context,
    [property: JsonRequired] string ResourceMeasurementScope,
    double DurationSeconds,
    double? CpuSeconds = null,
    long? PeakWorkingSetBytes = null)
{
    /// <summary>Throws InvalidDataException at the first failed rule and returns this instance.</summary>
    public TransferResourceEvent Validate()
    {
        if (SchemaVersion != 1 || !Guid.TryParseExact(SampleId, "N", out _) || RecordedAt == default
            || Context is null || !double.IsFinite(DurationSeconds) || DurationSeconds < 0.0
            || CpuSeconds is { } cpu && (!double.IsFinite(cpu) || cpu < 0.0) || PeakWorkingSetBytes < 0)
            throw new InvalidDataException("invalid-resource-event");
        foreach (var value in new[] { Context.ProductId, Context.StoreId, Context.NodeId, Context.OperationId, Context.AttemptId,
                     Context.SourceGeneration, Context.PolicyTag, Context.EdgeId, ResourceMeasurementScope })
            if (string.IsNullOrWhiteSpace(value) || value.Length > 256 || value.Any(char.IsControl))
                throw new InvalidDataException("invalid-resource-identifier");
        Blocks.BlockManifest.Hash(Context.GrantSha256);
        return this;
    }
}
