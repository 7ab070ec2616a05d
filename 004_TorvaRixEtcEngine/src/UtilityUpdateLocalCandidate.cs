/*
 * Builds, checks and registers local update candidates. A candidate is a JSON manifest beside a
 * payload folder, and each payload file is pinned by size, SHA-256 and a block manifest. Preview
 * re-reads the manifest and every payload file, then returns the hash of the manifest bytes.
 * RegisterOrQueryAsync binds that hash and a target root to one record file under the state root;
 * it posts the metadata once and afterwards only queries by the stored operation id.
 * RetryAsNewRequestAsync renames a terminal record so the next registration posts a new request,
 * and CopyApprovedAsync uses a record to stage one pinned payload file.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using VELVEVIO.Shared.Updates.Blocks;

namespace TorvaRix.EtcEngine;

/// <summary>Test-channel local candidates; registration is metadata-only.</summary>
public static class UtilityUpdateLocalCandidate
{
    /// <summary>
    /// Every read and write here uses these options: camelCase names, case-insensitive reads and
    /// indented output, so records and manifests round-trip with the same property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=true,WriteIndented=true};
    /// <summary>
    /// The release object is CoreRelease when Product is "core" and Release otherwise.
    /// candidateRequestId comes from the stored record, so a repost after an interrupted attempt
    /// carries the same id.
    /// </summary>
    public static object MetadataRequest(LocalCandidatePreview preview,string candidateRequestId)
    {
        var release=preview.Candidate.Product=="core"?JsonSerializer.SerializeToElement(preview.Candidate.CoreRelease,Json):JsonSerializer.SerializeToElement(preview.Candidate.Release,Json);
        return new{schemaVersion=2,candidateRequestId,sourceFreezeSha256=preview.Candidate.SourceFreezeSha256,releaseSha256=preview.Candidate.ReleaseSha256,release,blockManifests=preview.Candidate.BlockManifests};
    }
    /// <summary>
    /// OperationId stays "" until the server assigns one; RegisterOrQueryAsync uses that empty
    /// value to choose between posting and querying.
    /// </summary>
    private sealed record Registered(string OperationId,string CandidateRequestId,string ActorDeviceId,string TargetRoot,string CandidatePath,string CandidateFileSha256,string ReleaseSha256,string Product);
    public static string DirectoryPath(string stateRoot)=>Path.Combine(stateRoot,"local-update-candidates");
    /// <summary>
    /// Returns uppercase hex, and every hash comparison in this class is ordinal, so pinned Sha256
    /// values match only if they are uppercase.
    /// </summary>
    private static string Hash(string path){using var stream=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(stream));}
    /// <summary>
    /// Accepts exactly 64 hex digits in either case; an empty or shorter string fails the length
    /// test.
    /// </summary>
    private static bool Sha(string value)=>value.Length==64&&value.All(Uri.IsHexDigit);
    public static void ValidateCoreShortcut(string path,string targetRoot)=>UtilitySuiteInstaller.Core.ConsoleShortcutContract.ValidateForRoot(path,targetRoot);
    public static LocalCandidatePreview Preview(string path)
    {
        // The path is made absolute first, so PayloadPath resolves the manifest's directory
        // correctly and the CandidatePath stored in the record is absolute.
        path=Path.GetFullPath(path); ManualUtilityUpdate.CheckPath(path);
        // The 1 MiB cap is checked before any bytes are read.
        if(new FileInfo(path).Length>1048576)throw new IOException("candidate-manifest-limit");
        var bytes=File.ReadAllBytes(path); var candidate=JsonSerializer.Deserialize<LocalUpdateCandidate>(bytes,Json)??throw new IOException("candidate-invalid");
        if(candidate.SchemaVersion!=2||!Sha(candidate.SourceFreezeSha256)||!Sha(candidate.ReleaseSha256))throw new IOException("candidate-provenance-invalid");
        // The shared core contract validator needs a CoreFrozenRelease, so one is built from the
        // candidate's protocol, versions and files, with fixed placeholder ids.
        if(candidate.Product=="core"){var core=candidate.CoreRelease??throw new IOException("candidate-core-release-missing"); CoreTransferContract.Validate(new CoreFrozenRelease(1,"ETCC-local-validation","core",core.CoreProtocol,core.Version,core.LauncherVersion,core.UpdaterVersion,new("local","local","local"),core.Files){CoreInstallProtocol=core.CoreInstallProtocol},"ETCC-local-validation","local","local","local");
            // A core candidate must be test-channel, must carry no utility Release, and its
            // computed digest must equal the declared ReleaseSha256.
            if(core.Channel!="test"||candidate.Release is not null||UtilityUpdateOperation.Digest(core)!=candidate.ReleaseSha256)throw new IOException("candidate-core-digest-conflict");}
        else {var release=candidate.Release??throw new IOException("candidate-utility-release-missing"); ManualUtilityUpdate.Validate(release,candidate.Product);
            if(release.SchemaVersion!=2||release.Channel!="test"||candidate.CoreRelease is not null||UtilityUpdateOperation.ReleaseDigest(release)!=candidate.ReleaseSha256)throw new IOException("candidate-utility-digest-conflict");}
        // Core and utility file entries are projected to one (name, sha, size) tuple so the
        // payload check below can treat both kinds the same way.
        var files=candidate.Product=="core"?candidate.CoreRelease!.Files.Select(f=>(f.Name,f.Sha256,f.Size)):candidate.Release!.Files.Select(f=>(f.Name,f.Sha256,f.Size));
        // Size is compared before hashing, so a file of the wrong length fails without being read.
        foreach(var (rel,sha,size) in files){var payload=PayloadPath(path,candidate.Product,rel);if(!File.Exists(payload)||new FileInfo(payload).Length!=size||Hash(payload)!=sha)throw new IOException("candidate-local-file-changed");
            // Block manifests are keyed by the same relative name as the file entry; a missing key
            // rejects the candidate.
            if(!candidate.BlockManifests.TryGetValue(rel,out var raw))throw new IOException("candidate-block-manifest-missing");
            // The block manifest must describe the same content as the pinned file hash.
            var manifest=JsonSerializer.Deserialize<BlockManifest>(raw,Json)??throw new IOException("candidate-block-invalid");manifest.Validate();if(manifest.Sha256!=sha)throw new IOException("candidate-block-file-sha-conflict");}
        // ManifestSha256 is the hash of the exact bytes parsed above, so any edit to the manifest
        // file changes it.
        return new LocalCandidatePreview(path,Convert.ToHexString(SHA256.HashData(bytes)),candidate);
    }
    private static string PayloadPath(string candidate,string product,string name)
    {
        // Resolves to <manifest directory>/payload/<product>/<name>.
        var root=Path.Combine(Path.GetDirectoryName(candidate)!,"payload",product,name);ManualUtilityUpdate.CheckPath(root);
        // The name is rejected if it is rooted, contains a colon, or has any ".", ".." or empty
        // segment. For example, "a//b" and "a/../b" both fail.
        if(Path.IsPathRooted(name)||name.Contains(':')||name.Split('/','\\').Any(p=>p is ".."or"."or""))throw new IOException("candidate-relative-path-invalid");
        return root;
    }

    public static async Task<LocalCandidateStatus> RegisterOrQueryAsync(string stateRoot,string targetRoot,LocalCandidatePreview preview,CancellationToken ct=default)
    {
        // Consent was given to an earlier Preview, so a fresh Preview with a different manifest
        // hash means the file changed since then.
        if(Preview(preview.Path).ManifestSha256!=preview.ManifestSha256)throw new IOException("candidate-changed-after-consent");
        targetRoot=UtilitySuiteInstaller.Core.SuiteEngine.ValidateTargetRoot(targetRoot);
        // Core candidates must also carry a console shortcut that is valid for this target root.
        if(preview.Candidate.Product=="core")ValidateCoreShortcut(PayloadPath(preview.Path,"core","EtcLauncher 콘솔.lnk"),targetRoot);
        var dir=DirectoryPath(stateRoot);AgentUpdateReceipts.ProtectDirectory(dir);
        // The record name is derived from the target root and the manifest hash, so the same
        // candidate for the same root always maps to the same file.
        var identity=UtilityUpdateOperation.Digest(new{targetRoot,candidateSha256=preview.ManifestSha256});var file=Path.Combine(dir,identity+".json");
        // Limit of 128 .json files. An existing record may sit among up to 128 files; a new record
        // needs at most 127 already present. Example: 128 files and no record yet gives 128 > 127,
        // which throws.
        if(Directory.EnumerateFiles(dir,"*.json").Take(129).Count()>(File.Exists(file)?128:127))throw new IOException("candidate-retention-hold; no records removed");
        // The FileShare.None lock serializes callers for the same identity. The whole exchange
        // gets 15 seconds on a token linked to the caller's token.
        using var owner=new FileStream(file+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);using var budget=CancellationTokenSource.CreateLinkedTokenSource(ct);budget.CancelAfter(TimeSpan.FromSeconds(15));ct=budget.Token;
        // An existing record is read only while the lock is held, and only if it is at most 64
        // KiB.
        Registered? record=null; if(File.Exists(file)){ManualUtilityUpdate.CheckPath(file);if(new FileInfo(file).Length>65536L)throw new IOException("candidate-registration-limit");
            record=JsonSerializer.Deserialize<Registered>(File.ReadAllBytes(file),Json)??throw new IOException("candidate-registration-invalid");}
        LocalCandidateStatus? status=null;
        var result=await InstallerOutcomeReporting.WithExistingAgentAsync(stateRoot,async(transport,api,actor)=>
        {
            // Only an https endpoint on one of the two listed hosts is accepted; host names are
            // compared case-insensitively.
            if(api.Scheme!="https"||!new[]{"www.vendor-updates.example","vendor-updates.example"}.Contains(api.Host,StringComparer.OrdinalIgnoreCase))throw new UnauthorizedAccessException("candidate-official-api-required");
            transport.Client.BaseAddress=api;
            // The new record is written with CreateNew and write-through before the POST. If the
            // process dies after posting, the next call finds this record and reuses its
            // CandidateRequestId.
            if(record is null){record=new("",Guid.NewGuid().ToString("N"),actor,targetRoot,preview.Path,preview.ManifestSha256,preview.Candidate.ReleaseSha256,preview.Candidate.Product);
                using var write=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough);
                JsonSerializer.Serialize(write,record,Json);write.Flush(true);}
            // This check applies to new and loaded records alike: a record made by another device,
            // for another root or for other content is refused.
            if(record.ActorDeviceId!=actor||record.TargetRoot!=targetRoot||record.CandidateFileSha256!=preview.ManifestSha256||record.ReleaseSha256!=preview.Candidate.ReleaseSha256)throw new IOException("candidate-registration-binding-conflict");
            // Once an operation id is stored, calls only query the server and never post again.
            if(record.OperationId!=""){status=await transport.Client.GetFromJsonAsync<LocalCandidateStatus>("/api/v2/etc-agent/update-operations/local-candidates/"+Uri.EscapeDataString(record.OperationId),Json,ct);return new InstallerReportResult(0,0,"candidate-metadata-only");}
            using var response=await transport.Client.PostAsJsonAsync("/api/v2/etc-agent/update-operations/local-candidates",MetadataRequest(preview,record.CandidateRequestId),Json,ct);response.EnsureSuccessStatusCode();
            status=await response.Content.ReadFromJsonAsync<LocalCandidateStatus>(Json,ct)??throw new IOException("candidate-registration-empty");
            // The server's answer is kept only if its operation id has the "ETCC-" prefix and it
            // echoes the candidate's release hash.
            if(!status.OperationId.StartsWith("ETCC-",StringComparison.Ordinal)||status.ReleaseSha256!=preview.Candidate.ReleaseSha256)throw new IOException("candidate-operation-invalid");
            record=record with{OperationId=status.OperationId};var temp=file+".pending-"+Guid.NewGuid().ToString("N");
            // The updated record goes to a unique temporary file and is then moved over the
            // original, so the record file is replaced whole.
            using(var write=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(write,record,Json);write.Flush(true);}File.Move(temp,file,true);
            return new InstallerReportResult(0,0,"candidate-metadata-only");
        });
        return status ?? throw new UnauthorizedAccessException("existing-registration-required; "+result.Status);
    }

    public static async Task<LocalCandidateStatus> RetryAsNewRequestAsync(string stateRoot,string targetRoot,LocalCandidatePreview preview,CancellationToken ct=default)
    {
        var original=await RegisterOrQueryAsync(stateRoot,targetRoot,preview,ct);
        // Only failed, completed, cancelled and expired count as finished; any other status throws
        // before anything is changed.
        if(original.CommandStatus!="failed"&&original.CommandStatus!="completed"&&original.CommandStatus!="cancelled"&&original.CommandStatus!="expired")throw new IOException("원 명령의 종료를 확인하지 못했습니다. 진행/보고 대기/불명 상태는 새 요청을 만들지 않습니다.");
        // After the record is archived, the second RegisterOrQueryAsync finds no record, so it
        // creates a new request id and posts again.
        ArchiveTerminalForRetry(stateRoot,targetRoot,preview,original);
        // Replace only the bound registration after its command is provably terminal.
        return await RegisterOrQueryAsync(stateRoot,targetRoot,preview,ct);
    }
    internal static void ArchiveTerminalForRetry(string stateRoot,string targetRoot,LocalCandidatePreview preview,LocalCandidateStatus original)
    {
        // This check is repeated here because the method is internal and can be called directly.
        if(original.CommandStatus!="failed"&&original.CommandStatus!="completed"&&original.CommandStatus!="cancelled"&&original.CommandStatus!="expired")throw new IOException("candidate-original-command-not-terminal");
        // Archived records keep a .json suffix, so they count toward this limit of 128.
        if(Directory.EnumerateFiles(DirectoryPath(stateRoot),"*.json").Take(128).Count()>=128)
            throw new IOException("candidate-retention-hold; original request preserved");
        targetRoot=UtilitySuiteInstaller.Core.SuiteEngine.ValidateTargetRoot(targetRoot);
        var identity=UtilityUpdateOperation.Digest(new{targetRoot,candidateSha256=preview.ManifestSha256});
        var file=Path.Combine(DirectoryPath(stateRoot),identity+".json");
        // This takes the same lock file as RegisterOrQueryAsync, so a registration and an archive
        // cannot overlap for one identity.
        using var owner=new FileStream(file+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        ManualUtilityUpdate.CheckPath(file);if(new FileInfo(file).Length>65536L)throw new IOException("candidate-registration-limit");
        var current=JsonSerializer.Deserialize<Registered>(File.ReadAllBytes(file),Json)??throw new IOException("candidate-registration-invalid");
        // The record on disk must still belong to the operation that was checked as terminal;
        // otherwise it is left untouched.
        if(current.OperationId!=original.OperationId||current.TargetRoot!=targetRoot||current.CandidateFileSha256!=preview.ManifestSha256||current.ReleaseSha256!=preview.Candidate.ReleaseSha256)
            throw new IOException("candidate-explicit-retry-binding-conflict");
        // The rename keeps the .json suffix, so Find can still locate the archived record by its
        // operation id.
        File.Move(file,file+".prior-"+Guid.NewGuid().ToString("N")+".json");
    }

    private static Registered? Find(string stateRoot,string operation)
    {
        var dir=DirectoryPath(stateRoot);if(!Directory.Exists(dir))return null;
        // Looks at the first 128 .json files, archived ones included. Oversized, unreadable or
        // unparsable files are skipped, and the first record with a matching OperationId is
        // returned.
        foreach(var file in Directory.EnumerateFiles(dir,"*.json").Take(128)) {try{ManualUtilityUpdate.CheckPath(file);if(new FileInfo(file).Length>65536L)continue;var record=JsonSerializer.Deserialize<Registered>(File.ReadAllBytes(file),Json);
                if(record?.OperationId==operation)return record;}catch(Exception ex)when(ex is IOException or JsonException) {}}
        return null;
    }
    public static bool HasOperation(string stateRoot,string operation)=>Find(stateRoot,operation)is not null;
    public static async Task<bool> CopyApprovedAsync(string stateRoot,string operation,string targetRoot,string actor,string name,string expectedSha,long expectedSize,string destination,CancellationToken ct,LocalCandidateReference? expected=null)
    {
        // A false result means this operation has no local candidate record.
        var record=Find(stateRoot,operation);if(record is null)return false;
        // The stored root is compared case-insensitively with the full form of the requested root,
        // and the recipient device must match the record.
        if(record.ActorDeviceId!=actor||!record.TargetRoot.Equals(Path.GetFullPath(targetRoot),StringComparison.OrdinalIgnoreCase))throw new UnauthorizedAccessException("candidate-current-recipient-conflict");
        // A full Preview re-hashes every payload file, not only the one being copied.
        var preview=Preview(record.CandidatePath);
        if(preview.ManifestSha256!=record.CandidateFileSha256||preview.Candidate.ReleaseSha256!=record.ReleaseSha256)throw new IOException("candidate-local-freeze-conflict");
        // When an approved reference is given, its source kind, release hash and source-freeze
        // hash must all match this candidate.
        if(expected is not null&&(expected.SourceKind!="local-candidate"||expected.ReleaseSha256!=record.ReleaseSha256||expected.SourceFreezeSha256!=preview.Candidate.SourceFreezeSha256))throw new IOException("candidate-approved-release-scope-conflict");
        var source=PayloadPath(preview.Path,record.Product,name);
        // The approval's own size and hash pin the file that gets copied.
        if(new FileInfo(source).Length!=expectedSize||Hash(source)!=expectedSha)throw new IOException("candidate-approved-file-pin-conflict");
        ManualUtilityUpdate.CheckPath(destination);Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // CreateNew makes an existing destination throw instead of being overwritten.
        using var input=File.OpenRead(source);using var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,true);await input.CopyToAsync(output,ct);await output.FlushAsync(ct);
        // The staged copy is hashed again after writing, so a bad write cannot pass as the
        // approved file.
        if(Hash(destination)!=expectedSha)throw new IOException("candidate-stage-readback-conflict");return true;
    }

    public static async Task<string> BuildCoreAsync(string input,string output,string releaseId,string sourceFreeze,CancellationToken ct=default)
    {
        // The freeze value must be a 64-digit hex hash, and the output path must not exist yet.
        if(!Sha(sourceFreeze)||Directory.Exists(output)||File.Exists(output))throw new IOException("candidate-builder-immutable-input-required");
        Directory.CreateDirectory(output);var payload=Path.Combine(output,"payload","core");Directory.CreateDirectory(payload);
        var blocks=new Dictionary<string,JsonElement>();var files=new List<CoreTransferFile>();
        // Copies a fixed list of file names; File.Copy with overwrite false refuses to replace
        // anything.
        foreach(var name in CoreTransferContract.Names){var src=Path.Combine(input,name);ManualUtilityUpdate.CheckPath(src);var dst=Path.Combine(payload,name);File.Copy(src,dst,false);
            // Only .exe files get a file version here; the other files receive the agent version
            // below.
            var fileVersion=name.EndsWith(".exe",StringComparison.Ordinal)?System.Diagnostics.FileVersionInfo.GetVersionInfo(src).FileVersion:null;
            files.Add(new(name,"https://www.vendor-updates.example/downloads/etc-core/local-test/"+Uri.EscapeDataString(releaseId)+"/"+Uri.EscapeDataString(name),Hash(dst),new FileInfo(dst).Length,fileVersion??""));
            // Block manifests are made with 64 KiB blocks and checked before they are stored under
            // the file's name.
            var manifest=await BlockManifest.CreateAsync(dst,65536,default);manifest.Validate();blocks[name]=JsonSerializer.SerializeToElement(manifest,Json);}
        // Single throws if EtcAgent.exe is missing or listed twice; the same holds for the
        // launcher and updater lookups below.
        var agent=files.Single(f=>f.Name=="EtcAgent.exe").Version;
        files=[.. files.Select(f=>!f.Name.EndsWith(".exe",StringComparison.Ordinal)?f with{Version=agent}:f)];
        var release=new LocalCoreCandidate("core",agent,files.Single(f=>f.Name=="EtcLauncher.exe").Version,files.Single(f=>f.Name=="EtcAgentUpdater.exe").Version,releaseId,"test","su-core-block-v1","core-stage-receipt-v1",files.ToArray(),1);
        var candidate=new LocalUpdateCandidate(2,sourceFreeze,UtilityUpdateOperation.Digest(release),"core",null,release,blocks);
        // Running Preview on the written manifest means a build that would not validate throws
        // instead of returning a path.
        var path=Path.Combine(output,"UtilityUpdateCandidate.json");await File.WriteAllBytesAsync(path,JsonSerializer.SerializeToUtf8Bytes(candidate,Json),ct);Preview(path);return path;
    }
    public static async Task<string> BuildUtilityAsync(string input,string output,ManualUtilityUpdate.Manifest release,string sourceFreeze,CancellationToken ct=default)
    {
        // Only schema-2 test-channel manifests are accepted, and the output path must not exist
        // yet.
        ManualUtilityUpdate.Validate(release,release.Utility);if(release.SchemaVersion!=2||release.Channel!="test"||!Sha(sourceFreeze)||Directory.Exists(output)||File.Exists(output))throw new IOException("candidate-builder-test-immutable-input-required");
        Directory.CreateDirectory(output);var blocks=new Dictionary<string,JsonElement>();
        // Each source file must already match the manifest's pinned size and hash before it is
        // copied.
        foreach(var file in release.Files){var src=Path.Combine(input,file.Name);ManualUtilityUpdate.CheckPath(src);if(!File.Exists(src)||new FileInfo(src).Length!=file.Size||Hash(src)!=file.Sha256)throw new IOException("candidate-builder-source-pin-conflict");
            var dst=Path.Combine(output,"payload",release.Utility,file.Name);ManualUtilityUpdate.CheckPath(dst);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);File.Copy(src,dst,false);
            var manifest=await BlockManifest.CreateAsync(dst,65536,default);manifest.Validate();blocks[file.Name]=JsonSerializer.SerializeToElement(manifest,Json);}
        var candidate=new LocalUpdateCandidate(2,sourceFreeze,UtilityUpdateOperation.ReleaseDigest(release),release.Utility,release,null,blocks);
        // As in the core builder, the manifest is written and then checked by Preview before its
        // path is returned.
        var path=Path.Combine(output,"UtilityUpdateCandidate.json");await File.WriteAllBytesAsync(path,JsonSerializer.SerializeToUtf8Bytes(candidate,Json),ct);Preview(path);return path;
    }
}
