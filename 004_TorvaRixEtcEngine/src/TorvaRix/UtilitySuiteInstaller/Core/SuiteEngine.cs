/*
 * Installs, updates, uninstalls and recovers a fixed set of suite components in a target folder,
 * and records every file it takes over in an ownership ledger kept in a metadata folder under that
 * root. Paths are checked before any I/O: relative form, protected names, reparse points, and
 * system or host folders. Every write is guarded by SHA-256 hashes taken before and after. Install
 * and Uninstall build an ordered list of changes under an exclusive lock file and write a journal.
 * Execute then applies each change only if the target still has the expected hash, writes the new
 * ledger and deletes the journal. If a change fails, Rollback reverses the journal, and Recover
 * runs that reversal for a journal left behind. A separate Core handoff records a pending ledger
 * change for Core files, which a session or ResolveCoreOwnershipTransfer later settles.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorvaRix.UtilitySuiteInstaller.Core;

public static class SuiteEngine
{
    /// <summary>
    /// Folder under the target root that holds ownership.json, journal.json, core-handoff.json,
    /// suite.lock and backups; Relative refuses it as a path segment unless metadata mode is used.
    /// </summary>
    public const string MetadataDirectory = ".utility-suite-installer";
    /// <summary>
    /// Upper bound on ledger entries, on manifest files across all components, and on journal
    /// changes.
    /// </summary>
    private const int MaxFiles = 20000;
    /// <summary>
    /// 8 MiB limit on any metadata JSON read or written.
    /// </summary>
    private const int MaxMetadata = 8 * 1024 * 1024;
    /// <summary>
    /// 256 MiB limit, which also keeps the checked int casts of stream lengths in CopyExactFile and
    /// Execute in range.
    /// </summary>
    private const long MaxFileBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching on read. SameLedger
    /// and DemandLedger compare serialized text, so these options also define when two ledgers are
    /// equal.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Component ids accepted anywhere, compared case-sensitively; its count also caps how many
    /// components a manifest may list.
    /// </summary>
    private static readonly HashSet<string> Allowed = new(StringComparer.Ordinal) { "Core", "AudioModeSwitcher", "BrowserManager", "Chrome", "DeskTop", "FireChanger", "IconArrange", "LogiGHUB", "PopUpV2", "PotPlayer", "PrinterOffer" };
    /// <summary>
    /// Path segments never allowed for payload files, matched case-insensitively; the metadata
    /// folder name is included so ordinary paths cannot reach it.
    /// </summary>
    private static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase) { "Settings", "Data", "Database", "App", "Vendor", "Profile", "Profiles", "UserData", "User Data", "Backup", "Backups", "Logs", "management-security", "update-receipts", ".utility-suite-installer" };

    /// <summary>
    /// Returns the uppercase hex SHA-256 of a file, refusing files over MaxFileBytes before
    /// reading.
    /// </summary>
    public static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaxFileBytes) throw new InvalidDataException("file-size-limit");
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    /// <summary>
    /// True only for exactly 64 hex characters; null gives false.
    /// </summary>
    private static bool Hash(string? hash) => hash?.Length == 64 && hash.All(Uri.IsHexDigit);
    /// <summary>
    /// Case-insensitive, so uppercase hashes from HashFile match lowercase manifest values; two
    /// nulls compare equal, which is how "file absent" matches an expected null hash.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Paths treated as program files: .exe, .dll, runtime and deps JSON, .exe.config, and the
    /// single Core shortcut. Relative lets .json through only for these, and InstallPrepared
    /// replaces an unowned, differing file only if it is one of these with a recognized earlier
    /// hash.
    /// </summary>
    private static bool CodeFile(string path) => path == "EtcLauncher 콘솔.lnk" || Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".dll", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".exe.config", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Core owns exactly three root-level names; every other component owns only files under a
    /// folder named for its id, and never .lnk files. For example, "Chrome/x.dll" is valid for
    /// Chrome, but "Chrome/a.lnk" is not.
    /// </summary>
    private static bool ComponentPath(string component, string path) => component == "Core" ? path is "ETCLauncher.exe" or "ETCAgentUpdater.exe" or "EtcLauncher 콘솔.lnk" : !path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && path.StartsWith(component + "/", StringComparison.Ordinal);
    /// <summary>
    /// Normalizes an absolute local root and refuses UNC paths and CR, LF or quote characters. It
    /// then trims a trailing separator so prefix tests stay consistent, and refuses a root that has
    /// any reparse point in its chain.
    /// </summary>
    private static string Root(string root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root) || root.StartsWith(@"\\") || root.IndexOfAny(new[] { '\r', '\n', '"' }) >= 0) throw new InvalidDataException("invalid-root");
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)); CheckLinks(full); return full;
    }
    /// <summary>
    /// Case-insensitive prefix test that appends a separator first, so "C:\A" is not treated as the
    /// parent of "C:\AB"; equal paths count as within.
    /// </summary>
    private static bool Within(string path, string parent) => path.Equals(parent, StringComparison.OrdinalIgnoreCase) || path.StartsWith(Path.EndsInDirectorySeparator(parent) ? parent : parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True when both the entry assembly name and the process file name match the same host name,
    /// e.g. ETCAgent with ETCAgent.exe.
    /// </summary>
    private static bool RuntimeHost(string? executable, string? entryName) => new[] { "ETCLauncher", "ETCAgent", "ETCAgentUpdater" }.Any(name => string.Equals(entryName, name, StringComparison.OrdinalIgnoreCase) && string.Equals(Path.GetFileName(executable), name + ".exe", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Compares normalized full paths case-insensitively; a null executable never matches.
    /// </summary>
    private static bool SameHostFile(string target, string? executable) => executable != null && Same(Path.GetFullPath(target), Path.GetFullPath(executable));
    /// <summary>
    /// Adds target-only rules to Root: no drive root, nothing inside system or program folders, no
    /// overlap with the running process's folder unless that process is a runtime host, and nothing
    /// inside a fixed setup folder.
    /// </summary>
    private static string TargetRoot(string target)
    {
        var root = Root(target);
        if (root.Equals(Path.GetPathRoot(root), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("drive-root-target-forbidden");
        foreach (var folder in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.System, Environment.SpecialFolder.SystemX86 })
        {
            var path = Environment.GetFolderPath(folder);
            // Special folders are normalized through Root so both sides of the prefix test use the
            // same form; folders reported as empty are skipped.
            if (!string.IsNullOrWhiteSpace(path) && Within(root, Root(path))) throw new InvalidDataException("system-target-forbidden");
        }
        var host = Path.GetDirectoryName(Environment.ProcessPath);
        var runtimeHost = RuntimeHost(Environment.ProcessPath, Assembly.GetEntryAssembly()?.GetName().Name);
        // Overlap in either direction is refused: a target inside the host folder, or a host
        // folder inside the target.
        if (host != null && (Within(root, host) || Within(host, root)) && !runtimeHost) throw new InvalidDataException("installer-host-target-forbidden");
        var setup = @"D:\Workspace\TorvaRix\UtilitySetup";
        // The IsPathFullyQualified test skips this rule on platforms where the fixed setup path is
        // not absolute.
        if (Path.IsPathFullyQualified(setup) && Within(root, setup)) throw new InvalidDataException("installer-host-target-forbidden");
        return root;
    }
    public static string ValidateTargetRoot(string targetRoot) => TargetRoot(targetRoot);
    /// <summary>
    /// Walks from the path up to the volume root. Missing components are skipped, so paths not yet
    /// created pass; any existing component that is a reparse point aborts with linked-path.
    /// </summary>
    private static void CheckLinks(string path)
    {
        for (string? current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("linked-path");
        }
    }
    /// <summary>
    /// Validates a forward-slash relative path from a manifest, ledger or journal and returns it
    /// unchanged; metadata mode skips only the protected-name and JSON rules.
    /// </summary>
    private static string Relative(string relative, bool metadata = false)
    {
        if (string.IsNullOrWhiteSpace(relative) || relative.Length > 1024 || relative.Contains('\\') || relative.Contains(':') || relative.StartsWith('/') || relative.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) throw new InvalidDataException("invalid-relative-path");
        var segments = relative.Split('/');
        // Segments ending in a dot or space are refused, because Windows trims them and two
        // different names could then reach the same file.
        if (segments.Any(x => x.Length == 0 || x is "." or ".." || x.EndsWith('.') || x.EndsWith(' ') || x.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) throw new InvalidDataException("invalid-path-segment");
        // Device names are tested on the part before the first dot, so "nul.txt" and "COM1.log"
        // are refused; COM and LPT need exactly one digit.
        if (segments.Any(x => { var name = x.Split('.')[0].ToUpperInvariant(); return name is "CON" or "PRN" or "AUX" or "NUL" || name.Length == 4 && (name.StartsWith("COM") || name.StartsWith("LPT")) && name[3] is >= '0' and <= '9'; })) throw new InvalidDataException("reserved-device-path");
        if (!metadata && (segments.Any(Protected.Contains) || segments.Any(x => x.Contains("credential", StringComparison.OrdinalIgnoreCase) || x.Contains("server-identity", StringComparison.OrdinalIgnoreCase) || x.Contains("central-agent", StringComparison.OrdinalIgnoreCase)))) throw new InvalidDataException("protected-path");
        // Non-program JSON such as settings is refused, while "app.deps.json" passes because
        // CodeFile accepts it.
        if (!metadata && relative.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && !CodeFile(relative)) throw new InvalidDataException("configuration-json-protected");
        return relative;
    }
    /// <summary>
    /// Maps a validated relative path to a full path under root, confirms it still lies under root
    /// after normalization, and checks the result for links.
    /// </summary>
    private static string At(string root, string relative, bool metadata = false)
    {
        Relative(relative, metadata);
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("outside-root");
        CheckLinks(full); return full;
    }
    private static string Meta(string root) => Path.Combine(root, MetadataDirectory);
    /// <summary>
    /// Uses metadata mode, so the protected metadata folder name is accepted here only.
    /// </summary>
    private static string MetaFile(string root, string name) => At(root, MetadataDirectory + "/" + name, true);
    /// <summary>
    /// Returns the hash of a regular file, or null when it is absent; directories and reparse
    /// points throw, so null always means "no file". Callers compare the result with Same.
    /// </summary>
    private static string? Current(string path)
    {
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new IOException("not-an-owned-regular-file");
        return HashFile(path);
    }
    /// <summary>
    /// Refuses oversized files and a JSON null literal, so callers always get an object.
    /// </summary>
    private static T Read<T>(string path)
    {
        CheckLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaxMetadata) throw new InvalidDataException("metadata-size-limit");
        var value = JsonSerializer.Deserialize<T>(stream, Json);
        if (value is null) throw new InvalidDataException("invalid-metadata");
        return value;
    }
    /// <summary>
    /// A missing ledger is treated as an empty schema-1 ledger, and both cases go through Validate.
    /// </summary>
    private static Ledger Load(string root)
    {
        var path = MetaFile(root, "ownership.json");
        var ledger = File.Exists(path) ? Read<Ledger>(path) : new Ledger(1, new List<Owned>());
        Validate(ledger); return ledger;
    }
    private static void Validate(Ledger ledger)
    {
        // The schema must be 1 and the file list present and within MaxFiles.
        if (ledger.SchemaVersion != 1 || ledger.Files == null || ledger.Files.Count > MaxFiles) throw new InvalidDataException("invalid-ledger");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var owned in ledger.Files)
        {
            // Each entry needs an allowed component, a well-formed hash, a valid path that is
            // unique case-insensitively, and a path its component may own; Relative throws on its
            // own for a bad path.
            if (!Allowed.Contains(owned.Component) || !Hash(owned.Hash) || !seen.Add(Relative(owned.Path)) || !ComponentPath(owned.Component, owned.Path)) throw new InvalidDataException("invalid-owned-file");
            // Backup and OriginalHash go together: a backup needs a well-formed original hash, and
            // with no backup the original hash must be null, meaning no file existed before the
            // suite first wrote it.
            if (owned.Backup != null) { if (!Hash(owned.OriginalHash) || !ValidBackup(owned.Backup)) throw new InvalidDataException("invalid-backup-reference"); }
            else if (owned.OriginalHash != null) throw new InvalidDataException("invalid-original");
        }
    }
    /// <summary>
    /// Accepts only "backups/&lt;32 hex digits&gt;.bin"; the range [8..^4] strips the prefix and
    /// suffix before the Guid parse.
    /// </summary>
    private static bool ValidBackup(string path) => path.StartsWith("backups/", StringComparison.Ordinal) && path.EndsWith(".bin", StringComparison.Ordinal) && Guid.TryParseExact(path[8..^4], "N", out _);
    /// <summary>
    /// Writes the bytes to a unique sibling temp file with write-through and a flush to disk, then
    /// moves it over the target. When compare is set, the target must still have expectedHash, with
    /// null meaning absent. The finally block deletes the temp file if the move did not happen.
    /// </summary>
    private static void AtomicBytes(string path, byte[] bytes, string? expectedHash = null, bool compare = false)
    {
        // The links check runs before and after creating the directory, so a link that appears in
        // the chain while the directory is made is still caught.
        CheckLinks(path); Directory.CreateDirectory(Path.GetDirectoryName(path)!); CheckLinks(path);
        var temporary = path + ".suite-" + Guid.NewGuid().ToString("N");
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(bytes); stream.Flush(true); }
        try
        {
            CheckLinks(path);
            if (compare && !Same(Current(path), expectedHash)) throw new IOException("target-changed-before-replace");
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Replaces a file only if it currently has expectedBefore (null means it must be absent), then
    /// reads it back to confirm expectedAfter.
    /// </summary>
    public static void WriteExactFile(string target, byte[] bytes, string? expectedBefore, string expectedAfter)
    {
        // The bytes must already hash to expectedAfter, and both hashes must be well-formed,
        // before anything is written.
        if (bytes.Length > MaxFileBytes || expectedBefore != null && !Hash(expectedBefore) || !Hash(expectedAfter) || !Same(Convert.ToHexString(SHA256.HashData(bytes)), expectedAfter)) throw new IOException("exact-file-input-invalid");
        AtomicBytes(target, bytes, expectedBefore, true);
        if (!Same(Current(target), expectedAfter)) throw new IOException("exact-file-readback-failed");
    }
    /// <summary>
    /// Reads the whole source into memory, so WriteExactFile hashes and writes the same bytes.
    /// </summary>
    public static void CopyExactFile(string source, string target, string? expectedBefore, string expectedAfter)
    {
        CheckLinks(source);
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length > MaxFileBytes) throw new IOException("exact-file-size-limit");
        var bytes = new byte[checked((int)input.Length)]; input.ReadExactly(bytes);
        WriteExactFile(target, bytes, expectedBefore, expectedAfter);
    }
    /// <summary>
    /// Metadata writes are atomic but not hash-checked; callers hold the gate, so the last writer
    /// wins.
    /// </summary>
    private static void Write<T>(string path, T value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        if (bytes.Length > MaxMetadata) throw new InvalidDataException("metadata-size-limit");
        AtomicBytes(path, bytes);
    }
    /// <summary>
    /// Creates the metadata folder and opens suite.lock with no sharing; another process fails to
    /// open it while it is held, and disposing the stream releases it.
    /// </summary>
    private static FileStream Gate(string root)
    {
        CheckLinks(root); Directory.CreateDirectory(Meta(root)); CheckLinks(Meta(root));
        return new FileStream(MetaFile(root, "suite.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    /// <summary>
    /// Copies the current file to a new random name under backups, using CreateNew so an existing
    /// backup is never overwritten, and returns the relative name for the ledger and journal.
    /// Callers verify the backup hash afterwards.
    /// </summary>
    private static string Backup(string root, string path)
    {
        var name = "backups/" + Guid.NewGuid().ToString("N") + ".bin"; var backup = MetaFile(root, name);
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length > MaxFileBytes) throw new InvalidDataException("file-size-limit");
        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
        using var output = new FileStream(backup, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        input.CopyTo(output); output.Flush(true);
        return name;
    }
    private static List<SuiteComponent> Select(SuiteManifest manifest, IEnumerable<string> selected)
    {
        // Only the test and stable channels are accepted, with a release id of 1 to 128
        // characters.
        if (manifest.Channel is not ("test" or "stable") || string.IsNullOrWhiteSpace(manifest.ReleaseId) || manifest.ReleaseId.Length > 128 || manifest.Components == null || manifest.Components.Count > Allowed.Count) throw new InvalidDataException("invalid-release-manifest");
        var ids = new HashSet<string>(StringComparer.Ordinal); var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var count = 0;
        foreach (var component in manifest.Components)
        {
            if (!Allowed.Contains(component.Id) || !ids.Add(component.Id) || component.Files == null || component.Files.Count == 0) throw new InvalidDataException("invalid-component");
            foreach (var file in component.Files)
            {
                // The count runs across all components, and paths must be unique
                // case-insensitively across the whole manifest, so two components cannot claim the
                // same file; a null recognized-hash list is allowed.
                if (++count > MaxFiles || !paths.Add(Relative(file.RelativePath)) || !Hash(file.Sha256) || file.Length < 0 || file.Length > MaxFileBytes || file.RecognizedExistingSha256?.Any(x => !Hash(x)) == true) throw new InvalidDataException("invalid-manifest-file");
                if (!ComponentPath(component.Id, file.RelativePath)) throw new InvalidDataException("component-path-mismatch");
                if (file.RelativePath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && file.Length > 65536) throw new InvalidDataException("shortcut-size-limit");
            }
        }
        var requested = selected.ToHashSet(StringComparer.Ordinal);
        // An empty selection, or an id not present in this manifest, is refused. Because
        // ExecutableManifest drops components with no executable files, selecting such a component
        // fails here in executable mode.
        if (requested.Count == 0 || requested.Any(x => !ids.Contains(x))) throw new InvalidDataException("invalid-selection");
        // Returns the selected components in manifest order, which fixes the order in which
        // changes are applied.
        return manifest.Components.Where(c => requested.Contains(c.Id)).ToList();
    }
    /// <summary>
    /// Read-only preflight: checks that each payload file matches its manifest length and hash, and
    /// reports whether the target already exists. It takes no lock, writes nothing, and throws on
    /// the first problem.
    /// </summary>
    public static SuitePlan Plan(SuiteManifest manifest, string payloadRoot, string targetRoot, IEnumerable<string> selected, Action<SuiteProgress>? progress = null)
    {
        var source = Root(payloadRoot); var root = TargetRoot(targetRoot);
        if (Within(source, root) || Within(root, source)) throw new InvalidDataException("overlapping-roots");
        var components = Select(manifest, selected); var notices = new List<SuiteNotice>();
        foreach (var component in components)
            foreach (var file in component.Files)
            {
                ReportProgress(progress, new SuiteProgress(component.Id, "사전 확인", "running", null, null, file.RelativePath));
                var from = At(source, file.RelativePath); var to = At(root, file.RelativePath);
                // The running executable can never be a write target.
                if (SameHostFile(to, Environment.ProcessPath)) throw new InvalidDataException("running-host-file-target-forbidden");
                if (new FileInfo(from).Length != file.Length || !Same(HashFile(from), file.Sha256)) throw new InvalidDataException("source-hash-mismatch");
                ReportProgress(progress, new SuiteProgress(component.Id, "사전 확인", "verified", null, null, file.RelativePath));
                // "existing-file-review" only records that a file is present; whether it is
                // replaced or preserved is decided in InstallPrepared.
                notices.Add(new(component.Id, file.RelativePath, File.Exists(to) ? "existing-file-review" : "new-file"));
            }
        return new(components.Select(c => c.Id).ToList(), notices, components.Sum(c => c.Files.Count));
    }
    /// <summary>
    /// True only if the ledger holds the path with this hash and the file on disk has it too; the
    /// component is not checked and no lock is taken.
    /// </summary>
    public static bool OwnsExactFile(string targetRoot, string relativePath, string expectedSha256)
    {
        var root = TargetRoot(targetRoot);
        // SingleOrDefault would throw on duplicates, but Validate guarantees paths are unique
        // case-insensitively.
        var owned = Load(root).Files.SingleOrDefault(x => x.Path.Equals(relativePath, StringComparison.OrdinalIgnoreCase));
        return owned != null && Same(owned.Hash, expectedSha256) && File.Exists(At(root, relativePath)) && Same(HashFile(At(root, relativePath)), expectedSha256);
    }
    /// <summary>
    /// Reports recovery-required while a journal or handoff file exists, otherwise observed,
    /// together with the distinct components in the ledger; it takes no lock.
    /// </summary>
    public static SuiteResult Inspect(string targetRoot)
    {
        var root = TargetRoot(targetRoot); var ledger = Load(root);
        return new(File.Exists(MetaFile(root, "journal.json")) || File.Exists(MetaFile(root, "core-handoff.json")) ? "recovery-required" : "observed", [], ledger.Files.Select(x => x.Component).Distinct().ToList());
    }
    /// <summary>
    /// With no ledger, it only checks that no journal exists. Otherwise, under the lock, every
    /// recorded original backup must still hash to its original hash.
    /// </summary>
    public static void DemandOwnedUpdateIntegrity(string targetRoot)
    {
        var root = TargetRoot(targetRoot);
        if (!File.Exists(MetaFile(root, "ownership.json"))) { EnsureNoJournal(root); return; }
        using var gate = Gate(root); EnsureNoJournal(root);
        foreach (var owned in Load(root).Files)
            if (owned.Backup != null && !Same(Current(MetaFile(root, owned.Backup)), owned.OriginalHash)) throw new IOException("original-backup-integrity-unconfirmed");
    }

    /// <summary>
    /// Exceptions from the observer are swallowed, so a failing progress handler cannot interrupt a
    /// transaction partway.
    /// </summary>
    public static void ReportProgress(Action<SuiteProgress>? observer, SuiteProgress value)
    {
        try
        {
            if (observer != null)
                observer(value);
        }
        catch { }
    }

    /// <summary>
    /// Narrower than CodeFile: .exe.config and the Core shortcut are not included.
    /// </summary>
    public static bool ExecutableFile(string path) => path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Copies the manifest with only executable files kept, dropping components left with no files.
    /// </summary>
    public static SuiteManifest ExecutableManifest(SuiteManifest manifest) => manifest with { Components = manifest.Components.Select(c => c with { Files = c.Files.Where(f => ExecutableFile(f.RelativePath)).ToList() }).Where(c => c.Files.Count > 0).ToList() };
    /// <summary>
    /// Unlike Plan, it turns per-file problems into blocked- notices instead of throwing; the root
    /// and selection checks at the start still throw.
    /// </summary>
    public static SuitePlan PlanExecutableUpdate(SuiteManifest manifest, string payloadRoot, string targetRoot, IEnumerable<string> selected, Action<SuiteProgress>? progress = null)
    {
        var executableManifest = ExecutableManifest(manifest);
        var source = Root(payloadRoot); var root = TargetRoot(targetRoot); var ids = Select(executableManifest, selected); var notices = new List<SuiteNotice>();
        // Overlapping roots become a notice here, so the remaining checks still run and report.
        if (Within(source, root) || Within(root, source)) notices.Add(new("Core", "", "blocked-overlapping-roots"));
        // A pending journal or handoff, or an invalid ledger, becomes one blocked notice; the
        // ledger then stays null and the backup checks below are skipped.
        Ledger? ledger = null; try { EnsureNoJournal(root); ledger = Load(root); } catch { notices.Add(new("Core", "", "blocked-existing-ownership-or-recovery")); }
        foreach (var component in ids)
            foreach (var file in component.Files)
            {
                ReportProgress(progress, new SuiteProgress(component.Id, "사전 확인", "running", null, null, file.RelativePath));
                try
                {
                    var from = At(source, file.RelativePath); var to = At(root, file.RelativePath);
                    if (SameHostFile(to, Environment.ProcessPath)) throw new IOException();
                    if (new FileInfo(from).Length != file.Length || !Same(HashFile(from), file.Sha256)) throw new IOException();
                    // Called only so it throws when the target is a directory or reparse point;
                    // the hash is discarded.
                    Current(to);
                    var owned = ledger?.Files.SingleOrDefault(x => x.Path.Equals(file.RelativePath, StringComparison.OrdinalIgnoreCase));
                    // An original backup recorded for this path must still match before the file
                    // may be replaced again.
                    if (owned?.Backup != null && !Same(Current(MetaFile(root, owned.Backup)), owned.OriginalHash)) throw new IOException();
                    notices.Add(new(component.Id, file.RelativePath, "executable-only-backup-cas"));
                    ReportProgress(progress, new SuiteProgress(component.Id, "사전 확인", "verified", null, null, file.RelativePath));
                }
                catch { ReportProgress(progress, new SuiteProgress(component.Id, "사전 확인", "failed", null, null, file.RelativePath)); notices.Add(new(component.Id, file.RelativePath, "blocked-executable-preflight: 경로/새 payload SHA·길이/최초 원본 백업 확인 필요 · 원본 파일을 보존하고 해당 경로를 확인하세요")); }
            }
        return new(ids.Select(c => c.Id).ToList(), notices, ids.Sum(c => c.Files.Count));
    }
    /// <summary>
    /// Runs the executable preflight and returns blocked-preflight, with no lock and no writes, if
    /// any notice starts with blocked-. Otherwise it installs in binary-replacement mode and skips
    /// the second source check.
    /// </summary>
    public static SuiteResult InstallExecutableUpdate(SuiteManifest manifest, string payloadRoot, string targetRoot, IEnumerable<string> selected, Action<int>? fault = null, Func<bool>? finalPrecondition = null, Action<SuiteProgress>? progress = null)
    {
        // The selection is copied once so both passes see the same ids.
        var ids = selected.ToArray(); var blocked = PlanExecutableUpdate(manifest, payloadRoot, targetRoot, ids, progress).Notices.Where(x => x.Code.StartsWith("blocked-", StringComparison.Ordinal)).ToArray();
        if (blocked.Length != 0) return new("blocked-preflight", blocked.ToList(), []);
        return InstallPrepared(ExecutableManifest(manifest), payloadRoot, targetRoot, ids, fault, finalPrecondition, true, progress, true);
    }
    /// <summary>
    /// Full install: InstallPrepared runs Plan first, which throws on any payload mismatch.
    /// </summary>
    public static SuiteResult Install(SuiteManifest manifest, string payloadRoot, string targetRoot, IEnumerable<string> selected, Action<int>? fault = null, Func<bool>? finalPrecondition = null, bool explicitBinaryReplacement = false, Action<SuiteProgress>? progress = null) => InstallPrepared(manifest, payloadRoot, targetRoot, selected, fault, finalPrecondition, explicitBinaryReplacement, progress, false);
    private static SuiteResult InstallPrepared(SuiteManifest manifest, string payloadRoot, string targetRoot, IEnumerable<string> selected, Action<int>? fault, Func<bool>? finalPrecondition, bool explicitBinaryReplacement, Action<SuiteProgress>? progress, bool sourcePreflightVerified)
    {
        // Binary mode refuses a manifest that still contains non-executable files.
        if (explicitBinaryReplacement && manifest.Components.SelectMany(c => c.Files).Any(f => !ExecutableFile(f.RelativePath))) throw new InvalidDataException("binary-mode-requires-filtered-manifest");
        var target = TargetRoot(targetRoot); var source = Root(payloadRoot); var ids = selected.ToArray(); if (!sourcePreflightVerified) Plan(manifest, source, target, ids, progress);
        // The lock stays held until the method returns, covering Execute and any rollback.
        using var gate = Gate(target);
        // next starts as a copy of the current ledger, and changes are collected in the order
        // Execute will apply them.
        EnsureNoJournal(target); var old = Load(target); var next = old.Files.ToList(); var changes = new List<Change>(); var notices = new List<SuiteNotice>();
        foreach (var component in Select(manifest, ids))
        {
            // Snapshot of the target hashes at admission, taken once per component; each file is
            // compared with it again just before its change is planned.
            var observed = component.Files.ToDictionary(x => x.RelativePath, x => Current(At(target, x.RelativePath)), StringComparer.OrdinalIgnoreCase);
            // Chooses the files to preserve rather than overwrite; binary mode preserves none. An
            // owned file is preserved if its hash differs from the ledger, including when it is
            // missing (null versus the recorded hash). An unowned file is preserved if it exists,
            // differs from the new hash, and is not a code file whose hash appears in
            // RecognizedExistingSha256. For example, an unowned "Chrome/app.dll" with a recognized
            // hash is replaced, while a differing "Chrome/readme.txt" is preserved.
            var selectedFiles = component.Files.Where(file => { var hash = observed[file.RelativePath]; var preserved = next.SingleOrDefault(x => x.Path.Equals(file.RelativePath, StringComparison.OrdinalIgnoreCase)); if (!explicitBinaryReplacement) { if (preserved != null) return !Same(hash, preserved.Hash); return hash != null && !Same(hash, file.Sha256) && (!CodeFile(file.RelativePath) || file.RecognizedExistingSha256?.Any(x => Same(x, hash)) != true); } return false; }).ToList();
            foreach (var file in selectedFiles) ReportProgress(progress, new SuiteProgress(component.Id, "보존", "preserved", null, null, file.RelativePath));
            foreach (var file in selectedFiles) notices.Add(new(component.Id, file.RelativePath, next.Any(x => x.Path.Equals(file.RelativePath, StringComparison.OrdinalIgnoreCase)) ? "preserved-modified-or-missing" : "preserved-unowned"));
            // Preserving any file other than the Core shortcut blocks the whole component; the
            // following foreach is this if's else branch, so the component's other files are
            // processed only when nothing else is preserved.
            if (selectedFiles.Any(file => file.RelativePath != "EtcLauncher 콘솔.lnk")) notices.Add(new(component.Id, "", "preserved-component-blocked"));
            else
            foreach (var file in component.Files)
            {
                if (selectedFiles.Any(x => x.RelativePath == file.RelativePath)) continue; var p = At(target, file.RelativePath); var before = Current(p); var ownedBefore = next.SingleOrDefault(x => x.Path.Equals(file.RelativePath, StringComparison.OrdinalIgnoreCase));
                var admission = observed[file.RelativePath];
                // The file must still have its admission hash; otherwise the install stops before
                // writing anything.
                if (!Same(before, admission)) throw new IOException("component-changed-after-admission");
                // An identical file needs no change; an unowned identical file is not added to the
                // ledger.
                if (Same(before, file.Sha256)) { ReportProgress(progress, new SuiteProgress(component.Id, "실행파일 비교", "matched", null, null, file.RelativePath)); notices.Add(new(component.Id, file.RelativePath, ownedBefore == null ? "preserved-unowned-identical" : "already-owned")); continue; }
                if (ownedBefore?.Backup != null && !Same(Current(MetaFile(target, ownedBefore.Backup)), ownedBefore.OriginalHash)) throw new IOException("original-backup-unavailable");
                // Only an existing file is backed up; a null before hash means a new file with
                // nothing to back up.
                ReportProgress(progress, new SuiteProgress(component.Id, "원본 백업", "running", null, null, file.RelativePath)); string? backup = before == null ? null : Backup(target, p);
                if (backup != null && !Same(HashFile(MetaFile(target, backup)), before)) throw new IOException("backup-hash-mismatch");
                // The change records the fresh backup for this transaction's rollback. The ledger
                // entry, though, keeps the first original hash and backup across repeated
                // installs, so uninstall restores the pre-suite file and not an intermediate
                // version.
                ReportProgress(progress, new SuiteProgress(component.Id, "원본 백업", before == null ? "not-required" : "verified", null, null, file.RelativePath)); changes.Add(new(component.Id, file.RelativePath, before, backup, file.Sha256)); if (ownedBefore != null) next.Remove(ownedBefore); next.Add(new(component.Id, file.RelativePath, file.Sha256, ownedBefore == null ? before : ownedBefore.OriginalHash, ownedBefore == null ? backup : ownedBefore.Backup));
            }
        }
        // Journal fields: schema, operation, ordered changes, previous ledger and next ledger.
        var journal = new Journal(1, "install", changes, old, new(1, next));
        // After success, each selected component gets a summary: changed files, reused ones
        // (already-owned or identical unowned), and preserved ones with a path. For example, 3
        // changes, 1 already-owned and 0 preserved give a "replaced" report with counts 3/3.
        var result = Execute(target, source, journal, notices, fault, finalPrecondition, progress); if (result.Status.StartsWith("completed", StringComparison.Ordinal)) foreach (var component in ids.Distinct(StringComparer.Ordinal)) { var changed = changes.Count(c => c.Component == component); var reused = notices.Count(n => n.Component == component && n.Code is "already-owned" or "preserved-unowned-identical"); var preserved = notices.Count(n => n.Component == component && n.Path.Length > 0 && n.Code.StartsWith("preserved-", StringComparison.Ordinal) && n.Code != "preserved-unowned-identical"); if (changed > 0) ReportProgress(progress, new SuiteProgress(component, preserved > 0 ? "구성 교체 완료 · 일부 보존" : "구성 교체 완료", "replaced", changed, changed, $"교체 {changed} · 일치 {reused} · 보존 {preserved}")); else if (reused > 0 && preserved == 0) ReportProgress(progress, new SuiteProgress(component, "실행파일 비교", "matched", reused, reused, "실제 교체 없음")); else if (preserved > 0) ReportProgress(progress, new SuiteProgress(component, "원본 보존", "preserved", null, null, "교체하지 않은 파일 확인 필요")); }
        return result;
    }
    /// <summary>
    /// A null selection means every component in the ledger. With neither a ledger nor a journal it
    /// returns not-installed; with only a journal, EnsureNoJournal throws recovery-required.
    /// </summary>
    public static SuiteResult Uninstall(string targetRoot, IEnumerable<string>? selected = null, Action<int>? fault = null, Action<SuiteProgress>? progress = null)
    {
        var target = TargetRoot(targetRoot); if (!File.Exists(MetaFile(target, "ownership.json")) && !File.Exists(MetaFile(target, "journal.json"))) return new("not-installed", [], []);
        using var gate = Gate(target); EnsureNoJournal(target); var old = Load(target);
        // Unknown ids are refused, while known but uninstalled ids simply match no entries.
        var selection = selected?.ToHashSet(StringComparer.Ordinal) ?? old.Files.Select(x => x.Component).ToHashSet(StringComparer.Ordinal); if (selection.Any(x => !Allowed.Contains(x))) throw new InvalidDataException("invalid-selection");
        var next = old.Files.ToList(); var changes = new List<Change>(); var notices = new List<SuiteNotice>();
        foreach (var owned in old.Files.Where(x => selection.Contains(x.Component)))
        {
            // Each owned file of a selected component is handled by its current state: missing,
            // modified (kept, stays in the ledger, noted as preserved-modified), or matching. A
            // matching file is backed up, then restored to its original or deleted when
            // OriginalHash is null, and removed from the ledger.
            var p = At(target, owned.Path); var current = Current(p);
            if (SameHostFile(p, Environment.ProcessPath)) throw new InvalidDataException("running-host-file-target-forbidden");
            // A missing file is restored from its original backup when one exists (null before
            // hash, original as after hash); otherwise it is only noted. The entry is dropped from
            // the ledger either way.
            if (current == null) { if (owned.Backup != null) { if (!Same(Current(MetaFile(target, owned.Backup)), owned.OriginalHash)) throw new IOException("original-backup-unavailable"); changes.Add(new(owned.Component, owned.Path, null, null, owned.OriginalHash)); } else notices.Add(new(owned.Component, owned.Path, "already-missing")); next.Remove(owned); }
            else if (!Same(current, owned.Hash)) notices.Add(new(owned.Component, owned.Path, "preserved-modified"));
            else { if (owned.Backup != null && !Same(Current(MetaFile(target, owned.Backup)), owned.OriginalHash)) throw new IOException("original-backup-unavailable"); var backup = Backup(target, p); changes.Add(new(owned.Component, owned.Path, current, backup, owned.OriginalHash)); next.Remove(owned); }
        }
        // Uninstall passes no source, because Execute reads restored content from backups named in
        // the previous ledger.
        return Execute(target, null, new(1, "uninstall", changes, old, new(1, next)), notices, fault, null, progress);
    }

    private static void EnsureNoJournal(string root)
    {
        // A leftover journal or Core handoff blocks every new operation until Recover or handoff
        // resolution clears it.
        if (File.Exists(MetaFile(root, "journal.json")) || File.Exists(MetaFile(root, "core-handoff.json")))
            throw new IOException("recovery-required");
    }

    /// <summary>
    /// Runs a journaled transaction. If the process stops after the journal is written, the journal
    /// remains and blocks later operations until Recover runs.
    /// </summary>
    private static SuiteResult Execute(string root, string? source, Journal journal, List<SuiteNotice> notices, Action<int>? fault, Func<bool>? finalPrecondition = null, Action<SuiteProgress>? progress = null)
    {
        if (journal.Changes.Any(change => SameHostFile(At(root, change.Path), Environment.ProcessPath))) throw new InvalidDataException("running-host-file-target-forbidden");
        Validate(journal.Next);
        // The caller's last check runs before anything is written, outside the try, so a failure
        // needs no rollback.
        if (finalPrecondition != null && !finalPrecondition()) throw new IOException("final-install-precondition-changed");
        // The journal is persisted before the first file change, so any partial state is recorded.
        Write(MetaFile(root, "journal.json"), journal);
        // The fault hook gets the index of each change (0, 1, ...) before it is applied; a
        // throwing hook makes that change fail and triggers rollback.
        var writes = 0;
        var totals = journal.Changes.GroupBy(c => c.Component).ToDictionary(g => g.Key, g => g.Count());
        var done = new Dictionary<string, int>();
        try
        {
            foreach (var change in journal.Changes)
            {
                ReportProgress(progress, new SuiteProgress(change.Component, journal.Operation == "install" ? "교체" : "원본 복귀", "running", done.GetValueOrDefault(change.Component), totals[change.Component], change.Path));
            // Each target must still have the hash recorded as before, so concurrent edits stop
            // the transaction.
            fault?.Invoke(writes++); var p = At(root, change.Path); if (!Same(Current(p), change.BeforeHash)) throw new IOException("target-changed-before-write");
            // A null after hash means the file is removed.
            if (change.AfterHash == null) File.Delete(p);
            else
            {
                // Install reads from the payload; uninstall reads the original backup from the
                // previous ledger entry with the exact same path.
                var candidate = journal.Operation == "install" ? At(source!, change.Path) : MetaFile(root, journal.Previous.Files.Single(x => x.Path == change.Path).Backup!);
                CheckLinks(candidate);
                using var input = new FileStream(candidate, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (input.Length > MaxFileBytes) throw new InvalidDataException("file-size-limit");
                var bytes = new byte[checked((int)input.Length)];
                input.ReadExactly(bytes);
                // The bytes are hashed after being read into memory, and those same bytes are
                // written, so a source changed since preflight is caught.
                if (!Same(Convert.ToHexString(SHA256.HashData(bytes)), change.AfterHash)) throw new IOException("input-changed");
                AtomicBytes(p, bytes, change.BeforeHash, true);
            }
            ReportProgress(progress, new SuiteProgress(change.Component, "파일 검증", "running", done.GetValueOrDefault(change.Component), totals[change.Component], change.Path));
            if (!Same(Current(p), change.AfterHash)) throw new IOException("written-hash-mismatch");
            done[change.Component] = done.GetValueOrDefault(change.Component) + 1;
            ReportProgress(progress, new SuiteProgress(change.Component, "파일 검증", "verified", done[change.Component], totals[change.Component], change.Path));
            notices.Add(new(change.Component, change.Path, journal.Operation == "install" ? "installed" : (change.AfterHash == null ? "removed-owned" : "restored-original")));
            }
            // The ledger is written before the journal is deleted. If the process stops between
            // the two, the journal remains, and Recover then reverses the completed changes and
            // restores the previous ledger.
            Write(MetaFile(root, "ownership.json"), journal.Next); File.Delete(MetaFile(root, "journal.json"));
            foreach (var item in totals) ReportProgress(progress, new SuiteProgress(item.Key, journal.Operation == "install" ? "구성 교체 완료" : "구성 처리", journal.Operation == "install" ? "replaced" : "completed", item.Value, item.Value));
            // Any notice starting with preserved-, including preserved-unowned-identical, turns
            // the status into completed-with-preserved.
            return new(notices.Any(x => x.Code.StartsWith("preserved-", StringComparison.Ordinal)) ? "completed-with-preserved" : "completed", notices, journal.Next.Files.Select(x => x.Component).Distinct().ToList());
        }
        catch (Exception failure)
        {
            // Any exception in the loop or the ledger write, not only I/O errors, leads to
            // rollback.
            notices.Add(new("Core", "", failure is IOException ? "transaction-io-failed" : "transaction-failed"));
            ReportProgress(progress, new SuiteProgress("전체", "교체 중 오류", "failed", null, null));
            // The reported components come from the previous ledger, because a successful rollback
            // restores it.
            return new(Rollback(root, journal, notices, progress) ? "failed-rolled-back" : "recovery-required", notices, journal.Previous.Files.Select(x => x.Component).Distinct().ToList());
        }
    }
    /// <summary>
    /// Reverses the changes in reverse order. A file already at its before hash is skipped; a file
    /// at neither hash is left alone and counted as a conflict. A file at its after hash is
    /// deleted, or restored from its backup with a hash check. Only when every change is confirmed
    /// does it write the previous ledger and delete the journal; otherwise the journal remains for
    /// another Recover.
    /// </summary>
    private static bool Rollback(string root, Journal journal, List<SuiteNotice> notices, Action<SuiteProgress>? progress = null)
    {
        // If any change touches the running executable, nothing is attempted and the journal is
        // left in place.
        if (journal.Changes.Any(change => SameHostFile(At(root, change.Path), Environment.ProcessPath))) return false;
        var all = true;
        foreach (var change in journal.Changes.AsEnumerable().Reverse())
        {
            ReportProgress(progress, new SuiteProgress(change.Component, "복원", "running", null, null, change.Path));
            try
            {
                var p = At(root, change.Path); var value = Current(p);
                if (Same(value, change.BeforeHash)) { ReportProgress(progress, new SuiteProgress(change.Component, "복원", "verified", null, null, change.Path)); continue; }
                if (!Same(value, change.AfterHash)) { all = false; notices.Add(new(change.Component, change.Path, "rollback-preserved-conflict")); ReportProgress(progress, new SuiteProgress(change.Component, "복원", "unconfirmed", null, null, change.Path)); continue; }
                // A null before hash means the transaction created the file, so it is deleted;
                // otherwise the backup must still verify before it is written back.
                if (change.BeforeHash == null) File.Delete(p);
                else { var backup = MetaFile(root, change.BeforeBackup!); if (!Same(Current(backup), change.BeforeHash)) throw new IOException(); AtomicBytes(p, File.ReadAllBytes(backup), change.AfterHash, true); }
                // Every reversed file is read back and must have its before hash.
                if (!Same(Current(p), change.BeforeHash)) throw new IOException("rollback-hash-unconfirmed");
                notices.Add(new(change.Component, change.Path, "rolled-back"));
                ReportProgress(progress, new SuiteProgress(change.Component, "복원", "restored", null, null, change.Path));
            }
            catch
            {
                all = false;
                notices.Add(new(change.Component, change.Path, "rollback-unconfirmed"));
                ReportProgress(progress, new SuiteProgress(change.Component, "복원", "unconfirmed", null, null, change.Path));
            }
        }
        if (all) { Write(MetaFile(root, "ownership.json"), journal.Previous); File.Delete(MetaFile(root, "journal.json")); }
        return all;
    }
    /// <summary>
    /// Requires a journal, validates it fully because it comes from disk, then reverses it under
    /// the lock without progress reports; it does not handle a Core handoff file.
    /// </summary>
    public static SuiteResult Recover(string targetRoot)
    {
        var root = TargetRoot(targetRoot);
        if (!File.Exists(MetaFile(root, "journal.json"))) throw new IOException("no-recovery-journal");
        using var gate = Gate(root);
        var journal = Read<Journal>(MetaFile(root, "journal.json"));
        if (journal.SchemaVersion != 1 || journal.Changes.Count > MaxFiles || journal.Operation is not ("install" or "uninstall")) throw new InvalidDataException("invalid-journal");
        // Each change needs a valid path owned by its component, at least one hash, each present
        // hash well-formed, and a well-formed backup name when one is given.
        Validate(journal.Previous); Validate(journal.Next); foreach (var change in journal.Changes) { Relative(change.Path); if (!Allowed.Contains(change.Component) || !ComponentPath(change.Component, change.Path) || !Hash(change.BeforeHash ?? change.AfterHash) || change.BeforeHash != null && !Hash(change.BeforeHash) || change.AfterHash != null && !Hash(change.AfterHash) || change.BeforeBackup != null && !ValidBackup(change.BeforeBackup)) throw new InvalidDataException("invalid-change"); }
        var notices = new List<SuiteNotice>();
        var completed = Rollback(root, journal, notices); return new(completed ? "recovered" : "recovery-required", notices, journal.Previous.Files.Select(x => x.Component).Distinct().ToList());
    }
    /// <summary>
    /// Ledgers are equal only if their serialized JSON is identical, so entry order matters.
    /// </summary>
    private static bool SameLedger(Ledger a, Ledger b) => JsonSerializer.Serialize(a, Json) == JsonSerializer.Serialize(b, Json);
    /// <summary>
    /// Both ledgers must be valid, with 1 to 3 files, each a Core path listed once and owned by
    /// Core with its before hash. Applying the hash swaps to Before must give exactly After, so
    /// only Hash fields may differ and original hashes and backups stay unchanged.
    /// </summary>
    private static void ValidateHandoff(CoreHandoff handoff)
    {
        Validate(handoff.Before); Validate(handoff.After); if(handoff.SchemaVersion!=1 || string.IsNullOrWhiteSpace(handoff.OperationId)||handoff.OperationId.Length>256 || handoff.Files.Count<1 || handoff.Files.Count>3) throw new IOException("core-ownership-intent-invalid");
        var owned=handoff.Before.Files.ToList(); var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var file in handoff.Files) { if(!seen.Add(file.Path) || !ComponentPath("Core",file.Path)||!Hash(file.BeforeSha256)||!Hash(file.AfterSha256)) throw new IOException("core-ownership-file-invalid"); var previous=owned.SingleOrDefault(x=>x.Component=="Core"&&x.Path==file.Path)??throw new IOException("core-ownership-not-previously-owned"); if(!Same(previous.Hash,file.BeforeSha256)) throw new IOException("core-ownership-before-conflict"); owned[owned.IndexOf(previous)]=previous with {Hash=file.AfterSha256}; }
        if(!SameLedger(new(1,owned),handoff.After)) throw new IOException("core-ownership-backup-chain-changed");
    }
    /// <summary>
    /// Returns false for bad input or no ledger; otherwise both the ledger entry and the file on
    /// disk must have sha. The path is matched ordinally here, unlike the case-insensitive lookups
    /// elsewhere.
    /// </summary>
    public static bool IsExactlyOwnedCoreFile(string targetRoot,string path,string sha)
    {
        var root=TargetRoot(targetRoot); if(!ComponentPath("Core",path)||!Hash(sha)||!File.Exists(MetaFile(root,"ownership.json"))) return false;
        var owned=Load(root).Files.SingleOrDefault(x=>x.Component=="Core"&&x.Path==path); return Same(owned?.Hash,sha)&&Same(Current(At(root,path)),sha);
    }
    /// <summary>
    /// Returns null when there is no ledger, no Core entry, or no change to a Core-owned file;
    /// changes to unowned paths are skipped. Otherwise it writes core-handoff.json and returns a
    /// session that holds the lock. The caller swaps the files, then calls Commit and Complete, or
    /// Rollback, and finally Dispose.
    /// </summary>
    public static CoreOwnershipSession? BeginCoreOwnershipTransfer(string targetRoot, string operation, IEnumerable<SuiteCoreFileChange> changes)
    {
        var root=TargetRoot(targetRoot); if(!File.Exists(MetaFile(root,"ownership.json"))) return null;
        // The lock is not scoped here because it passes to the session; it is disposed on every
        // null return and on any exception.
        var gate=Gate(root);
        try
        {
            EnsureNoJournal(root); var old=Load(root); if(!old.Files.Any(x=>x.Component=="Core")) { gate.Dispose(); return null; }
            var owned=old.Files.ToList(); var files=new List<SuiteCoreFileChange>();
            foreach(var change in changes)
            {
                if(!ComponentPath("Core",change.Path)||!Hash(change.BeforeSha256)||!Hash(change.AfterSha256)) throw new IOException("core-ownership-input-invalid");
                var prior=owned.SingleOrDefault(x=>x.Component=="Core"&&x.Path==change.Path); if(prior is null) continue;
                // Both the ledger entry and the file on disk must still have the before hash.
                if(!Same(prior.Hash,change.BeforeSha256)||!Same(Current(At(root,change.Path)),change.BeforeSha256)) throw new IOException("core-ownership-current-conflict");
                owned[owned.IndexOf(prior)]=prior with {Hash=change.AfterSha256}; files.Add(change);
            }
            if(files.Count==0) { gate.Dispose(); return null; }
            // Writing the handoff file makes EnsureNoJournal refuse other operations until the
            // transfer is resolved.
            var handoff=new CoreHandoff(1,operation,old,new(1,owned),files); ValidateHandoff(handoff); Write(MetaFile(root,"core-handoff.json"),handoff);
            return new CoreOwnershipSession(root,gate,operation,old,handoff.After,files);
        }
        catch { gate.Dispose(); throw; }
    }
    /// <summary>
    /// Settles a leftover handoff under the lock. The ledger must equal Before or After; if every
    /// file has its after hash the After ledger is written, if every file has its before hash the
    /// Before ledger is written, and a mix throws. The handoff file is deleted afterwards.
    /// </summary>
    public static string ResolveCoreOwnershipTransfer(string targetRoot)
    {
        var root=TargetRoot(targetRoot); using var gate=Gate(root);
        var handoff=Read<CoreHandoff>(MetaFile(root,"core-handoff.json")); ValidateHandoff(handoff);
        var current=Load(root); if(!SameLedger(current,handoff.Before)&&!SameLedger(current,handoff.After)) throw new IOException("core-ownership-ledger-modified");
        bool goal=handoff.Files.All(f=>Same(Current(At(root,f.Path)),f.AfterSha256)), before=handoff.Files.All(f=>Same(Current(At(root,f.Path)),f.BeforeSha256));
        if(!goal&&!before) throw new IOException("core-ownership-files-ambiguous; recovery-required");
        Write(MetaFile(root,"ownership.json"),goal?handoff.After:handoff.Before); File.Delete(MetaFile(root,"core-handoff.json"));
        return goal?"goal-owned":"baseline-owned";
    }
    /// <summary>
    /// Persisted intent: both ledgers plus the Core file hash swaps.
    /// </summary>
    private sealed record CoreHandoff(int SchemaVersion, string OperationId, Ledger Before, Ledger After, List<SuiteCoreFileChange> Files);
    /// <summary>
    /// Holds the lock from BeginCoreOwnershipTransfer until disposed.
    /// </summary>
    public sealed class CoreOwnershipSession:IDisposable
    {
        /// <summary>
        /// resolved is set by Complete or Rollback; afterwards Commit and Complete always throw.
        /// </summary>
        private readonly string root; private readonly FileStream gate; private readonly CoreHandoff transfer; private bool resolved;
        internal CoreOwnershipSession(string root,FileStream gate,string operation,Ledger before,Ledger after,List<SuiteCoreFileChange> files){this.root=root;this.gate=gate;transfer=new(1,operation,before,after,files);}
        /// <summary>
        /// Checks that the handoff and ledger are unchanged and that all files have their after
        /// hashes, then writes the After ledger. The handoff file stays until Complete, so an
        /// interruption here is left for ResolveCoreOwnershipTransfer.
        /// </summary>
        public void Commit(){DemandLedger(); if(transfer.Files.Any(f=>!Same(Current(At(root,f.Path)),f.AfterSha256)))throw new IOException("core-ownership-goal-unverified");Write(MetaFile(root,"ownership.json"),transfer.After);}
        /// <summary>
        /// Requires the ledger to already equal After (so Commit must have run) and the files to
        /// have their after hashes, then deletes the handoff.
        /// </summary>
        public void Complete(){DemandLedger();if(!SameLedger(Load(root),transfer.After) || transfer.Files.Any(f=>!Same(Current(At(root,f.Path)),f.AfterSha256)))throw new IOException("core-ownership-completion-conflict");File.Delete(MetaFile(root,"core-handoff.json"));resolved=true;}
        public void Rollback()
        {
            // Also allowed after Complete; then only the ledger is checked, because the handoff
            // file may be gone.
            if(resolved){var current=Load(root);if(!SameLedger(current,transfer.Before)&&!SameLedger(current,transfer.After))throw new IOException("core-ownership-ledger-modified");}else DemandLedger();
            // Every file must already be back at its before hash; the caller restores the files
            // before calling this.
            if(transfer.Files.Any(f=>!Same(Current(At(root,f.Path)),f.BeforeSha256))) throw new IOException("core-ownership-baseline-unverified; recovery-required");
            Write(MetaFile(root,"ownership.json"),transfer.Before); if(File.Exists(MetaFile(root,"core-handoff.json")))File.Delete(MetaFile(root,"core-handoff.json"));
            resolved=true;
        }
        /// <summary>
        /// The handoff on disk must serialize identically to the session's copy, and the ledger
        /// must equal Before or After.
        /// </summary>
        private void DemandLedger()
        {
            if(resolved)throw new IOException("core-ownership-already-resolved"); var handoff=Read<CoreHandoff>(MetaFile(root,"core-handoff.json")); ValidateHandoff(handoff); if(JsonSerializer.Serialize(handoff,Json)!=JsonSerializer.Serialize(transfer,Json))throw new IOException("core-ownership-intent-modified");
            var current=Load(root); if(!SameLedger(current,transfer.Before)&&!SameLedger(current,transfer.After))throw new IOException("core-ownership-ledger-modified");
        }
        /// <summary>
        /// Releases the lock only; an unresolved handoff file stays on disk.
        /// </summary>
        public void Dispose()=>gate.Dispose();
    }
}
