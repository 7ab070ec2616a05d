/*
 * Retires old agent install folders and coordinates a recovery pause while the agent is being
 * updated. Legacy cleanup checks every path first, refuses any source that overlaps the
 * installation or data root, and copies each file into a per-run backup folder. It verifies
 * SHA-256 on each copy, then hashes each file again just before deleting the original, and leaves
 * directories for a separate empty-tree pass. DataRoot maps a directory to its data root, and
 * ExistingSources uses it to find the agent executables tied to one root. AgentRecoveryPause holds
 * an exclusive lock file and writes an owner record that other processes read through Observe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
namespace TorvaRix.EtcEngine;
public static class AgentInstallation
{
    /// <summary>
    /// RootMarker names a file whose text gives the data root for the directory that holds it.
    /// DataRoot reads it, and cleanup uses it to refuse trees that belong to another root.
    /// </summary>
    public const string DirectoryPath = @"D:\ELVATRO\TorvaRix\ETCAgent"; public const string RootMarker="etc-root.txt";
    internal static readonly string[] CleanupDirectories=new[]{@"D:\ELVATRO\ETCAgent",@"D:\Etc\ElvaTro\TorvaRix"};
    public static readonly string[] PreviousDirectories=new[]{@"D:\ElvaTro\ETCAgent",@"D:\Etc\ElvaTro",@"D:\Etc\ElvaTro\ETCAgent",@"D:\Etc\ElvaTro\TorvaRix"};
    /// <summary>
    /// Returns one note line per source. A failure is caught per source, so later sources are still
    /// processed. Deletion starts only after every file of that source has been backed up and
    /// verified.
    /// </summary>
    internal static string CleanupLegacyFiles(string etcRoot,string destination,bool ready,IEnumerable<string>? testDirectories=null)
    {
        // When readiness is not confirmed, nothing on disk is touched.
        if(!ready)return "SKIPPED: new Agent readiness not confirmed";
        var notes=new List<string>();
        foreach(var source in testDirectories ?? CleanupDirectories){try{
            var s=SafeDirectory(source);var d=SafeDirectory(destination);var r=SafeDirectory(etcRoot);
            // Overlap is refused in every direction. For example, source D:\A with destination
            // D:\A\B is refused, and so are equal paths.
            if(Overlaps(s,d)||Overlaps(s,r))throw new IOException("Protected installation/data path overlaps cleanup target");
            if(!Directory.Exists(s))continue;
            if(File.Exists(Path.Combine(s,RootMarker))&&!DataRoot(s).Equals(r,StringComparison.OrdinalIgnoreCase))throw new IOException("Different ETC data root; cleanup refused");
            var files=new List<string>();Collect(s,files);if(files.Count==0)continue;
            // A fresh GUID folder keeps repeated runs from mixing backups. SafeDirectory runs on
            // the backup path before it is created, so it cannot sit under a linked ancestor.
            var backup=Path.Combine(d,"CleanupBackups",Guid.NewGuid().ToString("N"));SafeDirectory(backup);Directory.CreateDirectory(backup);
            File.WriteAllText(Path.Combine(backup,"source.txt"),s);
            foreach(var file in files){SafeDirectory(Path.GetDirectoryName(file)!);if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked file; cleanup refused");
                // The relative path keeps the source's folder layout inside the backup.
                var copy=Path.Combine(backup,"Files",Path.GetRelativePath(s,file));Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                // FileShare.Read blocks writers during the copy. The input is rewound so both
                // hashes cover the whole content.
                using(var input=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read)){using(var output=File.Create(copy))input.CopyTo(output);input.Position=0;using var check=File.OpenRead(copy);if(!System.Security.Cryptography.SHA256.HashData(input).SequenceEqual(System.Security.Cryptography.SHA256.HashData(check)))throw new IOException("Cleanup backup verification failed");}}
            var deleted=0;foreach(var file in files){SafeDirectory(Path.GetDirectoryName(file)!);if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked file; cleanup refused");
                // Re-hashing just before deletion catches any file that changed after its backup
                // was taken.
                var copy=Path.Combine(backup,"Files",Path.GetRelativePath(s,file));using(var input=File.OpenRead(file))using(var check=File.OpenRead(copy))if(!System.Security.Cryptography.SHA256.HashData(input).SequenceEqual(System.Security.Cryptography.SHA256.HashData(check)))throw new IOException("File changed after backup; cleanup paused");
                // The ReadOnly flag is cleared because File.Delete fails on read-only files.
                File.SetAttributes(file,File.GetAttributes(file)&~FileAttributes.ReadOnly);File.Delete(file);deleted++;}
            notes.Add($"CLEANUP_OK source={s} files={deleted} backup={backup}; directories retained");
        }catch(Exception e){notes.Add("CLEANUP_PENDING source="+source+": "+e.Message);} }
        return string.Join(Environment.NewLine,notes);
    }
    /// <summary>
    /// Appending the separator stops D:\Ab from counting as inside D:\A. All comparisons ignore
    /// case.
    /// </summary>
    static bool Overlaps(string a,string b)=>a.Equals(b,StringComparison.OrdinalIgnoreCase)||a.StartsWith(b+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||b.StartsWith(a+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Deletes only directories that have no entries, working bottom-up, and never deletes files.
    /// </summary>
    internal static string RemoveEmptyLegacyTree(string etcRoot,string destination,string candidate)
    {
        try{
            var source=SafeDirectory(candidate);var installation=SafeDirectory(destination);var root=SafeDirectory(etcRoot);
            if(Overlaps(source,installation)||Overlaps(source,root))throw new IOException("Protected installation/data path overlaps cleanup target");
            if(!Directory.Exists(source))return "EMPTY_TREE_OK already absent: "+source;
            // Collect walks the tree so that any linked entry aborts the pass before anything is
            // deleted. Sorting by length puts children before parents, because a child's path is
            // longer, and the source itself is handled last.
            var files=new List<string>();Collect(source,files);var directories=Directory.GetDirectories(source,"*",SearchOption.AllDirectories).OrderByDescending(p=>p.Length).Append(source).ToArray();
            var removed=0;foreach(var directory in directories){SafeDirectory(directory);
                // A parent that held only empty children is empty by the time it is reached, so a
                // whole empty chain goes in one pass.
                if(Directory.EnumerateFileSystemEntries(directory).Any())continue;
                File.SetAttributes(directory,File.GetAttributes(directory)&~FileAttributes.ReadOnly);Directory.Delete(directory,false);removed++;}
            return Directory.Exists(source)?$"CLEANUP_PENDING source={source}; nonempty directories retained; empty directories removed={removed}":$"EMPTY_TREE_OK source={source}; empty directories removed={removed}";
        }catch(Exception e){return"CLEANUP_PENDING source="+candidate+": "+e.Message;}
    }
    /// <summary>
    /// Requires a fully qualified path and rejects UNC paths and bare drive roots. It then walks
    /// each existing ancestor up to the root and throws on any reparse point. It returns the full
    /// path without a trailing separator.
    /// </summary>
    static string SafeDirectory(string value){if(!Path.IsPathFullyQualified(value))throw new IOException("Absolute cleanup path required");var full=Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));if(full.StartsWith(@"\\")||full.Equals(Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full)!),StringComparison.OrdinalIgnoreCase))throw new IOException("Broad/network cleanup target refused");for(DirectoryInfo? current=new(full);current!=null;current=current.Parent)if(current.Exists&&(current.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked cleanup path refused");return full;}
    /// <summary>
    /// Throws on a linked entry instead of following it, so the list never reaches outside the real
    /// tree.
    /// </summary>
    static void Collect(string directory,List<string> files)
    {
        foreach(var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            var attributes=File.GetAttributes(entry);if((attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked cleanup entry refused");
            if((attributes&FileAttributes.Directory)!=0)Collect(entry,files);else files.Add(entry);
        }
    }
    public static string ReadyFile=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"TorvaRix","ETCAgent","server-ready.json");
    /// <summary>
    /// Polls every 250 ms for up to 25 seconds, which is about 100 attempts. It returns on the
    /// first verified observation and otherwise throws IOException.
    /// </summary>
    public static AgentStartupReadiness WaitForReady(string executable,DateTime started,string? expectedSha256=null,string? expectedRoot=null)
    {
        var deadline=DateTime.UtcNow.AddSeconds(25);
        while(DateTime.UtcNow<deadline)
        {
            var readiness=AgentStartupReadiness.ObserveFile(ReadyFile,executable,new DateTimeOffset(started.ToUniversalTime()),expectedSha256:expectedSha256,expectedRoot:expectedRoot);
            if(readiness.StartupVerified)return readiness;
            Thread.Sleep(250);
        }
        throw new IOException("새 경로 Agent의 시작 증명을 확인하지 못했습니다. 이전 실행 파일을 보존하고 복구합니다.");
    }
    /// <summary>
    /// Resolves in order. First comes the marker file's validated path. Next, a folder named
    /// Controller maps to its parent, so X\Controller gives X. Known install folders map to a fixed
    /// fallback root, and any other folder is its own root.
    /// </summary>
    public static string DataRoot(string sourceDirectory)
    {
        sourceDirectory=Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourceDirectory));
        // The marker value must be fully qualified, not a UNC path, and free of quotes. A whole
        // drive is rejected on the next line.
        var marker=Path.Combine(sourceDirectory,RootMarker);if(File.Exists(marker)){var value=File.ReadAllText(marker).Trim();if(!Path.IsPathFullyQualified(value)||value.StartsWith(@"\\")||value.Contains('"'))throw new IOException("Agent의 ETC 데이터 경로를 확인하세요.");
            var root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));if(root.Equals(Path.GetPathRoot(root),StringComparison.OrdinalIgnoreCase))throw new IOException("드라이브 전체를 데이터 경로로 사용할 수 없습니다.");return root;}
        var parent=new DirectoryInfo(sourceDirectory);if(parent.Name.Equals("Controller",StringComparison.OrdinalIgnoreCase)&&parent.Parent!=null)return Path.TrimEndingDirectorySeparator(parent.Parent.FullName);
        return sourceDirectory.Equals(DirectoryPath,StringComparison.OrdinalIgnoreCase)||PreviousDirectories.Contains(sourceDirectory,StringComparer.OrdinalIgnoreCase)?@"G:\ETC":sourceDirectory;
    }
    /// <summary>
    /// Checks the root, root\Controller and the previous folders. It keeps only those whose
    /// DataRoot equals etcRoot and returns their ETCAgent.exe paths, de-duplicated ignoring case.
    /// </summary>
    public static string[] ExistingSources(string etcRoot,IEnumerable<string>? previousDirectories=null)
    {
        etcRoot=Path.TrimEndingDirectorySeparator(Path.GetFullPath(etcRoot));
        return new[]{etcRoot,Path.Combine(etcRoot,"Controller")}.Concat(previousDirectories ?? PreviousDirectories).Where(d=>Directory.Exists(d)&&DataRoot(d).Equals(etcRoot,StringComparison.OrdinalIgnoreCase)).Select(d=>Path.Combine(d,"ETCAgent.exe")).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
public sealed class AgentRecoveryPause:IDisposable
{
    /// <summary>
    /// The gate is opened with FileShare.None and held for the instance's lifetime, so a second
    /// Begin fails while one pause is active.
    /// </summary>
    private readonly FileStream gate;private Owner owner;private bool disposed;
    private static string DirectoryPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"TorvaRix","ETCAgent","recovery-control");
    private static string RecordPath=>Path.Combine(DirectoryPath,"update-pause.json");
    private AgentRecoveryPause(FileStream gate,Owner owner){this.gate=gate;this.owner=owner;}
    public static AgentRecoveryPause Begin(string operationId,string expectedAgentSha256)
    {
        // operationId must be non-blank and at most 128 characters. The hash must be exactly 64
        // hex characters.
        if(string.IsNullOrWhiteSpace(operationId)||operationId.Length>128||!HashFormat(expectedAgentSha256))throw new IOException("recovery-pause-tuple-invalid");
        StoreSecurity.ProtectDirectory(DirectoryPath);
        var gate=new FileStream(Path.Combine(DirectoryPath,"pause.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        try
        {
            // An existing record is never overwritten, even one left by a process that has exited.
            if(File.Exists(RecordPath))throw new IOException("existing-recovery-pause-preserved");
            using var current=Process.GetCurrentProcess();
            var processPath=Environment.ProcessPath??throw new IOException("pause-owner-image-missing");
            // Process id, start ticks, image path and image hash together identify the owner, so a
            // reused pid cannot pass as the same process.
            var own=new Owner(operationId,current.Id,current.HostStartTime.ToUniversalTime().Ticks,processPath,Hash(processPath),expectedAgentSha256.ToUpperInvariant());
            SettingsStore.AtomicWrite(RecordPath,System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(own));
            return new AgentRecoveryPause(gate,own);
        }catch{gate.Dispose();throw;}
    }
    public void PermitAgentSha256(string sha256)
    {
        // The owner is verified before the permitted hash is replaced, and the hash is stored in
        // uppercase.
        if(disposed||!HashFormat(sha256))throw new IOException("recovery-pause-target-invalid");VerifyOwn();
        owner=owner with{ExpectedAgentSha256=sha256.ToUpperInvariant()};SettingsStore.AtomicWrite(RecordPath,System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(owner));
    }
    public static string Observe(string executableSha256) => ObserveRecord(RecordPath,executableSha256);
    /// <summary>
    /// Returns "none" when no record exists. It returns "ready-start" when the permitted hash
    /// matches, "paused" when it differs, and "unknown" for any invalid, oversized or stale record
    /// or any error.
    /// </summary>
    internal static string ObserveRecord(string recordPath,string executableSha256)
    {
        if(!File.Exists(recordPath))return "none";
        try{Guard(recordPath);if(new FileInfo(recordPath).Length>16384)return "unknown";var value=System.Text.Json.JsonSerializer.Deserialize<Owner>(File.ReadAllBytes(recordPath));
            if(value==null||!HashFormat(value.ExpectedAgentSha256)||!HashFormat(value.Sha256))return "unknown";using var process=Process.GetProcessById(value.Pid);
            // The recorded process must still be running with the same start time, path and image
            // hash. Otherwise the pause is treated as unknown.
            if(process.HostStartTime.ToUniversalTime().Ticks!=value.StartTicks||!string.Equals(process.ImageFileName,value.Path,StringComparison.OrdinalIgnoreCase)||Hash(value.Path)!=value.Sha256)return "unknown";
            // The ordinal comparison is case-sensitive and the stored hash is uppercase, so
            // callers must pass uppercase hex to get "ready-start".
            return value.ExpectedAgentSha256==executableSha256?"ready-start":"paused";
        }catch{return "unknown";}
    }
    /// <summary>
    /// Record equality compares all six fields, so any change to the file by another writer fails
    /// verification.
    /// </summary>
    private void VerifyOwn(){if(!File.Exists(RecordPath)||System.Text.Json.JsonSerializer.Deserialize<Owner>(File.ReadAllBytes(RecordPath))!=owner)throw new IOException("recovery-pause-owner-changed");}
    /// <summary>
    /// The lock is released in finally even if verification throws. In that case the record stays
    /// on disk.
    /// </summary>
    public void Dispose(){if(disposed)return;try{VerifyOwn();File.Delete(RecordPath);disposed=true;}finally{gate.Dispose();}}
    private static void Guard(string path){for(var current=Path.GetFullPath(path);current!=null;current=Path.GetDirectoryName(current))if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new IOException("recovery-pause-link-blocked");}
    /// <summary>
    /// Accepts hex in either case.
    /// </summary>
    private static bool HashFormat(string? value)=>value!=null&&value.Length==64&&value.All(Uri.IsHexDigit);
    /// <summary>
    /// Convert.ToHexString yields uppercase, which matches the stored Sha256 format.
    /// </summary>
    private static string Hash(string path){Guard(path);using var stream=File.OpenRead(path);return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));}
    private sealed record Owner(string OperationId,int Pid,long StartTicks,string Path,string Sha256,string ExpectedAgentSha256);
}
