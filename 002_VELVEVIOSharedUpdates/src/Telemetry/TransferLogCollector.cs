/*
 * Checks transfer-log uploads against an authenticated product, store and node before handing them
 * to a BenchmarkCollector, and reads them back with the same checks. Each uploaded item is
 * deserialized into a TransferLogEvent and validated. It is rejected if it repeats a field,
 * carries a field the normalized event would not serialize, or names a different actor. Per-item
 * rejections from validation and from storage are merged into one response, and product and store
 * form a length-prefixed scope key for storage.
 */
using System.IO.Compression;
using System.Text.Json;

namespace VELVEVIO.Shared.Updates.Telemetry;

/// <summary>Bounded authenticated-only transfer-log collector.</summary>
public sealed class TransferLogCollector
{
    /// <summary>
    /// Web defaults write camelCase names, which is why the read filter looks up the operationId
    /// property.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly BenchmarkCollector storage;

    public TransferLogCollector(string directory, int maximumSamplesPerNode = 1_000) =>
        storage = new BenchmarkCollector(directory, maximumSamplesPerNode);

    private static string Scope(string product, string store)
    {
        // The length prefixes keep keys distinct: product ab with store c gives 2:ab1:c, while
        // product a with store bc gives 1:a2:bc.
        if (string.IsNullOrWhiteSpace(product) || string.IsNullOrWhiteSpace(store) || product.Length > 100 || store.Length > 100) { throw new ArgumentException("invalid-authenticated-scope"); }
        return product.Length + ":" + product + store.Length + ":" + store;
    }
    public async Task<BenchmarkUploadResponse> AcceptAsync(string authenticatedProduct, string authenticatedStore, string authenticatedNode, BenchmarkUploadBatch batch, CancellationToken token = default)
    {
        var scope = Scope(authenticatedProduct, authenticatedStore);
        // Whole-batch faults throw instead of producing rejections: a schema other than 1, null
        // samples, or more than 100 items.
        if (batch.SchemaVersion != 1 || batch.Samples is null || batch.Samples.Count > 100) { throw new ArgumentException("invalid-transfer-log-batch"); }
        // Null items are caught first by the short-circuit; duplicate SampleIds compare ordinally,
        // so two samples with id a give one distinct id against a count of two.
        if (batch.Samples.Any(x => x is null) || batch.Samples.Select(x => x.SampleId).Distinct(StringComparer.Ordinal).Count() != batch.Samples.Count) { throw new ArgumentException("invalid-transfer-log-identities"); }
        var accepted = new List<BenchmarkUploadItem>(); var rejected = new List<BenchmarkUploadRejection>();
        foreach (var item in batch.Samples)
        {
            // Only the four listed exception types become per-item rejections;
            // InvalidDataException keeps its message, the others report invalid-transfer-log, and
            // any other exception leaves AcceptAsync.
            try
            {
                var normalized = JsonSerializer.Deserialize<TransferLogEvent>(item.Payload, Json)?.Validate();
                if (normalized is null) { throw new InvalidDataException("invalid-transfer-log"); }
                var fields = item.Payload.EnumerateObject().Select(x => x.Name).ToArray();
                // Permitted names are exactly those the normalized event serializes to, compared
                // case-sensitively, so a field such as ProductId that deserializes
                // case-insensitively is still rejected.
                var roundTrip = JsonSerializer.SerializeToElement(normalized, Json);
                var permitted = roundTrip.EnumerateObject().Select(x => x.Name).ToHashSet(StringComparer.Ordinal);
                if (fields.Distinct(StringComparer.Ordinal).Count() != fields.Length || fields.Any(x => !permitted.Contains(x))) { throw new InvalidDataException("unsupported-transfer-log-field"); }
                if (normalized.ProductId != authenticatedProduct || normalized.StoreId != authenticatedStore || normalized.NodeId != authenticatedNode) { throw new InvalidDataException("transfer-log-actor-mismatch"); }
                accepted.Add(item);
            }
            catch (Exception exception) when (exception is InvalidDataException or JsonException or ArgumentException or NullReferenceException) { rejected.Add(new(item?.SampleId ?? "", exception is InvalidDataException ? exception.Message : "invalid-transfer-log")); }
        }
        // Accepted items are resubmitted as a schema-1 batch under the scope key, and storage
        // rejections are appended after the validation rejections.
        var stored = await storage.AcceptAsync(scope, authenticatedNode, new(1, accepted), token);
        return new(stored.Accepted, rejected.Concat(stored.Rejected ?? []).ToArray());
    }
    public async Task<IReadOnlyList<TransferLogEvent>> ReadAsync(string authenticatedProduct, string authenticatedStore, string authenticatedNode, string? operationId = null, int maximumRecords = 1_000, CancellationToken token = default)
    {
        // The operationId filter runs on raw stored payloads and is checked again on the
        // normalized event.
        var raw = await storage.ReadAsync(Scope(authenticatedProduct, authenticatedStore), authenticatedNode, maximumRecords, token, payload => operationId is null || payload.GetProperty("operationId").GetString() == operationId);
        var events = new List<TransferLogEvent>();
        foreach (var payload in raw)
        {
            // A stored record that fails to deserialize or validate, or names another actor,
            // throws and fails the whole read instead of being skipped.
            var normalized = JsonSerializer.Deserialize<TransferLogEvent>(payload, Json)?.Validate() ?? throw new InvalidDataException("invalid-stored-transfer-log");
            if (normalized.ProductId != authenticatedProduct || normalized.StoreId != authenticatedStore || normalized.NodeId != authenticatedNode) { throw new InvalidDataException("stored-transfer-log-scope-mismatch"); }
            if (operationId is null || normalized.OperationId == operationId) { events.Add(normalized); }
        }
        return events;
    }
}
