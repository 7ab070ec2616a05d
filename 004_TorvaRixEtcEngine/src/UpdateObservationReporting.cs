/*
 * Keeps a machine-wide outbox of update observations, one immutable JSON file per event id.
 * Enqueue validates and serializes an event, runs the caller's protect callback on the directory,
 * then holds an exclusive lock file while it checks for clashes and writes. Each write first goes
 * to a unique pending file that is flushed to disk and then moved into place, after Safe has
 * rejected reparse points and Capacity has checked file count and total size. An optional scope
 * file binds the event to an actor and the SHA-256 of its exact bytes, and Matches compares that
 * binding against a server acknowledgement.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TorvaRix.EtcEngine;

/// <summary>
/// Machine-local writer ownership and immutable retry store. Different event ids
/// are never merged or replaced by this file-protection layer.
/// </summary>
public static partial class UpdateObservationReporting
{
    /// <summary>
    /// 8 MiB (8,388,608 bytes), summed over all top-level files in the directory, not only event
    /// files.
    /// </summary>
    private const long MaximumBytes = 8L * 1024 * 1024;

    public static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorvaRix", "ETCAgent", "update-observations");

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    private static T? Parse<T>(byte[] bytes)
    {
        using var document = JsonDocument.Parse(bytes);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("observation-object-required");
        var names = document.RootElement.EnumerateObject().Select(p => p.Name).ToArray();
        // The serializer matches names case-insensitively, so "eventId" and "EventId" would feed
        // the same property; any such pair is rejected before deserializing.
        if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length)
            throw new InvalidDataException("observation-duplicate-field");
        return JsonSerializer.Deserialize<T>(bytes, Json);
    }

    /// <summary>
    /// Walks from the file's parent directory up to the root. Directories that do not exist yet are
    /// skipped, so a path can be checked before it is created.
    /// </summary>
    private static void Safe(string path)
    {
        // Link/reparse points in the trust path and file itself are rejected.
        for (var current = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path))!);
             current is not null; current = current.Parent)
            if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("observation-linked-path");
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("observation-linked-file");
    }

    private static byte[] Read(string path)
    {
        Safe(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // This is the same 4096-byte limit that Enqueue applies to new events, and it is checked
        // before the buffer is allocated.
        if (stream.Length > 4096)
            throw new InvalidDataException("observation-size-limit");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    private static void Capacity(string directory, int added)
    {
        // Counts every top-level file, including the lock, scope and pending files, and
        // enumeration stops after 1001 names. The write is held at 1000 files, or when the
        // existing bytes plus the new ones exceed 8 MiB.
        var paths = Directory.EnumerateFiles(directory).Take(1001).ToArray();
        if (paths.Length >= 1000 ||
            paths.Any(p => File.GetAttributes(p).HasFlag(FileAttributes.ReparsePoint)) ||
            paths.Sum(p => new FileInfo(p).Length) + added > MaximumBytes)
            throw new IOException("observation-capacity-hold");
    }

    /// <summary>Atomic create of the ownership primitive before protection.</summary>
    private static FileStream Owner(string directory)
    {
        var path = Path.Combine(directory, ".outbox.lock");
        Safe(path);
        // FileShare.None makes any other open of the lock file fail while this stream is open, so
        // Enqueue calls on one directory run one at a time. The lock file is left in place
        // afterwards.
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>Create-new only; an existing file may be idempotent, never updated.</summary>
    private static void Save(string path, byte[] bytes)
    {
        Safe(path);
        if (File.Exists(path))
        {
            // An existing file is accepted only if it is byte-for-byte equal, so repeating the
            // same enqueue succeeds while different content under the same name fails.
            if (!Read(path).SequenceEqual(bytes))
                throw new InvalidDataException("observation-immutable-conflict");
            return;   // Equality is proven; promotion may continue idempotently.
        }
        Capacity(Path.GetDirectoryName(path)!, bytes.Length);
        var pending = path + ".pending-" + Guid.NewGuid().ToString("N");
        using (var stream = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            // Flush(true) pushes the bytes to disk before the move, so the final name only appears
            // with complete content.
            stream.Flush(true);
        }
        File.Move(pending, path);   // No-overwrite move.
    }

    private sealed record Binding(string ActorDeviceId, string PayloadSha256);

    /// <summary>Enqueue one validated event and its immutable actor/payload binding; never mutates by path.</summary>
    public static void Enqueue(UpdateObservation value, string directory, Action<string> protect,
        string? existingActor = null)
    {
        Validate(value);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        if (bytes.Length > 4096)
            throw new InvalidDataException("observation-size-limit");
        Safe(Path.Combine(directory, ".outbox.lock"));
        // The caller's protect action runs before any lock or outbox file is opened, and Safe
        // checks the lock path on both sides of it.
        protect(directory);
        // Re-check before touching existing outbox contents or creating a lock.
        Safe(Path.Combine(directory, ".outbox.lock"));
        using var owner = Owner(directory);
        var path = Path.Combine(directory, value.EventId + ".json");
        if (File.Exists(path))
        {
            // Same event id: only an identical payload passes, and no scope file is written on
            // this path.
            Save(path, bytes);
            return;
        }
        var paths = Directory.EnumerateFiles(directory, "*.json")
            .Take(1001).ToArray();
        if (paths.Length >= 1000)
            throw new IOException("observation-capacity-hold");
        foreach (var existing in paths)
        {
            var old = Parse<UpdateObservation>(Read(existing)) ??
                      throw new InvalidDataException("observation-invalid-existing");
            // One operation cannot record two events at the same sequence number.
            if (old.OperationId == value.OperationId && old.Sequence == value.Sequence)
                throw new InvalidDataException("observation-sequence-conflict");
        }
        // The scope file is written before the event file, so an event never appears on disk
        // without the binding it was enqueued with.
        if (!string.IsNullOrWhiteSpace(existingActor))
            Save(path + ".scope",
                JsonSerializer.SerializeToUtf8Bytes(new Binding(existingActor, Hash(bytes)), Json));
        Save(path, bytes);
    }

    /// <summary>
    /// PayloadSha256 is compared ignoring case because Hash produces uppercase hex.
    /// </summary>
    private static bool Matches(UpdateObservationAck ack, UpdateObservation value, Binding binding) =>
        ack is not null && ack.SchemaVersion == 1 && ack.Accepted &&
        ack.EventId == value.EventId && ack.OperationId == value.OperationId &&
        ack.ActorDeviceId == binding.ActorDeviceId &&
        string.Equals(ack.PayloadSha256, binding.PayloadSha256, StringComparison.OrdinalIgnoreCase) &&
        ack.ServerRecordedAt != default;

    /// <summary>Worker convenience: discover one notarized installed report without UI,
    /// installation, diagnostics, or update-source selection.</summary>
    public static Task<InstallerReportResult> TryExistingAgentAsync(string stateRoot,
        string? directory = null, CancellationToken token = default) =>
        InstallerOutcomeReporting.WithExistingAgentAsync(stateRoot,
            (transport, api, actor) => FlushAsync(transport, api, actor, directory ?? DirectoryPath, token));

    /// <summary>Rewrites a retry file in place after the capacity check.</summary>
    private static void SaveRetry(string path, byte[] bytes)
    {
        Safe(path);
        // Capacity counts the current file as well as the new bytes, so replacing a 3,000-byte
        // file with 3,000 bytes needs 6,000 bytes of room under the 8 MiB limit.
        Capacity(Path.GetDirectoryName(path)!, bytes.Length);
        var pending = path + ".pending-" + Guid.NewGuid().ToString("N");
        using (var stream = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(true);
        }
        File.Move(pending, path, true);   // Overwriting move.
    }
}
