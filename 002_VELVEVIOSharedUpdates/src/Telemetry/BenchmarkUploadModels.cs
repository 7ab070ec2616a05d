/*
 * Immutable records for sending a versioned batch of benchmark samples and reading back which
 * samples were accepted or rejected.
 */
#nullable enable

using System.Collections.Generic;
using System.Text.Json;

namespace VELVEVIO.Shared.Updates.Telemetry;

/// <summary>
/// Each sample carries its SHA-256 text with its parsed JSON, and the Base64 copy of the original
/// JSON defaults to null.
/// </summary>
public sealed record BenchmarkUploadItem(
    string SampleId,
    string PayloadSha256,
    JsonElement Payload,
    string? OriginalJsonBase64 = null);

public sealed record BenchmarkUploadBatch(
    int SchemaVersion,
    IReadOnlyList<BenchmarkUploadItem> Samples);

public sealed record BenchmarkUploadAck(
    string SampleId,
    string PayloadSha256);

public sealed record BenchmarkUploadRejection(
    string SampleId,
    string ReasonCode);

/// <summary>
/// Rejected defaults to null, so readers must handle null as well as an empty list.
/// </summary>
public sealed record BenchmarkUploadResponse(
    IReadOnlyList<BenchmarkUploadAck> Accepted,
    IReadOnlyList<BenchmarkUploadRejection>? Rejected = null);
