/*
 * Keeps a tree of per-utility settings files under a Settings directory, serves snapshots of the
 * allowed files with one combined hash, and applies checked change requests to them. Reads and
 * applies both take an in-process semaphore and then an exclusive lock file under
 * Settings/Controller, and both run Recover first, so work folders left by an interrupted apply
 * are rolled back before anything is read or written. An apply passes ValidateFiles, compares
 * current hashes with the caller's expected hashes, and stages new content and backups in a
 * per-request work folder with a recovery list. It then copies staged files into place and stores
 * a receipt keyed by request id, so a repeated request returns the stored result. Allowed and
 * SafePath decide which relative paths may exist and keep resolved paths inside the Settings tree,
 * while ReceiveAsync polls file stamps so a caller can wait for the snapshot hash to change.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace TorvaRix.EtcEngine;

/// <summary>
/// One instance should own one settings tree, because its semaphores only serialize callers that
/// share the instance; other processes are held off by the lock file instead.
/// </summary>
public sealed class SettingsStore
{
    /// <summary>
    /// root is made absolute and settings is root/Settings, so prefix checks in SafePath compare
    /// full paths; operations is kept as given and holds the receipts (&lt;id&gt;.json) and work
    /// folders (&lt;id&gt;.work).
    /// </summary>
    private readonly string root,settings,operations;
    private readonly bool enableMigrations;
    /// <summary>
    /// Last snapshot served by ReceiveAsync, the stamp string of names, write times and lengths it
    /// was read at, and the TickCount64 value before which the stamp is not rebuilt.
    /// </summary>
    private Snapshot? receiveCache;
    private string? receiveStamp;
    private long nextStampCheck;
    /// <summary>
    /// Relative path of the controller document; Allowed accepts it for every utility value, and
    /// Read filters its content per utility.
    /// </summary>
    public const string ControllerFile = "Controller/published-config.json";
    /// <summary>
    /// gate serializes ReadAsync and ApplyAsync; receiveGate guards the receive cache, and
    /// ReceiveAsync takes receiveGate before gate, so that order must not be reversed elsewhere.
    /// </summary>
    private readonly SemaphoreSlim gate=new(1,1);
    private readonly SemaphoreSlim receiveGate=new(1,1);

    public SettingsStore(string root,string operationRoot,bool enableMigrations=false)
    {
        this.root=Path.GetFullPath(root);
        settings=Path.Combine(this.root,"Settings");
        operations=operationRoot;
        this.enableMigrations=enableMigrations;
    }

    /// <summary>
    /// Snapshot with the installation inventory, no files and an empty hash, built without any
    /// locking or file reads under Settings.
    /// </summary>
    public Snapshot Inventory()=>new(UtilityCatalog.Inventory(root),[],"");
    /// <summary>
    /// Locked read: same lock order as ApplyAsync, so it never sees a half-applied request.
    /// </summary>
    public async Task<Snapshot> ReadAsync(string utility,CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // This lock file is shared with ApplyAsync; holding it with FileShare.None keeps other
            // processes on the same tree from reading or applying at the same time.
            string fileLock=SafePath("Controller/settings-apply.lock");
            Directory.CreateDirectory(Path.GetDirectoryName(fileLock)!);
            FileStream exclusive=await LockAsync(fileLock,ct);
            try
            {
                // Rolling back interrupted applies first means the returned snapshot never shows a
                // partially written request.
                Recover();
                // Migration runs only when enabled at construction and only while the lock is
                // held.
                if(enableMigrations)
                    ExecutionSchema.MigrateFileLocked(SafePath(ControllerFile),null);
                // The synchronous Read does the actual work; cancellation is checked per folder
                // and per file inside it.
                return Read(utility,ct);
            }
            finally{if(exclusive is not null)await exclusive.DisposeAsync();}
        }
        finally{gate.Release();}
    }
    /// <summary>
    /// Long poll: returns as soon as the snapshot hash differs from knownHash, or after about 20
    /// seconds with the current snapshot even if unchanged.
    /// </summary>
    public async Task<Snapshot> ReceiveAsync(string knownHash,CancellationToken ct)
    {
        // TickCount64 counts milliseconds, so the deadline is 20000 ms from the first call.
        var until=Environment.TickCount64+20000;
        while(true)
        {
            Snapshot snapshot;
            await receiveGate.WaitAsync(ct);
            try
            {
                // The stamp is rebuilt at most once every 500 ms across all callers; in between,
                // every waiter reuses receiveCache.
                if(receiveCache is null||Environment.TickCount64>=nextStampCheck)
                {
                    var parts=new List<string>();
                    // Walks the same folders and candidate files as Read("all") so the stamp
                    // covers exactly the files a snapshot could contain.
                    foreach(string name in UtilityCatalog.Names.Append("Controller"))
                    {
                        string folder=Path.Combine(settings,name);
                        if(!Directory.Exists(folder))continue;
                        foreach(string full in CandidateFiles(folder,name).OrderBy(x=>x,StringComparer.OrdinalIgnoreCase))
                        {
                            string relative=Normalize(Path.GetRelativePath(settings,full));
                            if(!Allowed(relative,"all"))continue;
                            FileInfo info=new(SafePath(relative));
                            // Each part looks like "DeskTop/DeskTop.json:<ticks>:512"; a change is
                            // noticed only when a name, write time or length differs.
                            parts.Add(relative+":"+info.LastWriteTimeUtc.Ticks+":"+info.Length);
                        }
                    }
                    string stamp=string.Join('|',parts);
                    // A full read happens only on the first call or when the stamp string changed,
                    // which keeps idle polling to directory listings.
                    if(receiveCache is null||stamp!=receiveStamp)
                    {
                        // ReadAsync takes gate and the file lock, so a refresh waits for any apply
                        // in progress and then sees its final result.
                        receiveCache=await ReadAsync("all",ct);
                        receiveStamp=stamp;
                    }
                    nextStampCheck=Environment.TickCount64+500;
                }
                snapshot=receiveCache;
            }
            finally{receiveGate.Release();}
            // The comparison runs outside receiveGate; the 500 ms delay below is also outside it,
            // so other callers are not blocked while this one waits.
            if(snapshot.Hash!=knownHash||Environment.TickCount64>=until)
                return snapshot;
            await Task.Delay(500,ct);
        }
    }

    /// <summary>
    /// Rolls back applies that stopped after recovery.json was written but before the receipt was
    /// stored; it must run under the lock file. Each work folder is either removed or causes a
    /// throw that leaves it in place.
    /// </summary>
    private void Recover()
    {
        if(!Directory.Exists(operations))return;
        foreach(string dir in Directory.EnumerateDirectories(operations,"*.work"))
        {
            string name=Path.GetFileNameWithoutExtension(dir);
            // The folder name must be a 32-digit GUID in "N" form and the folder must not be a
            // reparse point; otherwise recovery stops with an exception and nothing is deleted.
            if(!Guid.TryParseExact(name,"N",out _)||(File.GetAttributes(dir)&FileAttributes.ReparsePoint)!=0)throw new IOException("안전하지 않은 복구자료 경로");
            string no=Path.Combine(dir,"recovery.json");
            // A receipt means the apply finished, and a missing recovery.json means no target was
            // touched yet; in both cases the folder is only deleted.
            if(!File.Exists(Path.Combine(operations,name+".json"))&&File.Exists(no))
            {
                var entries=JsonSerializer.Deserialize<List<RecoveryEntry>>(File.ReadAllBytes(no),EngineJson.Options)??throw new IOException("복구자료 형식 오류");
                // Entries are undone in reverse of the order they were recorded.
                foreach(RecoveryEntry e in entries.AsEnumerable().Reverse())
                {
                    // Recovery data is checked against the same path rules as requests before any
                    // file is touched.
                    if(!Allowed(e.Path,"all"))throw new IOException("복구 범위 오류");
                    string current=SafePath(e.Path);
                    string backup=Path.Combine(dir,"backup",Normalize(e.Path));
                    string stage=Path.Combine(dir,"stage",Normalize(e.Path));
                    // The state to return to is the backup's hash when the file existed before, or
                    // null (no file) when it did not.
                    string? currentHash=File.Exists(current)?ImageAssets.Hash(current):null;
                    string? expectedHash=e.Existed?ImageAssets.Hash(backup):null;
                    // Already back in the original state, for example a staged file that was never
                    // copied, so nothing to do.
                    if(currentHash==expectedHash)continue;
                    // Since && binds tighter than ||, this is true when a deleted file is still
                    // absent, or when the file still holds exactly the staged bytes; any other
                    // content is treated as a foreign change and stops recovery, keeping the
                    // folder.
                    bool unchangedAfterCrash=e.Deleted&&currentHash is null||File.Exists(stage)&&currentHash==ImageAssets.Hash(stage);
                    if(!unchangedAfterCrash)throw new IOException("복구 중 다른 서버의 변경 발견. 복구자료를 보존합니다: "+e.Path);
                    // Restores the backup, or removes a file that the apply had created.
                    if(e.Existed)ImageAssets.AtomicCopy(backup,current);
                    else if(File.Exists(current))File.Delete(current);
                }
            }
            // Reached only when every entry was restored or skipped, or when no rollback was
            // needed.
            Directory.Delete(dir,true);
        }
    }
    /// <summary>
    /// Turns backslashes into slashes and rejects rooted paths, any colon, and empty, "." or ".."
    /// segments. Example: "DeskTop\Images\a.png" becomes "DeskTop/Images/a.png", while "a//b" or a
    /// trailing slash fails on the empty segment.
    /// </summary>
    public static string Normalize(string path)
    {
        string value=path.Replace('\\','/');
        if(Path.IsPathRooted(value)||value.Contains(':')||value.Split('/').Any(x=>x is ""or"."or".."))throw new InvalidOperationException("안전하지 않은 설정 경로입니다.");
        return value;
    }
    /// <summary>
    /// Resolves a relative settings path to a full path that must lie strictly below Settings, so
    /// Settings itself and a sibling such as "SettingsOld" both fail the prefix test.
    /// </summary>
    private string SafePath(string path)
    {
        path=Normalize(path);
        string full=Path.GetFullPath(Path.Combine(settings,path));
        if(!full.StartsWith(settings+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Settings 외부 경로입니다.");
        // EVERY EXISTING ANCESTOR MUST STAY INSIDE THIS INSTALLATION'S OWN SETTINGS TREE.
        for(string? probe=full;probe is not null&&probe.StartsWith(settings,StringComparison.OrdinalIgnoreCase);probe=Path.GetDirectoryName(probe))
            if((File.Exists(probe)||Directory.Exists(probe))&&(File.GetAttributes(probe)&FileAttributes.ReparsePoint)!=0)
                throw new InvalidOperationException("설정 경로에 연결 지점이 있습니다: "+path);
        // The ancestor walk above also checks Settings itself, since that path matches the
        // StartsWith test.
        return full;
    }
    /// <summary>
    /// Decides whether a relative path is a legal settings file for a utility, where "all"
    /// (case-sensitive in the branch tests) admits every branch. If the utility names no branch,
    /// only ControllerFile passes.
    /// </summary>
    public static bool Allowed(string path,string utility)
    {
        path=Normalize(path);
        UtilityCatalog.ValidateUtility(utility);
        if(path.Equals(ControllerFile,StringComparison.OrdinalIgnoreCase))return true;
        string[] p=path.Split('/');
        if(p[0].Equals("FireChanger",StringComparison.OrdinalIgnoreCase))
        {
            if(utility!="all"&&!utility.Equals("FireChanger",StringComparison.OrdinalIgnoreCase))return false;
            if(p.Length==2)return p[1].Equals("FireChanger.json",StringComparison.OrdinalIgnoreCase);
            // Besides the JSON file, only FireChanger/Fire/<name> is allowed, with the name judged
            // by FireChangerValidation.ImageName.
            return p.Length==3&&p[1].Equals("Fire",StringComparison.OrdinalIgnoreCase)&&FireChangerValidation.ImageName(p[2]);
        }
        if(p[0].Equals("DeskTop",StringComparison.OrdinalIgnoreCase))
        {
            if(utility!="all"&&!utility.Equals("DeskTop",StringComparison.OrdinalIgnoreCase))return false;
            if(p.Length==2)return p[1].Equals("DeskTop.json",StringComparison.OrdinalIgnoreCase);
            // This segment test is case-sensitive, unlike the folder-name tests around it.
            if(p[1]!="Images")return false;
            int resIndex=p.Length switch{
                4=>2,
                5 when p[2].Equals("Game",StringComparison.OrdinalIgnoreCase)=>3,
                6 when p[2].Equals("Seasons",StringComparison.OrdinalIgnoreCase)&&new[]{"Spring","Summer","Autumn","Winter"}.Contains(p[3],StringComparer.OrdinalIgnoreCase)=>4,
                _=>-1};
            // The resolution folder is "Default" or WxH with two to five digits each and no
            // leading zero, so "1920x1080" and "800x600" pass but "9x9" and "default" do not. The
            // file name is at most 160 characters with a png, jpg, jpeg or bmp extension.
            return resIndex>0&&System.Text.RegularExpressions.Regex.IsMatch(p[resIndex],"^(Default|[1-9][0-9]{1,4}x[1-9][0-9]{1,4})$")&&p[resIndex+1].Length<=160&&new[]{".png",".jpg",".jpeg",".bmp"}.Contains(Path.GetExtension(p[resIndex+1]).ToLowerInvariant());
        }
        if(p[0].Equals("IconArrange",StringComparison.OrdinalIgnoreCase))
        {
            if(utility!="all"&&!utility.Equals("IconArrange",StringComparison.OrdinalIgnoreCase))return false;
            if(p.Length==2)return p[1].Equals("IconArrange.json",StringComparison.OrdinalIgnoreCase);
            // Icon files sit under IconArrange/Icons at three to six segments, matching the depth
            // CandidateFiles walks, and each segment below Icons is 1 to 160 characters long.
            if(p.Length<3||p.Length>6||!p[1].Equals("Icons",StringComparison.OrdinalIgnoreCase)||p.Skip(2).Any(x=>x.Length is<1 or>160))return false;
            return new[]{".lnk",".url",".appref-ms"}.Contains(Path.GetExtension(p[^1]).ToLowerInvariant());
        }
        // Per-machine audio files: AudioModeSwitcher/MachineOverrides/<stem>.json, with a stem of
        // 1 to 128 letters, digits, '-', '.' or '_', as in "PC-01.json".
        if(p.Length==3&&p[0].Equals("AudioModeSwitcher",StringComparison.OrdinalIgnoreCase)&&p[1].Equals("MachineOverrides",StringComparison.OrdinalIgnoreCase))
        {
            if(utility!="all"&&!p[0].Equals(utility,StringComparison.OrdinalIgnoreCase))return false;
            string stem=Path.GetFileNameWithoutExtension(p[2]);
            return p[2].EndsWith(".json",StringComparison.OrdinalIgnoreCase)&&stem.Length is >0 and<=128&&stem.All(c=>char.IsLetterOrDigit(c)||c is '-'or'.'or'_');
        }
        // Every other utility allows only files directly in its own folder, listed in the table
        // below.
        if(p.Length!=2)return false;
        if(utility!="all"&&!p[0].Equals(utility,StringComparison.OrdinalIgnoreCase))return false;
        return p[0].ToUpperInvariant() switch
        {
            "AUDIOMODESWITCHER"=>p[1].Equals("AudioModeSwitcher.config.json",StringComparison.OrdinalIgnoreCase),
            "POPUPV2"=>p[1].Equals("PopUpV2.json",StringComparison.OrdinalIgnoreCase)||new[]{".png",".jpg",".jpeg",".webp",".bmp"}.Contains(Path.GetExtension(p[1]).ToLowerInvariant()),
            "POTPLAYER"=>p[1].Equals("PotPlayerMini64.ini",StringComparison.OrdinalIgnoreCase),
            "BROWSERMANAGER"=>p[1].Equals("BrowserManager.json",StringComparison.OrdinalIgnoreCase),
            _=>false
        };
    }
    /// <summary>
    /// Builds a snapshot of all allowed files for one utility (or "all") plus the controller file,
    /// in case-insensitive path order; it takes no lock itself, so the locked callers wrap it.
    /// </summary>
    public Snapshot Read(string utility="all",CancellationToken ct=default)
    {
        UtilityCatalog.ValidateUtility(utility);
        var files=new List<SettingFile>();
        if(Directory.Exists(settings))
        {
            // "all" reads every catalog folder plus Controller; "Controller" reads only its own
            // folder; any single utility also reads Controller so the filtered controller entry
            // comes along.
            IEnumerable<string> folders=utility=="all"?UtilityCatalog.Names.Append("Controller")
                :utility=="Controller"?["Controller"]:[utility,"Controller"];
            foreach(string name in folders)
            {
                ct.ThrowIfCancellationRequested();
                string folder=Path.Combine(settings,name);
                if(!Directory.Exists(folder))continue;
                foreach(string full in CandidateFiles(folder,name).OrderBy(x=>x,StringComparer.OrdinalIgnoreCase))
                {
                    ct.ThrowIfCancellationRequested();
                    string relative=Normalize(Path.GetRelativePath(settings,full));
                    // Files that fail the rules for this utility are skipped quietly rather than
                    // rejected.
                    if(!Allowed(relative,utility))continue;
                    string safe=SafePath(relative);
                    // Images are described through ImageAssets.Describe instead of being read
                    // inline like the other files.
                    if(ImageAssets.IsImage(relative))
                    {
                        files.Add(ImageAssets.Describe(relative,safe));
                        continue;
                    }
                    // Machine overrides may be at most 256 KiB and other files at most 24 MiB; a
                    // larger file fails the whole read.
                    int limit=IsMachineOverride(relative)?256*1024:24*1024*1024;
                    if(new FileInfo(safe).Length>limit)
                        throw new InvalidOperationException("설정 파일 크기 제한 초과: "+relative);
                    var file=SettingFile.Read(relative,safe);
                    // The controller document is rewritten for the caller, so its Sha256 in the
                    // snapshot is that of the filtered form.
                    if(relative.Equals(ControllerFile,StringComparison.OrdinalIgnoreCase))
                        file=FilterController(file,utility);
                    files.Add(file);
                }
            }
        }
        // Cap on the summed base64 length across all returned files, 48 MiB.
        if(files.Sum(f=>f.ContentBase64.Length)>48*1024*1024)
            throw new InvalidOperationException("전체 설정 크기 제한 초과");
        return new Snapshot(UtilityCatalog.Inventory(root),files,HashFiles(files));
    }
    /// <summary>
    /// Lowercases each path, pairs it with its Sha256 as "path:hash", sorts case-insensitively,
    /// joins with "\n" and hashes the UTF-8 text. Input order and path case therefore do not change
    /// the result, but any change in a file hash does.
    /// </summary>
    public static string HashFiles(IEnumerable<SettingFile> files)=>
        EngineJson.Hash(Encoding.UTF8.GetBytes(string.Join("\n",files.OrderBy(f=>f.Path,StringComparer.OrdinalIgnoreCase).Select(f=>Normalize(f.Path).ToLowerInvariant()+":"+f.Sha256))));
    /// <summary>
    /// Drops the "files" and "assets" sections; for a single utility, keeps only that utility's
    /// entries plus schemaVersion and startupFlow. The hash is recomputed over the filtered bytes
    /// and the last field is set to 0.
    /// </summary>
    private static SettingFile FilterController(SettingFile file,string utility)
    {
        JsonObject doc=ExecutionSchema.Parse(Convert.FromBase64String(file.ContentBase64));
        doc.Remove("files");
        doc.Remove("assets");
        if(utility is not("all"or"Controller"))
        {
            var selected=(doc["utilities"]?.AsArray()
                .Where(x=>string.Equals(x?["name"]?.GetValue<string>(),utility,StringComparison.OrdinalIgnoreCase))
                .Select(x=>x!.DeepClone()).ToArray())??[];
            doc=new JsonObject{
                ["utilities"]=new JsonArray(selected),
                ["schemaVersion"]=doc["schemaVersion"]?.DeepClone(),
                ["startupFlow"]=doc["startupFlow"]?.DeepClone()
            };
        }
        var bytes=Encoding.UTF8.GetBytes(doc.ToJsonString(EngineJson.Options));
        return new(file.Path,Convert.ToBase64String(bytes),EngineJson.Hash(bytes),0);
    }

    /// <summary>
    /// Static, content-only checks that run before any lock is taken; they throw on the first
    /// problem found.
    /// </summary>
    public static void ValidateFiles(ApplyRequest request)
    {
        // The request id names both the receipt and the work folder, so only a 32-digit "N" GUID
        // is accepted.
        if(!Guid.TryParseExact(request.RequestId,"N",out _))throw new InvalidOperationException("요청번호 형식 오류");
        UtilityCatalog.ValidateUtility(request.Utility);
        if(request.MirrorImages&&!request.Utility.Equals("DeskTop",StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("이미지 미러 동기화는 DeskTop 설정에만 사용할 수 있습니다.");
        var retained=request.RetainedImagePaths;
        // A retained-image list is accepted only for DeskTop, with at most 10000 entries, no
        // duplicates after Normalize, and image paths only.
        if(retained is not null&&(!request.Utility.Equals("DeskTop",StringComparison.OrdinalIgnoreCase)||retained.Count>10000
            ||retained.Select(Normalize).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=retained.Count
            ||retained.Any(path=>!ImageAssets.IsImage(path))))
            throw new InvalidOperationException("이미지 미러 유지 목록 오류");
        var deleted=request.DeletedPaths??[];
        // A request needs at least one write or deletion, at most 10000 of them combined, and at
        // most 48 MiB of base64 content, summed as long so large requests cannot overflow.
        if(request.Files.Count==0&&deleted.Count==0||request.Files.Count+deleted.Count>10000||request.Files.Sum(x=>(long)x.ContentBase64.Length)>48*1024*1024L)throw new InvalidOperationException("설정 요청 크기 오류");
        // Shared by writes and deletions, so one path cannot be written twice or both written and
        // deleted.
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(SettingFile f in request.Files)
        {
            string p=Normalize(f.Path);
            if(!Allowed(p,request.Utility)||!seen.Add(p))throw new InvalidOperationException("허용되지 않거나 중복된 설정 파일: "+p);
            // Image references carry no inline bytes; ImageAssets.Validate checks them and the
            // hash check below is skipped.
            if(ImageAssets.IsReference(f))
            {
                ImageAssets.Validate(f);
                continue;
            }
            byte[] bytes=Convert.FromBase64String(f.ContentBase64);
            // The declared Sha256 must match the decoded bytes, because ApplyAsync later compares
            // these hashes with what is on disk.
            if(!EngineJson.Hash(bytes).Equals(f.Sha256,StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("설정 해시 불일치: "+p);
            if(p.StartsWith("FireChanger/Fire/",StringComparison.OrdinalIgnoreCase))FireChangerValidation.Image(bytes);
            // Every JSON file must have an object at its root; the checks below add per-file
            // rules.
            if(p.EndsWith(".json",StringComparison.OrdinalIgnoreCase))
            {
                using var doc=JsonDocument.Parse(bytes);
                if(doc.RootElement.ValueKind!=JsonValueKind.Object)throw new InvalidOperationException("설정은 JSON 객체여야 합니다.");
                // The controller must parse as an execution schema and keep the fixed utility
                // names and executable paths.
                if(p.Equals(ControllerFile,StringComparison.OrdinalIgnoreCase)){ExecutionSchema.Parse(bytes);ValidateController(doc.RootElement);}
                if(IsMachineOverride(p))ValidateMachineOverride(p,doc.RootElement,bytes.Length);
                if(p.Equals("DeskTop/DeskTop.json",StringComparison.OrdinalIgnoreCase))ValidateDeskTop(doc.RootElement);
                if(p.Equals("BrowserManager/BrowserManager.json",StringComparison.OrdinalIgnoreCase))BrowserConfigurationValidation.Validate(doc.RootElement);
                if(p.Equals("IconArrange/IconArrange.json",StringComparison.OrdinalIgnoreCase))ValidateIconArrange(doc.RootElement);
                if(p.Equals("FireChanger/FireChanger.json",StringComparison.OrdinalIgnoreCase))FireChangerValidation.Configuration(doc.RootElement,bytes.Length);
            }
        }
        foreach(string item in deleted)
        {
            string deletedPath=Normalize(item);
            // Only machine overrides (AudioModeSwitcher or all) and images (DeskTop or all) may be
            // deleted; "all" is compared case-insensitively here.
            bool allowByUtility=IsMachineOverride(deletedPath)&&(request.Utility.Equals("AudioModeSwitcher",StringComparison.OrdinalIgnoreCase)||request.Utility.Equals("all",StringComparison.OrdinalIgnoreCase));
            bool allowByImage=ImageAssets.IsImage(deletedPath)&&(request.Utility.Equals("DeskTop",StringComparison.OrdinalIgnoreCase)||request.Utility.Equals("all",StringComparison.OrdinalIgnoreCase));
            if((!allowByUtility&&!allowByImage)||!seen.Add(deletedPath))throw new InvalidOperationException("삭제가 허용되지 않거나 중복된 설정 파일: "+deletedPath);
        }
    }
    private static bool IsMachineOverride(string path)
    {
        string[] parts=Normalize(path).Split('/');
        return parts.Length==3&&parts[0].Equals("AudioModeSwitcher",StringComparison.OrdinalIgnoreCase)&&parts[1].Equals("MachineOverrides",StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Lazily lists the files Read and ReceiveAsync consider: the top level of a utility folder
    /// plus its known subfolders, which are skipped when they are reparse points. Errors surface
    /// while the caller enumerates.
    /// </summary>
    private static IEnumerable<string> CandidateFiles(string directory,string utility)
    {
        foreach(string item in Directory.EnumerateFiles(directory,"*",SearchOption.TopDirectoryOnly))yield return item;
        if(utility.Equals("FireChanger",StringComparison.OrdinalIgnoreCase))
        {
            string firesFolder=Path.Combine(directory,"Fire");
            if(Directory.Exists(firesFolder)&&(File.GetAttributes(firesFolder)&FileAttributes.ReparsePoint)==0)foreach(string item in Directory.EnumerateFiles(firesFolder,"*",SearchOption.TopDirectoryOnly))yield return item;
            yield break;
        }
        if(utility.Equals("DeskTop",StringComparison.OrdinalIgnoreCase))
        {
            string images=Path.Combine(directory,"Images");
            if(Directory.Exists(images))
            {
                if((File.GetAttributes(images)&FileAttributes.ReparsePoint)!=0)yield break;
                // Breadth-first walk with Images at depth 0, so Images/Seasons/Spring/1920x1080 is
                // depth 3. A deeper folder, or a 257th folder, throws and aborts the whole read.
                var pending=new Queue<(string Path,int Depth)>();
                pending.Enqueue((images,0));
                int folders=0;
                while(pending.Count>0)
                {
                    var current=pending.Dequeue();
                    if(current.Depth>3||++folders>256)throw new IOException("DeskTop 이미지 폴더 수가 너무 많습니다.");
                    foreach(string file in Directory.EnumerateFiles(current.Path))yield return file;
                    foreach(string child in Directory.EnumerateDirectories(current.Path))
                        if((File.GetAttributes(child)&FileAttributes.ReparsePoint)==0)pending.Enqueue((child,current.Depth+1));
                }
            }
            yield break;
        }
        if(utility.Equals("IconArrange",StringComparison.OrdinalIgnoreCase))
        {
            string icons=Path.Combine(directory,"Icons");
            if(Directory.Exists(icons))
            {
                if((File.GetAttributes(icons)&FileAttributes.ReparsePoint)!=0)yield break;
                var pending=new Queue<(string Path,int Depth)>();
                pending.Enqueue((icons,0));
                int folders=0;
                while(pending.Count>0)
                {
                    var current=pending.Dequeue();
                    // Same walk for icon sources, limited to depth 3 and 128 folders.
                    if(current.Depth>3||++folders>128)throw new IOException("아이콘 원본 폴더가 너무 깊거나 많습니다.");
                    foreach(string file in Directory.EnumerateFiles(current.Path))yield return file;
                    foreach(string child in Directory.EnumerateDirectories(current.Path))
                        if((File.GetAttributes(child)&FileAttributes.ReparsePoint)==0)pending.Enqueue((child,current.Depth+1));
                }
            }
            yield break;
        }
        // Only AudioModeSwitcher has its MachineOverrides folder listed, one level deep; other
        // utilities yield just their top-level files.
        if(!utility.Equals("AudioModeSwitcher",StringComparison.OrdinalIgnoreCase))yield break;
        string folder=Path.Combine(directory,"MachineOverrides");
        if(!Directory.Exists(folder))yield break;
        if((File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0)yield break;
        foreach(string item in Directory.EnumerateFiles(folder,"*",SearchOption.TopDirectoryOnly))yield return item;
    }
    /// <summary>
    /// DeskTop.json must say Version 1 and ImageRoot "Images", and Selection, Position and Fallback
    /// must take one of the listed values; string matching is case-sensitive.
    /// </summary>
    private static void ValidateDeskTop(JsonElement node)
    {
        if(!node.TryGetProperty("Version",out var version)||!version.TryGetInt32(out int number)||number!=1
            ||!node.TryGetProperty("ImageRoot",out var imageRoot)||imageRoot.GetString()!="Images")
            throw new InvalidOperationException("DeskTop 서버 설정은 Version 1과 상대 이미지 폴더 Images를 사용해야 합니다.");
        foreach(var allowed in new[]{("Selection",new[]{"Random","Sequential","Fixed"}),("Position",new[]{"Fill","Fit","Center","Stretch"}),("Fallback",new[]{"AnyRandom"})})
            if(!node.TryGetProperty(allowed.Item1,out var value)||value.ValueKind!=JsonValueKind.String||!allowed.Item2.Contains(value.GetString()))
                throw new InvalidOperationException("DeskTop 설정 선택값 오류: "+allowed.Item1);
        // Theme and Season are optional, but when present they must be strings from the fixed
        // lists.
        if(node.TryGetProperty("Theme",out var theme)&&(theme.ValueKind!=JsonValueKind.String||!new[]{"Custom","Game","Season"}.Contains(theme.GetString())))
            throw new InvalidOperationException("DeskTop 테마 선택값 오류");
        if(node.TryGetProperty("Season",out var season)&&(season.ValueKind!=JsonValueKind.String||!new[]{"Spring","Summer","Autumn","Winter"}.Contains(season.GetString())))
            throw new InvalidOperationException("DeskTop 계절 선택값 오류");
        if(node.TryGetProperty("FixedImages",out var fixedImages))
        {
            if(fixedImages.ValueKind!=JsonValueKind.Object)throw new InvalidOperationException("DeskTop 지정 이미지 형식 오류");
            foreach(JsonProperty item in fixedImages.EnumerateObject())
            {
                // Maps a FixedImages key to the folder under Images: a one-part key such as
                // "1920x1080" is used as is, "Game|1920x1080" becomes Game/1920x1080, and
                // "Season|Spring|Default" becomes Seasons/Spring/Default. Any other key maps to
                // "invalid", which Allowed then refuses.
                string[] parts=item.Name.Split('|');
                string themeFolder=parts.Length switch{1=>parts[0],2 when parts[0]=="Game"=>"Game/"+parts[1],3 when parts[0]=="Season"=>"Seasons/"+parts[1]+"/"+parts[2],_=>"invalid"};
                if(item.Value.ValueKind!=JsonValueKind.String||!Allowed("DeskTop/Images/"+themeFolder+"/"+item.Value.GetString(),"DeskTop"))throw new InvalidOperationException("DeskTop 지정 이미지 경로 오류");
            }
        }
    }
    /// <summary>
    /// IconArrange.json needs Version 1, an optional WaitSeconds from 0 to 300, and an Icons array
    /// of at most 1000 entries. Layouts is optional and only its type and count (at most 100) are
    /// checked.
    /// </summary>
    private static void ValidateIconArrange(JsonElement node)
    {
        if(!node.TryGetProperty("Version",out var version)||!version.TryGetInt32(out int number)||number!=1)throw new InvalidOperationException("아이콘 정렬 설정 버전 오류");
        if(node.TryGetProperty("WaitSeconds",out var wait)&&(!wait.TryGetInt32(out int seconds)||seconds is<0 or>300))throw new InvalidOperationException("아이콘 정렬 대기시간 오류");
        if(!node.TryGetProperty("Icons",out var icons)||icons.ValueKind!=JsonValueKind.Array||icons.GetArrayLength()>1000)throw new InvalidOperationException("아이콘 정렬 목록 오류");
        foreach(JsonElement icon in icons.EnumerateArray())
        {
            if(!icon.TryGetProperty("Id",out var id)||id.ValueKind!=JsonValueKind.String||id.GetString() is not{Length:>0 and<=300})throw new InvalidOperationException("아이콘 ID 오류");
            // FileName must be a bare name with no folder part, at most 160 characters, and have a
            // shortcut extension.
            if(!icon.TryGetProperty("FileName",out var fileName)||fileName.ValueKind!=JsonValueKind.String
                ||fileName.GetString() is not{}file||file!=Path.GetFileName(file)||file.Length>160
                ||!new[]{".lnk",".url",".appref-ms"}.Contains(Path.GetExtension(file).ToLowerInvariant()))
                throw new InvalidOperationException("아이콘 파일명 오류");
        }
        if(node.TryGetProperty("Layouts",out var layouts)&&(layouts.ValueKind!=JsonValueKind.Array||layouts.GetArrayLength()>100))
            throw new InvalidOperationException("아이콘 배치 목록 오류");
    }
    /// <summary>
    /// Trims and uppercases the machine name, then turns every character other than letters,
    /// digits, '-', '.' and '_' into '_'. For example " pc 01 " becomes "PC_01", and an empty
    /// result becomes "UNKNOWN-PC".
    /// </summary>
    private static string MachineFileKey(string name)
    {
        var builder=new StringBuilder();foreach(char raw in name.Trim().ToUpperInvariant())builder.Append(char.IsLetterOrDigit(raw)||raw is'-'or'.'or'_'?raw:'_');
        return builder.Length==0?"UNKNOWN-PC":builder.ToString();
    }
    /// <summary>
    /// Checks a per-machine audio file: version 1, a boolean enabled flag, a use_shared flag that
    /// is not true together with enabled, a machine name, a profiles object, and an optional list
    /// of up to 32 IPv4 addresses.
    /// </summary>
    private static void ValidateMachineOverride(string path,JsonElement node,int byteLength)
    {
        if(byteLength>256*1024)throw new InvalidOperationException("좌석별 오디오 설정 크기 제한 초과");
        if(!node.TryGetProperty("version",out var version)||version.ValueKind!=JsonValueKind.Number||version.GetInt32()!=1)throw new InvalidOperationException("좌석별 오디오 설정 버전 오류");
        if(!node.TryGetProperty("enabled",out var enabled)||enabled.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw new InvalidOperationException("좌석별 오디오 설정 사용 여부 오류");
        if(node.TryGetProperty("use_shared",out var useShared)&&(useShared.ValueKind is not(JsonValueKind.True or JsonValueKind.False)||(useShared.ValueKind==JsonValueKind.True&&enabled.ValueKind==JsonValueKind.True)))throw new InvalidOperationException("좌석별 오디오 공용 설정 제외 표식 오류");
        if(!node.TryGetProperty("machine_name",out var machineName)||machineName.ValueKind!=JsonValueKind.String||string.IsNullOrWhiteSpace(machineName.GetString()))throw new InvalidOperationException("좌석별 오디오 설정 컴퓨터 이름 누락");
        string fileStem=Path.GetFileNameWithoutExtension(Normalize(path).Split('/')[2]);
        bool groupedPath=false;bool selector=false;
        // An optional target_mode of seat, ip or resolution needs 1 to 100 string targets of at
        // most 128 characters each.
        if(node.TryGetProperty("target_mode",out var mode)&&mode.ValueKind==JsonValueKind.String&&!string.IsNullOrWhiteSpace(mode.GetString()))
        {
            selector=true;
            string value=mode.GetString()!.ToLowerInvariant();
            if(value is not("seat"or"ip"or"resolution"))throw new InvalidOperationException("좌석별 오디오 적용 방식 오류");
            if(!node.TryGetProperty("target_values",out var values)||values.ValueKind!=JsonValueKind.Array||values.GetArrayLength() is <1 or>100)throw new InvalidOperationException("좌석별 오디오 적용 대상 오류");
            foreach(JsonElement target in values.EnumerateArray())
            {
                if(target.ValueKind!=JsonValueKind.String||string.IsNullOrWhiteSpace(target.GetString())||target.GetString()!.Length>128)throw new InvalidOperationException("좌석별 오디오 적용 대상 형식 오류");
                if(value=="ip"&&(!System.Net.IPAddress.TryParse(target.GetString(),out var address)||address.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork))throw new InvalidOperationException("좌석별 오디오 대상 IPv4 형식 오류");
                // Resolution targets are "WxH" with spaces allowed around the x; width must be 320
                // to 16384 and height 200 to 16384, so "1920 x 1080" passes and "300x200" fails.
                if(value=="resolution"&&(target.GetString()!.Split('x',StringSplitOptions.TrimEntries) is not[var width,var height]||!int.TryParse(width,out var parsedWidth)||parsedWidth is <320 or>16384||!int.TryParse(height,out var parsedHeight)||parsedHeight is <200 or>16384))throw new InvalidOperationException("좌석별 오디오 대상 해상도 형식 오류");
            }
            // A file named GROUP-<MODE>-..., such as "GROUP-IP-lab.json" for mode ip, applies to a
            // group and does not have to match the machine name.
            groupedPath=fileStem.StartsWith("GROUP-"+value.ToUpperInvariant()+"-",StringComparison.OrdinalIgnoreCase);
        }
        // A selector file without the group prefix must be named after MachineFileKey of its
        // machine name; the next check applies the same rule to files without a selector.
        if(selector&&!groupedPath&&!MachineFileKey(machineName.GetString()!).Equals(fileStem,StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("조건별 좌석 설정 파일명과 컴퓨터 이름 불일치: "+path);
        if(!groupedPath&&!MachineFileKey(machineName.GetString()!).Equals(fileStem,StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("좌석별 오디오 설정 파일명과 컴퓨터 이름 불일치");
        if(!node.TryGetProperty("profiles",out var profiles)||profiles.ValueKind!=JsonValueKind.Object)throw new InvalidOperationException("좌석별 오디오 장치 프로필 누락");
        if(node.TryGetProperty("local_ips",out var localIps))
        {
            if(localIps.ValueKind!=JsonValueKind.Array||localIps.GetArrayLength()>32)
                throw new InvalidOperationException("좌석별 오디오 IP 목록 오류");
            foreach(JsonElement address in localIps.EnumerateArray())
                if(address.ValueKind!=JsonValueKind.String||!System.Net.IPAddress.TryParse(address.GetString(),out var parsed)||parsed.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork)
                    throw new InvalidOperationException("좌석별 오디오 IPv4 형식 오류");
        }
    }
    /// <summary>
    /// Each utility entry must name a catalog utility once only, and its path must be exactly
    /// ${ETC_ROOT}\&lt;catalog executable&gt;. GetProperty throws when name or path is missing.
    /// </summary>
    private static void ValidateController(JsonElement node)
    {
        if(!node.TryGetProperty("utilities",out var utilities)||utilities.ValueKind!=JsonValueKind.Array)throw new InvalidOperationException("유틸리티 목록이 없습니다.");
        var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(JsonElement item in utilities.EnumerateArray())
        {
            string name=item.GetProperty("name").GetString()??"";
            if(!UtilityCatalog.Names.Contains(name,StringComparer.OrdinalIgnoreCase)||!names.Add(name))throw new InvalidOperationException("허용되지 않은 유틸리티 이름");
            string path=item.GetProperty("path").GetString()??"";
            string exe=UtilityCatalog.Executables.First(x=>x.Key.Equals(name,StringComparison.OrdinalIgnoreCase)).Value;
            if(!path.Replace('/','\\').Equals("${ETC_ROOT}\\"+exe,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("유틸리티 실행 경로 변경은 허용되지 않습니다.");
        }
    }
    /// <summary>
    /// Applies a request in stages: check, lock, recover, return a stored receipt for a replayed
    /// id, compare hashes, stage files with backups, write recovery.json, copy into place, then
    /// write the receipt.
    /// </summary>
    public async Task<ApplyResult> ApplyAsync(ApplyRequest request,CancellationToken ct)
    {
        ValidateFiles(request);
        await gate.WaitAsync(ct);
        string? work=null;
        try
        {
            // The operations folder and the lock file must exist before locking; the lock is the
            // same one ReadAsync uses.
            Directory.CreateDirectory(operations);string fileLock=SafePath("Controller/settings-apply.lock");
            Directory.CreateDirectory(Path.GetDirectoryName(fileLock)!);
            FileStream exclusive=await LockAsync(fileLock,ct);
            try{
            Recover();string receipt=Path.Combine(operations,request.RequestId+".json");
            // The digest covers the whole serialized request, so a replay with the same id and
            // identical content returns the stored result and writes nothing.
            string requestDigest=EngineJson.Hash(JsonSerializer.SerializeToUtf8Bytes(request,EngineJson.Options));
            if(File.Exists(receipt))
            {
                var previous=JsonSerializer.Deserialize<Receipt>(File.ReadAllText(receipt),EngineJson.Options)!;
                if(previous.Digest!=requestDigest)throw new InvalidOperationException("동일 요청번호에 다른 설정이 전달되었습니다.");
                return previous.Result;
            }
            work=Path.Combine(operations,request.RequestId+".work");
            if(Directory.Exists(work))
                throw new InvalidOperationException("이전 저장의 복구자료가 남아 있습니다. 재전송 전에 복구가 필요합니다.");
            // Current files are read with the same utility filter the caller read with, so the
            // filtered controller hash is what ExpectedHashes is compared against.
            var current=Read(request.Utility).Files.ToDictionary(f=>f.Path,StringComparer.OrdinalIgnoreCase);
            var latches=new List<(string Target,string? Backup)>();
            // Optimistic check: each written path needs an ExpectedHashes entry, where null means
            // "expected absent". It passes when disk matches either the expected hash or the
            // requested hash. With expected A and requested B, disk B passes but disk C throws.
            foreach(SettingFile requested in request.Files)
            {
                string path=Normalize(requested.Path);
                string? currentHash=current.GetValueOrDefault(path)?.Sha256;
                if(!request.ExpectedHashes.TryGetValue(path,out string? expected))throw new InvalidOperationException("기준 설정을 먼저 조회하세요: "+path);
                if(!string.Equals(currentHash,expected,StringComparison.OrdinalIgnoreCase)&&!string.Equals(currentHash,requested.Sha256,StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("다른 작업에서 설정이 변경되었습니다. 다시 불러오세요: "+path);
            }
            // Deletions need a non-null expected hash; a file that is already gone passes.
            foreach(string item in request.DeletedPaths??[])
            {
                string path=Normalize(item);string? currentHash=current.GetValueOrDefault(path)?.Sha256;
                if(!request.ExpectedHashes.TryGetValue(path,out string? expected)||expected is null)
                    throw new InvalidOperationException("삭제할 좌석별 설정을 먼저 조회하세요: "+path);
                if(currentHash is not null&&!string.Equals(currentHash,expected,StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("다른 작업에서 좌석별 설정이 변경되었습니다. 다시 불러오세요: "+path);
            }
            // Staging writes only into the work folder; if it throws, the folder has no
            // recovery.json and the next Recover just deletes it.
            Directory.CreateDirectory(work);var recovery=new List<RecoveryEntry>();
            foreach(SettingFile f in request.Files)
            {
                // Files already holding the requested hash are neither staged nor backed up; the
                // copy loop below skips the same files, so the two stay aligned.
                if(current.TryGetValue(Normalize(f.Path),out SettingFile? before)&&before.Sha256.Equals(f.Sha256,StringComparison.OrdinalIgnoreCase))continue;
                string target=SafePath(f.Path);string stage=Path.Combine(work,"stage",Normalize(f.Path));
                string? backup=File.Exists(target)?Path.Combine(work,"backup",Normalize(f.Path)):null;
                Directory.CreateDirectory(Path.GetDirectoryName(stage)!);
                if(ImageAssets.IsReference(f))
                {
                    // Image references are resolved against root and copied into the stage instead
                    // of decoding inline bytes.
                    ImageAssets.AtomicCopy(ImageAssets.Resolve(root,f),stage);
                    if(backup is not null){Directory.CreateDirectory(Path.GetDirectoryName(backup)!);File.Copy(target,backup);}
                    recovery.Add(new(f.Path,backup is not null,false));
                    continue;
                }
                byte[] bytes=Convert.FromBase64String(f.ContentBase64);
                // For a single utility, MergeController replaces only that utility's entry in the
                // file on disk. For "all" or "Controller", KeepControllerSections restores "files"
                // and "assets", which FilterController hid from the caller.
                if(Normalize(f.Path).Equals(ControllerFile,StringComparison.OrdinalIgnoreCase)&&request.Utility is not("all"or"Controller")&&File.Exists(target))
                    bytes=MergeController(File.ReadAllBytes(target),bytes,request.Utility);
                else if(Normalize(f.Path).Equals(ControllerFile,StringComparison.OrdinalIgnoreCase)&&File.Exists(target))
                    bytes=KeepControllerSections(File.ReadAllBytes(target),bytes);
                if(Normalize(f.Path).Equals(ControllerFile,StringComparison.OrdinalIgnoreCase))
                {
                    var incomingDocument=ExecutionSchema.Parse(bytes);
                    // A missing schemaVersion counts as 1; version 2 documents are rebuilt by
                    // ExecutionSchema.SetCommon with their startupFlow before staging.
                    if((incomingDocument["schemaVersion"]?.GetValue<int>()??1)==2)
                        bytes=ExecutionSchema.SetCommon(incomingDocument,incomingDocument["startupFlow"]!.GetValue<string>());
                    if(File.Exists(target))
                    {
                        var original=File.ReadAllBytes(target);var existing=ExecutionSchema.Parse(original);
                        // A version 1 document may not replace a version 2 file; moving from 1 to
                        // 2 first calls ExecutionSchema.BackupOriginal on the old bytes.
                        if((existing["schemaVersion"]?.GetValue<int>()??1)==2&&(incomingDocument["schemaVersion"]?.GetValue<int>()??1)<2)throw new InvalidOperationException("구버전 설정으로 덮어쓸 수 없습니다. 서버 설정을 다시 불러오세요.");
                        if((existing["schemaVersion"]?.GetValue<int>()??1)<2&&(incomingDocument["schemaVersion"]?.GetValue<int>()??1)==2)ExecutionSchema.BackupOriginal(target,original);
                    }
                }
                // The staged bytes can differ from the request's hash after merging, so the copy
                // check below compares target with stage rather than with the request.
                File.WriteAllBytes(stage,bytes);
                if(backup is not null){Directory.CreateDirectory(Path.GetDirectoryName(backup)!);File.Copy(target,backup);}
                recovery.Add(new(f.Path,backup is not null,false));
            }
            // Deletions record a backup when the file exists and are flagged Deleted for Recover.
            foreach(string item in (request.DeletedPaths)??[])
            {
                string path=Normalize(item);string target=SafePath(path);
                string? backup=File.Exists(target)?Path.Combine(work,"backup",Normalize(path)):null;
                if(backup is not null){Directory.CreateDirectory(Path.GetDirectoryName(backup)!);File.Copy(target,backup);}
                recovery.Add(new(path,backup is not null,true));
            }
            // Written atomically before any target changes, so its presence is what tells Recover
            // that targets may have been touched.
            AtomicWrite(Path.Combine(work,"recovery.json"),JsonSerializer.SerializeToUtf8Bytes(recovery,EngineJson.Options));
            try{
                foreach(SettingFile f in request.Files)
                {
                    if(current.TryGetValue(Normalize(f.Path),out SettingFile? before)&&before.Sha256.Equals(f.Sha256,StringComparison.OrdinalIgnoreCase))continue;
                    string target=SafePath(f.Path);string stage=Path.Combine(work,"stage",Normalize(f.Path));
                    string backup=Path.Combine(work,"backup",Normalize(f.Path));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // The latch is recorded before copying, so a failed copy is also undone in the
                    // catch below.
                    latches.Add((target,File.Exists(backup)?backup:null));
                    ImageAssets.AtomicCopy(stage,target);
                    // Reads back and hashes the target to confirm the copy landed.
                    if(!ImageAssets.Hash(target).Equals(ImageAssets.Hash(stage),StringComparison.OrdinalIgnoreCase))throw new IOException("저장 후 파일 검증 실패: "+f.Path);
                }
                foreach(string item in (request.DeletedPaths)??[])
                {
                    string path=Normalize(item);string target=SafePath(path);
                    string backup=Path.Combine(work,"backup",Normalize(path));
                    latches.Add((target,File.Exists(backup)?backup:null));
                    if(File.Exists(target))File.Delete(target);
                    if(File.Exists(target))throw new IOException("좌석별 설정 삭제 후 검증 실패: "+path);
                }
                // The result hash comes from a fresh read after all writes, in the same filtered
                // form callers compare with.
                var result=new ApplyResult(request.RequestId,"saved","설정 저장 및 파일 검증 완료",Read(request.Utility).Hash);
                // The receipt is stored before the work folder is deleted; if the process stops
                // after this, Recover sees the receipt and only removes the folder.
                AtomicWrite(receipt,JsonSerializer.SerializeToUtf8Bytes(new Receipt(requestDigest,result),EngineJson.Options));
                try
                {
                    Directory.Delete(work,true);work=null;
                }
                catch(Exception ex)when(ex is IOException or UnauthorizedAccessException)
                {
                    // Files and receipt are already in place; the leftover work folder is removed
                    // by Recover on a later locked call.
                    var pending=result with{Status="saved-cleanup-pending",
                    Message="설정 파일은 저장되었으나 임시파일 정리가 보류되었습니다. 같은 요청 재시도로 정리 결과를 확인하세요."};
                    return pending;
                }
                return result;
            }
            catch(Exception ex)
            {
                var failures=new List<string>();
                foreach(var latch in latches.AsEnumerable().Reverse())
                {
                    try{
                        if(latch.Backup is not null)ImageAssets.AtomicCopy(latch.Backup,latch.Target);
                        else if(File.Exists(latch.Target))File.Delete(latch.Target);
                    }
                    catch(Exception recoveryError){failures.Add(recoveryError.Message);}
                }
                if(failures.Count==0&&work is not null){Directory.Delete(work,true);work=null;}
                throw new IOException(ex.Message+(failures.Count>0?" / 복구 실패. 복구자료 보존: "+string.Join("; ",failures):" / 이전 설정 복구 완료"),ex);
            }
            } finally {if(exclusive is not null)await exclusive.DisposeAsync();}
        }
        finally{gate.Release();}
    }
    /// <summary>
    /// Looks up a stored result without locking, for a 32-digit "N" request id and an
    /// expectedDigest that passes DeviceIdentityV2Store.Hex with length 64. Returns null when the
    /// receipt or its folder is missing.
    /// </summary>
    public ApplyResult? ReadApplyReceipt(string requestId,string expectedDigest)
    {
        if(!Guid.TryParseExact(requestId,"N",out _)||!DeviceIdentityV2Store.Hex(expectedDigest,64))
            throw new InvalidDataException("original-request-receipt-binding-invalid");
        string path=Path.Combine(operations,requestId+".json");
        // Walks from the receipt path up to the root and refuses any existing reparse point;
        // entries that do not exist are ignored.
        for(string? probe=Path.GetFullPath(path);probe is not null;probe=Path.GetDirectoryName(probe))
        {
            try{
                if((File.GetAttributes(probe)&FileAttributes.ReparsePoint)!=0)
                    throw new IOException("original-request-receipt-linked-path");
            }
            catch(FileNotFoundException){}catch(DirectoryNotFoundException){}
        }
        try{
            using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
            // Receipts over 256 KiB are refused before deserializing.
            if(stream.Length>262144)throw new IOException("original-request-receipt-limit");
            var receipt=JsonSerializer.Deserialize<Receipt>(stream,EngineJson.Options)
                ??throw new InvalidDataException("original-request-receipt-invalid");
            // Both the digest and the stored request id must match, so a receipt cannot be
            // returned for a different request.
            if(receipt.Digest!=expectedDigest||receipt.Result.RequestId!=requestId)
                throw new InvalidDataException("original-request-receipt-conflict");
            return receipt.Result;
        }catch(FileNotFoundException){return null;}catch(DirectoryNotFoundException){return null;}
    }
    /// <summary>
    /// Removes every entry named after the utility from the on-disk list and appends the incoming
    /// one at the end. The incoming document must hold exactly one such entry, since
    /// SingleOrDefault throws on more than one.
    /// </summary>
    private static byte[] MergeController(byte[] before,byte[] after,string utility)
    {
        var current=JsonNode.Parse(before)!.AsObject();
        var incoming=JsonNode.Parse(after)!.AsObject();
        var utilities=current["utilities"]!.AsArray();
        var selected=incoming["utilities"]!.AsArray().SingleOrDefault(x=>string.Equals(x?["name"]?.GetValue<string>(),utility,StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("선택한 유틸리티 설정 누락");
        for(int i=utilities.Count-1;i>=0;i--)
            if(string.Equals(utilities[i]?["name"]?.GetValue<string>(),utility,StringComparison.OrdinalIgnoreCase))utilities.RemoveAt(i);
        utilities.Add(selected.DeepClone());
        // Non-version-2 files are returned as merged; version 2 is rebuilt with the on-disk
        // startupFlow, not the incoming one.
        if((current["schemaVersion"]?.GetValue<int>()??1)!=2)return Encoding.UTF8.GetBytes(current.ToJsonString(EngineJson.Options));
        return ExecutionSchema.SetCommon(current,current["startupFlow"]!.GetValue<string>());
    }
    /// <summary>
    /// Copies "files" and "assets" from the existing document only when the incoming one lacks
    /// them, so an explicit incoming section wins.
    /// </summary>
    private static byte[] KeepControllerSections(byte[] before,byte[] after)
    {
        var current=JsonNode.Parse(before)!.AsObject();
        var incoming=JsonNode.Parse(after)!.AsObject();
        foreach(string key in new[]{"files","assets"})
            if(!incoming.ContainsKey(key)&&current[key] is JsonNode node)incoming[key]=node.DeepClone();
        return Encoding.UTF8.GetBytes(incoming.ToJsonString(EngineJson.Options));
    }
    /// <summary>
    /// The open FileStream with FileShare.None is the lock: other opens fail with IOException and
    /// retry every 100 ms until cancelled. The lock lasts until the stream is disposed, and the
    /// file itself stays on disk.
    /// </summary>
    private static async Task<FileStream> LockAsync(string path,CancellationToken ct)
    {
        while(true)
        {
            ct.ThrowIfCancellationRequested();
            try{return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
            catch(IOException){await Task.Delay(100,ct);}
        }
    }
    /// <summary>
    /// Writes to a uniquely named temp file beside the target, flushes it to disk, then moves it
    /// over the target, so readers see either the old or the new file. The finally removes the temp
    /// if the move did not happen.
    /// </summary>
    public static void AtomicWrite(string path,byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{
            using(var stream=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            File.Move(tmp,path,true);
        }
        finally{if(File.Exists(tmp))File.Delete(tmp);}
    }
    /// <summary>
    /// Stored per request id: the request digest used to spot reused ids, and the result returned
    /// on replay.
    /// </summary>
    private sealed record Receipt(string Digest,ApplyResult Result);
    /// <summary>
    /// Existed means a backup was taken before the change; Deleted marks entries for deleted paths.
    /// </summary>
    private sealed record RecoveryEntry(string Path,bool Existed,bool Deleted=false);
}
