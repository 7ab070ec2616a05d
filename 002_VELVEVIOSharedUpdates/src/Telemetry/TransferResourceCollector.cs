/*
 * Accepts and reads back transfer resource events on top of a BenchmarkCollector stored in a
 * "transfer-resource-v1" subdirectory. Each authenticated product and store pair maps to a
 * length-prefixed scope key. Each incoming sample is parsed strictly and must name the
 * authenticated product, store, node and sample id, or only that sample is rejected. Reads query
 * storage by scope and node, reparse every stored payload and throw if any names another actor.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VELVEVIO.Shared.Updates.Telemetry;

public sealed class TransferResourceCollector
{
    /// <summary>
    /// Disallow makes deserialization throw JsonException when a payload carries a property that
    /// TransferResourceEvent does not map.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    private readonly BenchmarkCollector storage;

    public TransferResourceCollector(string directory, int maximumSamplesPerNode = 1000) =>
        storage = new BenchmarkCollector(
            Path.Combine(directory, "transfer-resource-v1"),
            maximumSamplesPerNode);

    private static string Scope(string product, string store)
    {
        if (string.IsNullOrWhiteSpace(product)
            || string.IsNullOrWhiteSpace(store)
            || product.Length > 100
            || store.Length > 100)
        {
            throw new ArgumentException("invalid-authenticated-scope");
        }

        // The length prefixes keep pairs from colliding. For example, ("ab", "c") gives "2:ab1:c"
        // and ("a", "bc") gives "1:a2:bc", though plain joining would give "abc" for both.
        return $"{product.Length}:{product}{store.Length}:{store}";
    }

    private static TransferResourceEvent Parse(JsonElement payload)
    {
        // Runs before deserialization, so a payload that repeats a property name is rejected
        // instead of bound.
        CheckDuplicates(payload);
        return JsonSerializer.Deserialize<TransferResourceEvent>(payload, Json)?.Validate()
            ?? throw new InvalidDataException("resource-event-required");
    }

    /// <summary>
    /// Walks nested objects and arrays recursively. Each object gets its own name set, so the same
    /// name may appear in different objects.
    /// </summary>
    private static void CheckDuplicates(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);

            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new InvalidDataException("duplicate-resource-field");

                CheckDuplicates(property.Value);
            }

            return;
        }

        if (value.ValueKind == JsonValueKind.Array)
            foreach (var child in value.EnumerateArray())
                CheckDuplicates(child);
    }

    public async Task<BenchmarkUploadResponse> AcceptAsync(
        string authenticatedProduct,
        string authenticatedStore,
        string authenticatedNode,
        BenchmarkUploadBatch batch,
        CancellationToken token = default)
    {
        var scope = Scope(authenticatedProduct, authenticatedStore);

        // Any repeated sample id, null sample, more than 100 samples or a schema other than 1
        // fails the whole batch. An empty list passes.
        if (batch.SchemaVersion != 1
            || batch.Samples is null
            || batch.Samples.Count > 100
            || batch.Samples.Any(static x => x is null)
            || batch.Samples.Select(static x => x.SampleId).Distinct(StringComparer.Ordinal).Count()
                != batch.Samples.Count)
        {
            throw new ArgumentException("invalid-resource-batch");
        }

        var valid = new List<BenchmarkUploadItem>();
        var rejected = new List<BenchmarkUploadRejection>();

        foreach (var item in batch.Samples)
        {
            try
            {
                var resourceEvent = Parse(item.Payload);

                if (resourceEvent.Context.ProductId != authenticatedProduct
                    || resourceEvent.Context.StoreId != authenticatedStore
                    || resourceEvent.Context.NodeId != authenticatedNode
                    || resourceEvent.SampleId != item.SampleId)
                {
                    throw new InvalidDataException("resource-actor-mismatch");
                }

                valid.Add(item);
            }
            catch (Exception exception) when (
                exception is InvalidDataException
                or JsonException
                or ArgumentException
                or InvalidOperationException)
            {
                rejected.Add(new BenchmarkUploadRejection(item.SampleId, "invalid-resource-event-or-scope"));
            }
        }

        // Only the items that passed are forwarded, as a schema 1 batch, and the batch may be
        // empty.
        var result = await storage.AcceptAsync(
                scope,
                authenticatedNode,
                new BenchmarkUploadBatch(1, valid),
                token)
            .ConfigureAwait(false);

        // Local rejections come first, then storage's, and a null Rejected list counts as empty.
        return new BenchmarkUploadResponse(
            result.Accepted,
            rejected.Concat(result.Rejected ?? []).ToArray());
    }

    public async Task<IReadOnlyList<TransferResourceEvent>> ReadAsync(
        string authenticatedProduct,
        string authenticatedStore,
        string authenticatedNode,
        string? operationId = null,
        int maximumRecords = 1000,
        CancellationToken token = default)
    {
        var rows = await storage.ReadAsync(
                Scope(authenticatedProduct, authenticatedStore),
                authenticatedNode,
                maximumRecords,
                token,
                payload => operationId is null || payload.GetProperty("context").GetProperty("operationId").GetString() == operationId)
            .ConfigureAwait(false);

        var events = new List<TransferResourceEvent>();

        foreach (var payload in rows)
        {
            var item = Parse(payload);

            if (item.Context.ProductId != authenticatedProduct
                || item.Context.StoreId != authenticatedStore
                || item.Context.NodeId != authenticatedNode)
            {
                // A stored event for another product, store or node fails the whole read rather
                // than being skipped.
                throw new InvalidDataException("stored-resource-scope-mismatch");
            }

            if (operationId is null || item.Context.OperationId == operationId)
                events.Add(item);
        }

        return events;
    }
}
