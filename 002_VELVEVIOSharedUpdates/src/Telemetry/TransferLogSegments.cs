/*
 * Stores batches of telemetry records as newline-delimited JSON segment files in one directory,
 * each with a SHA-256 sidecar, and later hands segments with unacknowledged rows to
 * BenchmarkUploadPump. Appends and flushes both open the ".segments.lock" file with FileShare.None
 * for their whole run, so a concurrent second caller fails to open it and throws instead of
 * waiting. An append writes a ".pending" file, then the hash sidecar, and renames last. A flush
 * finds segments only by their GUID file name. It checks each segment's size, hash and ack file,
 * and uploads up to a per-call number of segments that still have unacknowledged rows.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VELVEVIO.Shared.Updates.Telemetry;

public sealed class TransferLogSegments
{
    /// <summary>
    /// Web defaults are shared by both append paths, so every stored row is serialized the same
    /// way.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string root;
    private readonly int maximumSegments;
    private readonly long maximumBytes;
    private readonly int segmentBytes;

    public TransferLogSegments(
        string directory,
        int maximumSegments = 1000,
        long maximumBytes = 64L * 1024 * 1024,
        int maximumSegmentBytes = 1024 * 1024)
    {
        // Accepted ranges are 1 to 10,000 segments, 16 KiB to 1 GiB in total, and 16 KiB to 8 MiB
        // per segment.
        if (maximumSegments is < 1 or > 10_000)
            throw new ArgumentException("invalid-log-limits");

        if (maximumBytes is < 16L * 1024 or > 1024L * 1024 * 1024)
            throw new ArgumentException("invalid-log-limits");

        if (maximumSegmentBytes is < 16 * 1024 or > 8 * 1024 * 1024)
            throw new ArgumentException("invalid-log-limits");

        // The path is resolved to a full path once, so later Path.Combine calls and link checks
        // all use the same absolute root.
        root = Path.GetFullPath(directory);
        this.maximumSegments = maximumSegments;
        this.maximumBytes = maximumBytes;
        segmentBytes = maximumSegmentBytes;

        Directory.CreateDirectory(root);

        // The check runs after CreateDirectory, so an existing directory that is a symbolic link
        // or junction is refused, not just newly created ones.
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("linked-log-root-rejected");
    }

    /// <summary>
    /// Each record is validated and serialized to UTF-8 before the lock is taken, and ToArray
    /// forces this up front, so an invalid record throws with nothing written.
    /// </summary>
    public Task<string> AppendAsync(IReadOnlyList<TransferLogEvent> records, CancellationToken token = default)
    {
        if (records is null || records.Count is < 1 or > 100)
            throw new ArgumentException("invalid-segment-batch");

        return AppendPayloadsAsync(
            records.Select(
                record =>
                {
                    record.Validate();
                    return JsonSerializer.SerializeToUtf8Bytes(record, Json);
                }).ToArray(),
            token);
    }

    /// <summary>
    /// Uses the same pipeline as AppendAsync for resource events, with the same limit of 1 to 100
    /// records.
    /// </summary>
    internal Task<string> AppendResourcesAsync(
        IReadOnlyList<TransferResourceEvent> records,
        CancellationToken token = default)
    {
        if (records is null || records.Count is < 1 or > 100)
            throw new ArgumentException("invalid-segment-batch");

        return AppendPayloadsAsync(
            records.Select(
                record =>
                {
                    record.Validate();
                    return JsonSerializer.SerializeToUtf8Bytes(record, Json);
                }).ToArray(),
            token);
    }

    private async Task<string> AppendPayloadsAsync(IReadOnlyList<byte[]> records, CancellationToken token)
    {
        if (records.Count is < 1 or > 100)
            throw new ArgumentException("invalid-segment-batch");

        using var owner = new FileStream(
            Path.Combine(root, ".segments.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);

        var newRows = new List<byte[]>();
        var estimatedEncodedBytes = 0;

        foreach (var row in records)
        {
            // Caps each row at 16 KiB, so 100 rows stay far below the largest per-segment limit.
            if (row.Length > 16 * 1024)
                throw new InvalidDataException("sample-too-large");

            checked
            {
                // The extra byte counts each row's trailing newline. For example, three 1,000-byte
                // rows give 3,003.
                estimatedEncodedBytes += row.Length + 1;
            }

            newRows.Add(row);
        }

        // Each row must have a string "sampleId" at its root, or GetProperty throws. Only repeats
        // within this batch are caught, not repeats in existing segments.
        var duplicateCount = records.Select(
            static record =>
            {
                using var document = JsonDocument.Parse(record);
                return document.RootElement.GetProperty("sampleId").GetString();
            }).Distinct(StringComparer.Ordinal).Count();

        if (duplicateCount != records.Count)
            throw new InvalidDataException("duplicate-segment-sample");

        // Everything except the lock file is counted, including ".sha256", ".acks.jsonl" and
        // leftover ".pending" files. Taking one more than four times the segment limit lets the
        // check below detect overflow without listing the whole directory.
        var existing = Directory.EnumerateFiles(root)
            .Where(static file => Path.GetFileName(file) != ".segments.lock")
            .Take(maximumSegments * 4 + 1)
            .ToArray();

        if (existing.Any(file => (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0))
            throw new IOException("linked-log-file-rejected");

        // Active segments are ".jsonl" files that are not ack files. A ".jsonl.pending" file ends
        // in ".pending", so it is not counted here.
        var activeCount = existing.Count(
            static file => file.EndsWith(".jsonl", StringComparison.Ordinal)
                && !file.EndsWith(".acks.jsonl", StringComparison.Ordinal));

        var currentBytes = existing.Sum(file => new FileInfo(file).Length);

        // Three times the batch plus 4,096 bytes is reserved. For example, with a 16,384-byte
        // limit, 10,000 bytes present and a 1,000-byte batch, 10,000 + 3,000 + 4,096 = 17,096
        // exceeds the limit, so the append is held.
        if (existing.Length > maximumSegments * 4
            || estimatedEncodedBytes > segmentBytes
            || activeCount >= maximumSegments
            || currentBytes + (long)estimatedEncodedBytes * 3 + 4096 > maximumBytes)
        {
            throw new IOException("transfer-log-capacity-hold");
        }

        // The GUID "N" name is what FlushAsync uses to recognize segment files.
        var path = Path.Combine(root, Guid.NewGuid().ToString("N") + ".jsonl");
        var temporary = path + ".pending";
        using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            foreach (var row in newRows)
            {
                await file.WriteAsync(row, token);
                // Every row, including the last, ends with LF, so File.ReadAllLines later returns
                // exactly one line per row.
                await file.WriteAsync(new byte[] { 0x0A }, token);
            }

            // Flush(true) pushes the data to disk before it is hashed and published.
            file.Flush(true);
        }

        // The hash is taken over the bytes read back from disk, as 64 uppercase hex characters,
        // which is the form FlushAsync compares against.
        var hash = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(temporary, token)));

        // The sidecar is written before the rename, so a published ".jsonl" already has its
        // ".sha256". If a step fails before the rename, the leftover files still count toward
        // capacity.
        using (var metadata = new FileStream(path + ".sha256", FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await metadata.WriteAsync(Encoding.ASCII.GetBytes(hash), token);
            metadata.Flush(true);
        }

        // The rename is the step that makes the segment visible to FlushAsync, which only
        // enumerates "*.jsonl".
        File.Move(temporary, path);
        return path;
    }

    /// <summary>
    /// Returns the sum of the counts BenchmarkUploadPump reports for the segments it was given in
    /// this call.
    /// </summary>
    public async Task<int> FlushAsync(
        Uri endpoint,
        HttpClient authenticatedClient,
        int maximumSegmentsPerCall = 4,
        CancellationToken token = default,
        Action<BenchmarkUploadRejection>? reportRejected = null)
    {
        if (maximumSegmentsPerCall is < 1 or > 32)
            throw new ArgumentOutOfRangeException(nameof(maximumSegmentsPerCall));

        using var owner = new FileStream(
            Path.Combine(root, ".segments.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);

        // Ack files such as "<guid>.jsonl.acks.jsonl" fail the GUID test on their name without the
        // extension and are skipped. The remaining segments are processed in order of last write
        // time, then by ordinal path.
        var candidates = Directory.EnumerateFiles(root, "*.jsonl")
            .Where(static file => Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out _))
            .Take(maximumSegments + 1)
            .OrderBy(static file => File.GetLastWriteTimeUtc(file))
            .ThenBy(static file => file, StringComparer.Ordinal)
            .ToArray();

        // If there are more segments than the limit, the flush stops before uploading anything.
        if (candidates.Length > maximumSegments)
            throw new IOException("transfer-log-capacity-hold");

        var accepted = 0;
        var visited = 0;

        foreach (var path in candidates)
        {
            token.ThrowIfCancellationRequested();

            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("linked-log-file-rejected");

            // No append can produce a segment larger than segmentBytes, so a larger file is
            // treated as conflicting.
            if (new FileInfo(path).Length > segmentBytes)
                throw new InvalidDataException("segment-size-conflict");

            var hashFile = path + ".sha256";
            var actual = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(path, token)));

            if ((File.Exists(hashFile) && (File.GetAttributes(hashFile) & FileAttributes.ReparsePoint) != 0))
                throw new IOException("linked-log-metadata-rejected");

            var ackPath = path + ".acks.jsonl";

            if (File.Exists(ackPath)
                && (new FileInfo(ackPath).Length > 8L * 1024 * 1024
                    || (File.GetAttributes(ackPath) & FileAttributes.ReparsePoint) != 0))
            {
                throw new InvalidDataException("segment-ack-size-or-link-conflict");
            }

            // The sidecar must exist, be exactly 64 bytes and match the recomputed hash by ordinal
            // comparison. Any change after the append throws and ends the whole flush.
            if (!File.Exists(hashFile)
                || new FileInfo(hashFile).Length != 64
                || actual != await File.ReadAllTextAsync(hashFile, token))
            {
                throw new InvalidDataException("segment-hash-conflict");
            }

            // Ack lines are read with the default serializer options, not the Web options used for
            // the rows.
            var acked = File.Exists(path + ".acks.jsonl")
                ? (await File.ReadAllLinesAsync(path + ".acks.jsonl", token))
                    .Select(x => JsonSerializer.Deserialize<BenchmarkUploadAck>(x)!).ToArray()
                : Array.Empty<BenchmarkUploadAck>();

            var rows = await File.ReadAllLinesAsync(path, token);

            // A segment holds at most 100 rows, so more than 100 acks, a null ack or a repeated
            // ack sample id is rejected.
            if (acked.Length > 100
                || acked.Any(static x => x is null)
                || acked.Select(static x => x.SampleId).Distinct(StringComparer.Ordinal).Count() != acked.Length)
            {
                throw new InvalidDataException("segment-ack-scope-conflict");
            }

            foreach (var ack in acked)
            {
                // Each ack must match a row by sampleId and by the SHA-256 of that line's UTF-8
                // text without its newline. An ack for an unknown or changed row throws.
                if (!rows.Any(
                    line =>
                    {
                        using var document = JsonDocument.Parse(line);
                        return document.RootElement.GetProperty("sampleId").GetString() == ack.SampleId
                            && Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(line))) == ack.PayloadSha256;
                    }))
                    throw new InvalidDataException("segment-ack-scope-conflict");
            }

            // A segment whose rows all have matching acks is skipped and does not count toward
            // maximumSegmentsPerCall.
            if (!rows.All(
                line =>
                {
                    using var document = JsonDocument.Parse(line);
                    var id = document.RootElement.GetProperty("sampleId").GetString();
                    var sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(line)));
                    return acked.Any(x => x.SampleId == id && x.PayloadSha256 == sha);
                }))
            {
                // With a limit of 4, the first four pending segments upload while visited is 0 to
                // 3, and the fifth sees 4 ≥ 4 and stops the loop.
                if (visited++ >= maximumSegmentsPerCall)
                    break;

                // The token and the reportRejected callback are passed through to the pump with
                // each segment path.
                accepted += await BenchmarkUploadPump.FlushAsync(
                    path,
                    endpoint,
                    authenticatedClient,
                    token,
                    100,
                    reportRejected);
            }
        }

        return accepted;
    }
}
