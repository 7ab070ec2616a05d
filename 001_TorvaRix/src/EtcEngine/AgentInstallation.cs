/*
 * Handles the standalone Agent's fixed location, startup-readiness wait, data-root resolution,
 * discovery of existing executables and removal of legacy files. CleanupLegacyFiles copies every
 * file of each legacy directory into a backup under the destination and verifies each copy by
 * SHA-256. Only then does it re-hash and delete the originals. RemoveEmptyLegacyTree afterwards
 * deletes only directories that are empty. Both go through SafeDirectory and Collect, which refuse
 * relative, network, drive-root and reparse-point paths. Failures are returned as status strings
 * rather than thrown.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorvaRix.EtcEngine;

/// <summary>기존 단일 파일을 제어하지 않는 독립 Agent로 복원 — Restore an existing single-file Agent without controller integration.</summary>
public static class AgentInstallation
{
    /// <summary>ETC가 고정한 독립 Agent 설치 폴더 — Fixed standalone Agent directory.</summary>
    public const string DirectoryPath = @"D:\SYSLINK\TorvaRix\ETCAgent";
    /// <summary>
    /// Name of the file inside an Agent folder whose text content is that Agent's ETC data root
    /// path.
    /// </summary>
    public const string RootMarker = "etc-root.txt";

    /// <summary>
    /// Does nothing unless ready is true. testDirectories replaces the default CleanupDirectories
    /// list. Each candidate is handled in its own try, so one failure becomes a CLEANUP_PENDING
    /// line and the loop moves on. Files deleted before the failure stay deleted, and their backups
    /// remain.
    /// </summary>
    internal static string CleanupLegacyFiles(string etcRoot, string destination, bool ready, System.Collections.Generic.IEnumerable<string>? testDirectories = null)
    {
        if (!ready) return "SKIPPED: new Agent readiness not confirmed";
        var results = new System.Collections.Generic.List<string>();
        foreach (var candidateText in testDirectories ?? CleanupDirectories)
        {
            try
            {
                var candidate = SafeDirectory(candidateText);
                var stable = SafeDirectory(destination);
                var data = SafeDirectory(etcRoot);
                // The cleanup target must not equal, contain or sit inside the install destination
                // or the data root.
                if (Overlaps(candidate, stable) || Overlaps(candidate, data)) throw new System.IO.IOException("Protected installation/data path overlaps cleanup target");
                if (!System.IO.Directory.Exists(candidate)) continue;
                // A legacy folder whose marker points at a different data root is refused.
                if (System.IO.File.Exists(System.IO.Path.Combine(candidate, RootMarker)) && !DataRoot(candidate).Equals(data, System.StringComparison.OrdinalIgnoreCase)) throw new System.IO.IOException("Different ETC data root; cleanup refused");
                var files = new System.Collections.Generic.List<string>(); Collect(candidate, files);
                if (files.Count == 0) continue;
                // Each candidate gets its own folder, destination\CleanupBackups\<32 hex GUID>.
                // The folder records the source directory in source.txt.
                var backup = System.IO.Path.Combine(stable, "CleanupBackups", System.Guid.NewGuid().ToString("N")); SafeDirectory(backup); System.IO.Directory.CreateDirectory(backup);
                System.IO.File.WriteAllText(System.IO.Path.Combine(backup, "source.txt"), candidate);
                foreach (var file in files)
                {
                    SafeDirectory(System.IO.Path.GetDirectoryName(file)!);
                    if ((System.IO.File.GetAttributes(file) & System.IO.FileAttributes.ReparsePoint) != 0) throw new System.IO.IOException("Linked file; cleanup refused");
                    // The relative layout is kept. For example, candidate\logs\a.txt is copied to
                    // backup\Files\logs\a.txt.
                    var to = System.IO.Path.Combine(backup, "Files", System.IO.Path.GetRelativePath(candidate, file)); System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(to)!);
                    // FileShare.Read blocks writers during the copy. The input is rewound so that
                    // both the source and the copy are hashed in full.
                    using (var input = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    { using (var output = System.IO.File.Create(to)) input.CopyTo(output); input.Position = 0; using var verified = System.IO.File.OpenRead(to); if (!System.Security.Cryptography.SHA256.HashData(input).SequenceEqual(System.Security.Cryptography.SHA256.HashData(verified))) throw new System.IO.IOException("Cleanup backup verification failed"); }
                }
                // Deletion is a second pass, so nothing is removed unless every file in the
                // candidate has been backed up and verified.
                var removed = 0;
                foreach (var file in files)
                {
                    SafeDirectory(System.IO.Path.GetDirectoryName(file)!);
                    if ((System.IO.File.GetAttributes(file) & System.IO.FileAttributes.ReparsePoint) != 0) throw new System.IO.IOException("Linked file; cleanup refused");
                    var backupFile = System.IO.Path.Combine(backup, "Files", System.IO.Path.GetRelativePath(candidate, file));
                    // If a file's content changed since it was backed up, deletion stops with the
                    // remaining files kept.
                    using (var left = System.IO.File.OpenRead(file))
                    using (var right = System.IO.File.OpenRead(backupFile)) if (!System.Security.Cryptography.SHA256.HashData(left).SequenceEqual(System.Security.Cryptography.SHA256.HashData(right))) throw new System.IO.IOException("File changed after backup; cleanup paused");
                    // Revalidate immediately before the deletion mutation. This narrows the TOCTOU window and refuses concurrent linked-file replacement.
                    System.IO.File.SetAttributes(file, System.IO.File.GetAttributes(file) & ~System.IO.FileAttributes.ReadOnly);
                    // The read-only flag was cleared just above so that Delete does not fail on
                    // read-only files.
                    System.IO.File.Delete(file); removed++;
                }
                // Directories are kept here; RemoveEmptyLegacyTree deletes them later.
                results.Add($"CLEANUP_OK source={candidate} files={removed} backup={backup}; directories retained");
            }
            catch (System.Exception ex) { results.Add($"CLEANUP_PENDING source={candidateText}: {ex.Message}"); }
        }
        return string.Join(System.Environment.NewLine, results);
    }

    /// <summary>
    /// The separator suffix keeps D:\A from matching D:\AB, while D:\A\B still counts as
    /// overlapping D:\A.
    /// </summary>
    private static bool Overlaps(string a, string b)
        => a.Equals(b, System.StringComparison.OrdinalIgnoreCase) || a.StartsWith(b + System.IO.Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase) || b.StartsWith(a + System.IO.Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes only the empty directories of a legacy tree, deepest first.
    /// Non-empty directories are retained.
    /// </summary>
    internal static string RemoveEmptyLegacyTree(string etcRoot, string destination, string candidate)
    {
        try
        {
            var candidateRoot = SafeDirectory(candidate);
            var stable = SafeDirectory(destination);
            var data = SafeDirectory(etcRoot);
            if (Overlaps(candidateRoot, stable) || Overlaps(candidateRoot, data)) throw new System.IO.IOException("Protected installation/data path overlaps cleanup target");
            if (!System.IO.Directory.Exists(candidateRoot)) return "EMPTY_TREE_OK already absent: " + candidateRoot;
            var files = new System.Collections.Generic.List<string>();
            // Collect throws on any reparse point in the tree, so a linked entry stops the method
            // before anything is deleted.
            Collect(candidateRoot, files);
            // Sorting by path length, longest first, puts children before their parents. For
            // example, D:\X\a\b is handled before D:\X\a, and the root is appended last.
            var directories = System.IO.Directory.GetDirectories(candidateRoot, "*", System.IO.SearchOption.AllDirectories)
                .OrderByDescending(p => p.Length).Append(candidateRoot).ToArray();
            var removed = 0;
            foreach (var directory in directories)
            {
                SafeDirectory(directory);
                // A directory holding anything is kept. Its parents then stay non-empty and are
                // kept too.
                if (System.IO.Directory.EnumerateFileSystemEntries(directory).Any()) continue;
                System.IO.File.SetAttributes(directory, System.IO.File.GetAttributes(directory) & ~System.IO.FileAttributes.ReadOnly);
                System.IO.Directory.Delete(directory, false);
                removed++;
            }
            // The status depends on whether the root itself ended up deleted.
            return System.IO.Directory.Exists(candidateRoot)
                ? $"CLEANUP_PENDING source={candidateRoot}; nonempty directories retained; empty directories removed={removed}"
                : $"EMPTY_TREE_OK source={candidateRoot}; empty directories removed={removed}";
        }
        catch (System.Exception ex) { return "CLEANUP_PENDING source=" + candidate + ": " + ex.Message; }
    }

    /// <summary>
    /// Requires a fully qualified path and trims the trailing separator. It refuses UNC paths and
    /// drive roots such as D:\, and refuses any existing ancestor that is a reparse point.
    /// </summary>
    private static string SafeDirectory(string value)
    {
        if (!System.IO.Path.IsPathFullyQualified(value)) throw new System.IO.IOException("Absolute cleanup path required");
        var full = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(value));
        if (full.StartsWith(@"\\") || full.Equals(System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetPathRoot(full)!), System.StringComparison.OrdinalIgnoreCase)) throw new System.IO.IOException("Broad/network cleanup target refused");
        for (var info = new System.IO.DirectoryInfo(full); info is not null; info = info.Parent) if (info.Exists && (info.Attributes & System.IO.FileAttributes.ReparsePoint) != 0) throw new System.IO.IOException("Linked cleanup path refused");
        return full;
    }
    /// <summary>
    /// Recursively gathers plain files depth-first, and throws on the first reparse point found.
    /// </summary>
    private static void Collect(string directory, System.Collections.Generic.List<string> files)
    {
        foreach (var entry in System.IO.Directory.EnumerateFileSystemEntries(directory))
        {
            var attrs = System.IO.File.GetAttributes(entry);
            if ((attrs & System.IO.FileAttributes.ReparsePoint) != 0) throw new System.IO.IOException("Linked cleanup entry refused");
            if ((attrs & System.IO.FileAttributes.Directory) != 0) Collect(entry, files); else files.Add(entry);
        }
    }

    /// <summary>
    /// Resolves to ProgramData\TorvaRix\ETCAgent\server-ready.json on every read.
    /// </summary>
    public static string ReadyFile => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "TorvaRix", "ETCAgent", "server-ready.json");

    /// <summary>
    /// Polls the ready file every 250 ms for up to 25 seconds, about 100 attempts. It returns the
    /// first observation that passes StartupVerified and throws once the deadline passes. The start
    /// time is converted to UTC before comparison.
    /// </summary>
    public static AgentStartupReadiness WaitForReady(string executable, System.DateTime started, string? expectedSha256 = null, string? expectedRoot = null)
    {
        var deadline = System.DateTime.UtcNow.AddSeconds(25);
        while (System.DateTime.UtcNow < deadline)
        {
            var startupProof = AgentStartupReadiness.ObserveFile(ReadyFile, executable, new DateTimeOffset(started.ToUniversalTime()), expectedSha256: expectedSha256, expectedRoot: expectedRoot);
            if (startupProof.StartupVerified) return startupProof;
            System.Threading.Thread.Sleep(250);
        }
        throw new System.IO.IOException("새 경로 Agent의 시작 증명을 확인하지 못했습니다. 이전 실행 파일을 보존하고 복구합니다.");
    }

    public static string DataRoot(string sourceDirectory)
    {
        sourceDirectory = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(sourceDirectory));
        var marker = System.IO.Path.Combine(sourceDirectory, RootMarker);
        if (System.IO.File.Exists(marker))
        {
            var text = System.IO.File.ReadAllText(marker).Trim();
            // Marker content must be fully qualified, must not be a UNC path and must not contain
            // a quote.
            if (!System.IO.Path.IsPathFullyQualified(text) || text.StartsWith(@"\\") || text.Contains('"')) throw new System.IO.IOException("Agent의 ETC 데이터 경로를 확인하세요.");
            var full = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(text));
            // A whole drive such as D:\ is refused as a data root.
            if (full.Equals(System.IO.Path.GetPathRoot(full), System.StringComparison.OrdinalIgnoreCase)) throw new System.IO.IOException("드라이브 전체를 데이터 경로로 사용할 수 없습니다.");
            return full;
        }
        var info = new System.IO.DirectoryInfo(sourceDirectory);
        // A Controller folder belongs to its parent's data.
        if (info.Name.Equals("Controller", System.StringComparison.OrdinalIgnoreCase) && info.Parent is not null) return System.IO.Path.TrimEndingDirectorySeparator(info.Parent.FullName);
        // Without a marker, only the canonical directory and the known predecessor
        // directories map to the historical ETC data location.
        if (!sourceDirectory.Equals(DirectoryPath, System.StringComparison.OrdinalIgnoreCase) && !PreviousDirectories.Contains(sourceDirectory, System.StringComparer.OrdinalIgnoreCase)) return sourceDirectory;
        // Only the canonical and historical directories reach this fixed location.
        return @"G:\ETC";
    }

    public static readonly string[] PreviousDirectories = { @"D:\SysLink\ETCAgent", @"D:\Etc\SysLink", @"D:\Etc\SysLink\ETCAgent", @"D:\Etc\SysLink\TorvaRix" };
    /// <summary>
    /// Default folders whose files CleanupLegacyFiles backs up and deletes.
    /// </summary>
    internal static readonly string[] CleanupDirectories = { @"D:\SYSLINK\ETCAgent", @"D:\Etc\SysLink\TorvaRix" };

    /// <summary>
    /// Tries etcRoot, etcRoot\Controller and the historical folders, keeping those whose DataRoot
    /// equals etcRoot. For example, with etcRoot G:\ETC, a marker-less D:\SysLink\ETCAgent resolves
    /// to G:\ETC and is kept. The method returns the ETCAgent.exe paths that exist, in that order,
    /// with case-insensitive duplicates removed.
    /// </summary>
    public static string[] ExistingSources(string etcRoot, System.Collections.Generic.IEnumerable<string>? previousDirectories = null)
    {
        etcRoot = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(etcRoot));
        return new[] { etcRoot, System.IO.Path.Combine(etcRoot, "Controller") }.Concat(previousDirectories ?? PreviousDirectories)
            .Where(d => System.IO.Directory.Exists(d) && DataRoot(d).Equals(etcRoot, System.StringComparison.OrdinalIgnoreCase))
            .Select(d => System.IO.Path.Combine(d, "ETCAgent.exe"))
            .Where(System.IO.File.Exists)
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
