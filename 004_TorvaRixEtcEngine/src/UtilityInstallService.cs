/*
 * Prepares utility installs on this node and serves the verified files to clients, which pull them
 * in chunks and install them locally. Start admits at most one preparing or ready job per utility
 * into a shared concurrent job table, then runs PrepareAsync in the background. PrepareAsync
 * fetches and checks a deployment, downloads each file into a per-job cache folder, and verifies
 * size and SHA-256. For a utility not yet installed, it also builds a staging folder and moves it
 * into place. Status and Read answer polling and chunk requests. InstallFromServerAsync is the
 * client side, reusing Validate, BuildStage and CommitFresh, while receipt files let later calls
 * delete expired cache folders missing from the in-memory table.
 */
namespace TorvaRix.EtcEngine;

using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;

/// <summary>
/// The optional delegates replace the manifest fetch, the file download and the clock. When one is
/// null, FetchManifestAsync, DownloadAsync or DateTimeOffset.UtcNow is used instead.
/// </summary>
public sealed class UtilityInstallService(
    string root,
    Func<string, CancellationToken, Task<UtilityDeployment>>? manifestSource = null,
    Func<ManualUtilityUpdate.Item, Stream, CancellationToken, Task>? downloadSource = null,
    Func<DateTimeOffset>? clock = null)
{
    /// <summary>
    /// Keyed by a 32-hex-digit job id; each Job record is replaced whole through with-expressions
    /// rather than changed in place, so readers see either the old or the new record.
    /// </summary>
    private readonly ConcurrentDictionary<string, Job> jobs = new();
    /// <summary>
    /// One-slot gate, so only one PrepareAsync downloads at a time; the others wait inside their
    /// 20-minute timeout.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Serializes Start, so pruning, the duplicate check and the 16-job cap all see one consistent
    /// table.
    /// </summary>
    private readonly object admission = new();
    private DateTimeOffset Now => clock?.Invoke() ?? DateTimeOffset.UtcNow;
    private string CacheRoot => Path.Combine(Path.GetFullPath(root), "Settings", "Controller",
        "UtilityInstallCache");
    /// <summary>
    /// Hash of the upper-cased full root path; receipts written under another root fail the
    /// comparison in PruneExpiredReceipts and are left alone.
    /// </summary>
    private string RootHash => EngineJson.Hash(
        System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToUpperInvariant()));
    /// <summary>
    /// Returns the catalog's own spelling for a case-insensitive match and throws IOException for
    /// unknown names; the later comparisons are ordinal, so callers normalize through here first.
    /// </summary>
    private static string Canonical(string utility) =>
        UtilityCatalog.Names.FirstOrDefault(n => n.Equals(utility, StringComparison.OrdinalIgnoreCase))
        ?? throw new IOException("지원하지 않는 유틸리티입니다.");

    public UtilityInstallStatus Start(string utility, CancellationToken stop)
    {
        utility = Canonical(utility);
        lock (admission)
        {
            // Expired on-disk folders of earlier jobs are cleaned before admission so their bytes
            // do not count against the cache limit.
            PruneExpiredReceipts();
            // 진행 중인 작업은 보존하고, 같은 제품의 실패 작업과 만료되었거나
            // 캐시가 바뀐 작업만 제거한다.
            foreach (var entry in jobs.ToArray())
            {
                // A preparing job is never evicted, even past 30 minutes, because its background
                // task still writes to the table.
                if (entry.Value.Status.State == "preparing") continue;
                // && binds tighter than ||: evict a failed job of the same utility, any idle job
                // older than 30 minutes, or a ready job whose cached files changed. A failed job
                // of another utility stays until its 30 minutes pass.
                if (entry.Value.Status.Utility == utility && entry.Value.Status.State == "failed"
                    || Now - entry.Value.Updated > TimeSpan.FromMinutes(30)
                    || entry.Value.Status.State == "ready" && !CacheUnchanged(entry.Value))
                {
                    // TryRemove tolerates a concurrent removal; only the winner deletes the owned
                    // cache files.
                    if (jobs.TryRemove(entry.Key, out var old)) PruneOwnedPayload(old);
                }
            }
            var existing = jobs.Values.FirstOrDefault(j => j.Status.Utility == utility
                && j.Status.State is "preparing" or "ready");
            // A repeated request for the same utility gets the existing job's id back instead of
            // starting a second download.
            if (existing is not null) return existing.Status;
            // The cap counts every remaining entry, including failed jobs of other utilities that
            // are not yet 30 minutes old.
            if (jobs.Count >= 16) throw new IOException("다른 설치 준비 작업이 진행 중입니다. 완료 후 다시 시도하세요.");
            // The "N" format matches the TryParseExact checks in Status and PruneExpiredReceipts.
            var id = Guid.NewGuid().ToString("N");
            // Only the path is decided here; PrepareAsync creates the folder and refuses one that
            // already exists.
            var directory = Path.Combine(Path.GetFullPath(root), "Settings", "Controller",
                "UtilityInstallCache", id);
            jobs[id] = new Job(directory, new UtilityInstallStatus(id, utility, "preparing",
                "서버 중앙 배포 다운로드·검증 준비 중", null), Now);
            // Task.Run gets no token, so the task always starts; PrepareAsync observes stop itself
            // and records cancellation as a failed state.
            _ = Task.Run(() => PrepareAsync(id, stop), CancellationToken.None);
            return jobs[id].Status;
        }
    }

    /// <summary>
    /// True only for jobs that reached ready, the only point where Stamps is set, and only while
    /// each payload file still exists with its manifest size and the UTC write time taken at that
    /// moment.
    /// </summary>
    private static bool CacheUnchanged(Job job)
    {
        return job.Payload is not null && job.Stamps is not null && job.Payload.Files.All(f =>
            File.Exists(Path.Combine(job.Directory, f.Name))
            && new FileInfo(Path.Combine(job.Directory, f.Name)).Length == f.Size
            && File.GetLastWriteTimeUtc(Path.Combine(job.Directory, f.Name)) == job.Stamps[f.Name]);
    }

    /// <summary>
    /// Deletes only what the job recorded: payload files named in the manifest, recorded stage
    /// files, then emptied directories, the receipt, and the job folder if nothing else is left.
    /// Unknown files keep their directories in place.
    /// </summary>
    private static void PruneOwnedPayload(Job job)
    {
        // A job that never created its folder has no Owned flag, so there is nothing of its own to
        // delete.
        if (job.Payload is null || !job.Owned) return;
        try
        {
            ManualUtilityUpdate.CheckPath(job.Directory);
            foreach (var file in job.Payload.Files)
            {
                var path = Path.Combine(job.Directory, file.Name);
                ManualUtilityUpdate.CheckPath(path);
                if (File.Exists(path)) File.Delete(path);
            }
            // A stage path outside the job folder throws, and the catch below abandons the rest of
            // the cleanup.
            foreach (var path in job.StageFiles ?? [])
            {
                var full = Path.GetFullPath(path);
                if (!full.StartsWith(Path.GetFullPath(job.Directory) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                    throw new IOException("설치 캐시 경로 이탈");
                ManualUtilityUpdate.CheckPath(path);
                if (File.Exists(path)) File.Delete(path);
            }
            // Longest paths first, so children are removed before parents; for example
            // install-stage/a/b goes before install-stage/a.
            foreach (var dir in (job.StageFiles ?? [])
                .SelectMany(p => Ancestors(p, job.Directory))
                .Append(Path.Combine(job.Directory, "install-stage")).Distinct()
                .OrderByDescending(p => p.Length))
            {
                ManualUtilityUpdate.CheckPath(dir);
                // Non-recursive: a directory that still holds anything, such as an unknown file,
                // is kept.
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                    Directory.Delete(dir);
            }
            var owner = Path.Combine(job.Directory, ".utility-install-owner.json");
            ManualUtilityUpdate.CheckPath(owner);
            if (File.Exists(owner)) File.Delete(owner);
            if (Directory.Exists(job.Directory)
                && !Directory.EnumerateFileSystemEntries(job.Directory).Any())
                Directory.Delete(job.Directory);
        }
        // 임시 캐시 정리는 제품 설치 결과를 소급 실패시키지 않는다.
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Yields parent directories of path that lie strictly inside boundary, nearest first. For
    /// D/install-stage/x/y.dll with boundary D, it yields D/install-stage/x and then
    /// D/install-stage, but never D itself.
    /// </summary>
    private static IEnumerable<string> Ancestors(string path, string boundary)
    {
        var directory = Path.GetDirectoryName(path);
        while (directory is not null && directory.StartsWith(boundary + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase))
        {
            yield return directory;
            directory = Path.GetDirectoryName(directory);
        }
    }

    private void PruneExpiredReceipts()
    {
        if (!Directory.Exists(CacheRoot)) return;
        ManualUtilityUpdate.CheckPath(CacheRoot);
        // At most 256 folders are inspected per call, bounding the work done under the admission
        // lock.
        foreach (var directory in Directory.EnumerateDirectories(CacheRoot).Take(256))
        {
            var canonical = Path.GetFileName(directory);
            // Skips names that are not job ids and folders still owned by a live in-memory job.
            if (!Guid.TryParseExact(canonical, "N", out _) || jobs.ContainsKey(canonical)) continue;
            try
            {
                ManualUtilityUpdate.CheckPath(directory);
                var owner = Path.Combine(directory, ".utility-install-owner.json");
                ManualUtilityUpdate.CheckPath(owner);
                // 512KiB 상한을 넘는 영수증은 전체 JSON 파싱 전에 건너뛴다.
                if (!File.Exists(owner) || new FileInfo(owner).Length > 512 * 1024) continue;
                var receipt = JsonSerializer.Deserialize<CacheReceipt>(
                    File.ReadAllText(owner), EngineJson.Options);
                // The receipt must carry the expected scope, this root's hash and its own folder
                // name, and must be at least 30 minutes old.
                if (receipt is null || receipt.Scope != "ETC-UtilityInstall-v1"
                    || receipt.RootHash != RootHash || receipt.JobId != canonical
                    || Now - receipt.Updated < TimeSpan.FromMinutes(30)) continue;
                // A payload that fails validation throws IOException, and the folder is skipped.
                Validate(receipt.Payload, receipt.Payload.Utility);
                // Receipt paths are stored relative; any that resolve outside the folder's
                // install-stage cause the whole folder to be skipped.
                var stageFiles = receipt.StageFiles.Select(p => Path.GetFullPath(Path.Combine(directory, p))).ToList();
                if (stageFiles.Any(p => !p.StartsWith(Path.Combine(directory,
                    "install-stage") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // A throwaway Job marked Owned reuses the same deletion rules as live jobs.
                PruneOwnedPayload(new Job(directory, new UtilityInstallStatus(canonical,
                    receipt.Payload.Utility, "expired", "만료", null), receipt.Updated, receipt.Payload,
                    null, true, stageFiles));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (JsonException) { }
        }
    }

    /// <summary>
    /// Iterative depth-first walk summing file sizes under the cache root. Past 10,000 entries it
    /// throws, which fails the preparing job instead of returning a partial total.
    /// </summary>
    private long CacheBytes()
    {
        if (!Directory.Exists(CacheRoot)) return 0;
        var pending = new Stack<string>([CacheRoot]);
        long total = 0; var count = 0;
        while (pending.TryPop(out var directory))
        {
            ManualUtilityUpdate.CheckPath(directory);
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                if (++count > 10_000) throw new IOException("설치 캐시 파일 수 한도 · 기존 데이터는 보존했습니다.");
                ManualUtilityUpdate.CheckPath(entry);
                if (Directory.Exists(entry)) pending.Push(entry); else total += new FileInfo(entry).Length;
            }
        }
        return total;
    }

    public UtilityInstallStatus Status(string id, string utility)
    {
        // An unknown id, a malformed id and an id belonging to another utility all produce the
        // same error.
        if (!Guid.TryParseExact(id, "N", out _) || !jobs.TryGetValue(id, out var job)
            || job.Status.Utility != Canonical(utility))
            throw new IOException("설치 작업을 찾을 수 없습니다. 서버 연결과 Agent 버전을 확인하세요.");
        return job.Status;
    }

    private async Task PrepareAsync(string id, CancellationToken stop)
    {
        // The local job is refined with with-expressions and written back at each step, so the
        // catch and finally blocks see the latest stage reached.
        var job = jobs[id];
        var acquired = false;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
            // The 20 minutes include time spent waiting for the gate as well as the downloads.
            timeout.CancelAfter(TimeSpan.FromMinutes(20));
            await gate.WaitAsync(timeout.Token);
            acquired = true;
            var utility = job.Status.Utility;
            var installed = UtilityCatalog.Inventory(root).Single(x => x.Name == utility).Installed;
            // The fresh-target check runs before any download, so an occupied product folder fails
            // without network traffic.
            if (!installed) RequireFreshTarget(root, utility);
            var deployment = await (manifestSource ?? FetchManifestAsync)(utility, timeout.Token);
            Validate(deployment, utility);
            // Estimated need: payload bytes, plus staging space for a fresh install. For an
            // archive that is the 1,468,006,400-byte extraction cap; otherwise it is the payload
            // again. A fresh plain 100 MB deployment counts as 200 MB; an installed one counts as
            // 100 MB.
            var bytes = deployment.Files.Sum(f => f.Size)
                        + (installed ? 0
                           : deployment.Archive ? 1_468_006_400L : deployment.Files.Sum(f => f.Size));
            // 2,147,483,648 bytes is 2 GiB, including existing cache contents.
            if (CacheBytes() + bytes > 2_147_483_648L)
                throw new IOException(
                    "설치 캐시 2GB 한도 · 만료된 검증 캐시는 다음 준비 요청에서 정리됩니다. 출처 불명 파일은 보존합니다.");
            // Payload is recorded before Owned, so a failure here leaves no receipt and no
            // deletion of a folder not yet created.
            job = job with { Payload = deployment };
            jobs[id] = job;
            ManualUtilityUpdate.CheckPath(job.Directory);
            // An existing path at the job folder is refused rather than reused, so nothing foreign
            // is claimed.
            if (Directory.Exists(job.Directory) || File.Exists(job.Directory))
                throw new IOException("설치 캐시 작업 경로가 이미 있습니다.");
            Directory.CreateDirectory(job.Directory);
            // 본문 다운로드 전에 작업 소유를 표시한다. 정리는 검증된 작업 파일만
            // 대상으로 하며 출처 불명 파일은 보존한다.
            job = job with
            {
                Owned = true,
                StageFiles = new List<string>()
            };
            // From here on, any outcome leaves a receipt in the finally block.
            jobs[id] = job;
            foreach (var file in deployment.Files)
            {
                var destination = Path.Combine(job.Directory, file.Name);
                // CreateNew refuses to overwrite, and the stream is closed before hashing so every
                // byte is flushed.
                using (var output = new FileStream(destination, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 81_920, true))
                {
                    await (downloadSource ?? DownloadAsync)(file, output, timeout.Token);
                }
                if (!ManualUtilityUpdate.Matches(destination, file))
                    throw new IOException("서버 다운로드 SHA-256/크기 검증 실패: " + file.Name);
            }
            if (!installed)
            {
                timeout.Token.ThrowIfCancellationRequested();
                var stage = Path.Combine(job.Directory, "install-stage");
                // Each stage path is recorded before its file is created, so cleanup knows it even
                // if the copy fails halfway.
                BuildStage(deployment, job.Directory, stage,
                    path => job.StageFiles!.Add(path), timeout.Token);
                // After the move, the recorded stage paths no longer exist under the cache, so
                // later cleanup finds nothing there to delete.
                CommitFresh(root, deployment, stage, timeout.Token);
            }
            else timeout.Token.ThrowIfCancellationRequested();
            // The stamps taken here are the baseline that Read and CacheUnchanged compare against.
            jobs[id] = job with
            {
                Status = new UtilityInstallStatus(id, utility, "ready",
                    installed ? "서버 검증 완료 · 설치된 서버 제품은 보존"
            : "서버 설치 완료 · 자리 다운로드 가능 · 실행은 별도", deployment),
                Updated = Now,
                Stamps = deployment.Files.ToDictionary(f => f.Name, f => File.GetLastWriteTimeUtc(
                    Path.Combine(job.Directory, f.Name)))
            };
        }
        catch (Exception ex)
        {
            // Payload, Owned and StageFiles survive the with-expression, so the finally block
            // still writes a receipt for a failed owned job.
            jobs[id] = job with
            {
                Status = new UtilityInstallStatus(id, job.Status.Utility, "failed",
                    ex is OperationCanceledException ? "설치 준비 취소/시간 초과 · 기존 파일 보존" : ex.Message, null), Updated = Now
            };
        }
        finally
        {
            // 소유한 작업은 만료 후 정리할 수 있도록 영수증을 남긴다.
            if (jobs.TryGetValue(id, out var current) && current.Owned && current.Payload is not null)
            {
                // The receipt stores stage paths relative to the job folder; PruneExpiredReceipts
                // resolves them back and requires them under install-stage.
                try
                {
                    ManualUtilityUpdate.CheckPath(current.Directory);
                    var receipt = new CacheReceipt("ETC-UtilityInstall-v1", RootHash,
                        id, current.Updated, current.Payload,
                        (current.StageFiles ?? []).Select(p =>
                            Path.GetRelativePath(current.Directory, p)).ToList());
                    File.WriteAllText(Path.Combine(current.Directory, ".utility-install-owner.json"),
                        JsonSerializer.Serialize(receipt, EngineJson.Options));
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // Release only if WaitAsync succeeded; a cancellation while waiting must not add a
            // slot to the gate.
            if (acquired) gate.Release();
        }
    }

    public PeerPackage Read(string id, string utility, string name, string hash, long offset, int length)
    {
        var status = Status(id, utility);
        // Only a ready job serves bytes; otherwise its own status message is raised.
        if (status.State != "ready" || status.Deployment is null) throw new IOException(status.Message);
        // The file must match both name and hash of the verified deployment, with the hash
        // compared case-insensitively.
        var file = status.Deployment.Files.FirstOrDefault(f => f.Name == name
            && f.Sha256.Equals(hash, StringComparison.OrdinalIgnoreCase))
            ?? throw new IOException("검증된 설치 작업에 없는 파일입니다.");
        // Offset may range from 0 to the file size, and length from 1 to 1,048,576 bytes (1 MiB).
        if (offset < 0 || offset > file.Size || length is < 1 or > 1_048_576)
            throw new IOException("설치 파일 전송 범위 오류");
        var path = Path.Combine(jobs[id].Directory, file.Name);
        ManualUtilityUpdate.CheckPath(path);
        // Any size or write-time change since preparation stops serving, so clients never receive
        // bytes that were not verified.
        if (new FileInfo(path).Length != file.Size
            || File.GetLastWriteTimeUtc(path) != jobs[id].Stamps![file.Name])
            throw new IOException("서버 설치 캐시 변경 감지 · 다시 준비하세요.");
        using var input = File.OpenRead(path);
        input.Position = offset;
        // The final chunk is shortened; for example size 2,500,000 at offset 2,097,152 with length
        // 1,048,576 gives 402,848 bytes.
        var content = new byte[(int)Math.Min(length, file.Size - offset)];
        input.ReadExactly(content);
        return new PeerPackage("utility-install:" + utility + ":" + name,
            status.Deployment.Version, file.Sha256, file.Size, offset, content);
    }

    // 신규 설치는 비어 있거나 아직 없는 전용 폴더에만 허용하며 준비 단계에서 사전 확인한다.
    public static void RequireFreshTarget(string root, string utility)
    {
        utility = Canonical(utility);
        var target = Path.Combine(Path.GetFullPath(root), utility);
        ManualUtilityUpdate.CheckPath(target);
        // Rejects a file at the target path, or an existing directory that has any entry; an empty
        // directory is accepted.
        if (File.Exists(target) || Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
            throw new IOException("기존 제품/파일이 있는 폴더에는 새 설치하지 않습니다. 다른 프로그램과 설정을 보존했습니다: " + utility);
    }

    // 새 설치에는 본문 패키지만 허용한다.
    public static void Validate(UtilityDeployment deployment, string utility)
    {
        utility = Canonical(utility);
        // The deployment must name the canonical utility exactly, carry a parsable version and
        // list at least one file.
        if (deployment.Utility != utility || !Version.TryParse(deployment.Version, out _)
            || deployment.Files is null || deployment.Files.Length == 0)
            throw new IOException("설치 배포 정보가 올바르지 않습니다.");
        if (!deployment.Archive)
        {
            // These three utilities accept only archive deployments; every other utility accepts
            // only plain file lists.
            if (utility is "Chrome" or "LogiGHUB" or "PotPlayer")
                throw new IOException("포터블 최초 설치에는 본문 패키지가 필요합니다.");
            // Plain deployments are wrapped as a manual-update manifest and checked by that
            // validator.
            ManualUtilityUpdate.Validate(new ManualUtilityUpdate.Manifest(
                utility, deployment.Version, deployment.Files, null, 1, null, "stable"), utility);
            return;
        }
        // An archive deployment must consist of exactly one file.
        if (utility is not ("Chrome" or "LogiGHUB" or "PotPlayer") || deployment.Files.Length != 1)
            throw new IOException("지원하지 않는 설치 패키지입니다.");
        // 패키지 URL은 지정 호스트의 제품별 업데이트 경로만 허용한다.
        var archiveFile = deployment.Files[0];
        // The archive must be named Utility.zip, be 1 to 629,145,600 bytes, carry a 64-hex-digit
        // hash, and use an https address on the expected host. That address must use the default
        // port, have no user info, query or fragment, and sit under the utility's own path prefix.
        if (archiveFile.Name != utility + ".zip" || archiveFile.Size <= 0
            || archiveFile.Size > 629_145_600L || archiveFile.Sha256.Length != 64
            || !archiveFile.Sha256.All(Uri.IsHexDigit)
            || !Uri.TryCreate(archiveFile.Url, UriKind.Absolute, out var parsedUrl)
            || parsedUrl.Scheme != "https" || parsedUrl.Host != "api.updates.example"
            || !parsedUrl.IsDefaultPort || parsedUrl.UserInfo.Length != 0
            || parsedUrl.Query.Length != 0 || parsedUrl.Fragment.Length != 0
            || !parsedUrl.AbsolutePath.StartsWith(
                "/updates/etc-utilities/" + utility + "/", StringComparison.Ordinal))
            throw new IOException("허용되지 않은 설치 패키지입니다.");
    }

    // 검증된 파일만 하나씩 임시 폴더로 신규 생성한다. ZIP 항목은 경로와 크기를 확인하며 하나씩 푼다.
    public static void BuildStage(UtilityDeployment deployment, string payload,
        string stage, Action<string>? createdFile = null, CancellationToken ct = default)
    {
        // Validation is repeated because BuildStage is also called from the client side with a
        // deployment received over the wire.
        Validate(deployment, deployment.Utility);
        ManualUtilityUpdate.CheckPath(stage);
        // The stage folder must not exist yet, so files are only ever created fresh and never
        // merged into earlier content.
        if (Directory.Exists(stage) || File.Exists(stage)) throw new IOException("설치 임시 폴더가 이미 있습니다.");
        foreach (var file in deployment.Files)
        {
            ct.ThrowIfCancellationRequested();
            // Each payload file is re-hashed immediately before staging, so only verified bytes
            // are copied or unzipped.
            if (!ManualUtilityUpdate.Matches(Path.Combine(payload, file.Name), file))
                throw new IOException("설치 페이로드 검증 실패");
        }
        ct.ThrowIfCancellationRequested();
        Directory.CreateDirectory(stage);
        if (!deployment.Archive)
        {
            foreach (var file in deployment.Files)
            {
                ct.ThrowIfCancellationRequested();
                var destination = Path.Combine(stage, file.Name);
                // Reported before creation, so the caller can delete a partially written file.
                createdFile?.Invoke(destination);
                using var input = File.OpenRead(Path.Combine(payload, file.Name));
                using var output = new FileStream(destination, FileMode.CreateNew);
                CopyCancelable(input, output, ct);
            }
        }
        else
        {
            using var archive = ZipFile.OpenRead(Path.Combine(payload, deployment.Files[0].Name));
            // At most 1,600 entries are accepted.
            if (archive.Entries.Count > 1600) throw new IOException("설치 패키지 파일 수 초과");
            long total = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in archive.Entries)
            {
                ct.ThrowIfCancellationRequested();
                // Entries with an empty Name are directory entries; directories are created from
                // file paths instead.
                if (entry.Name.Length == 0) continue;
                // The running total uses declared uncompressed sizes against 1,468,006,400 bytes,
                // the same figure PrepareAsync reserves.
                total += entry.Length;
                if (total > 1_468_006_400L) throw new IOException("설치 패키지 해제 크기 초과");
                // Backslashes become slashes and leading "./" prefixes are stripped before the
                // path checks.
                var relative = entry.FullName.Replace('\\', '/');
                while (relative.StartsWith("./", StringComparison.Ordinal)) relative = relative[2..];
                // Rejects absolute paths, colons, empty, "." or ".." segments, any "Settings"
                // segment, case-insensitive duplicates, and entries whose Unix mode bits mark a
                // symbolic link. For example, "bin//x" fails on its empty segment.
                if (relative.StartsWith('/') || relative.Contains(':') || relative.Split('/')
                    .Any(p => p.Length is 0 || p is "." or ".." || p.Equals("Settings", StringComparison.OrdinalIgnoreCase))
                    || !seen.Add(relative)
                    || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                    throw new IOException("안전하지 않은 설치 패키지 경로");
                var destination = Path.GetFullPath(Path.Combine(stage, relative));
                // A second containment check on the fully resolved path catches anything that
                // still escapes the stage folder.
                if (!destination.StartsWith(Path.GetFullPath(stage) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)) throw new IOException("설치 경로 이탈");
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                createdFile?.Invoke(destination);
                using var source = entry.Open();
                using var output = new FileStream(destination, FileMode.CreateNew);
                CopyCancelable(source, output, ct);
            }
        }
        ct.ThrowIfCancellationRequested();
        // The result is checked before the caller commits it.
        ValidateStage(deployment, stage);
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// The token is checked before each read and each write, so a large copy stops within one 80
    /// KiB buffer.
    /// </summary>
    private static void CopyCancelable(Stream input, Stream output, CancellationToken ct)
    {
        var buffer = new byte[81_920];
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var read = input.Read(buffer);
            if (read == 0) break;
            ct.ThrowIfCancellationRequested();
            output.Write(buffer, 0, read);
        }
    }

    // 커밋 직전 실제 실행/설정 파일과 해시를 다시 검증한다.
    public static void ValidateStage(UtilityDeployment deployment, string stage)
    {
        Validate(deployment, deployment.Utility);
        var name = deployment.Utility;
        // The catalog's installed test is applied to the stage folder, using the catalog
        // executable's file name at the stage root.
        if (!UtilityCatalog.IsInstalled(name, Path.Combine(stage, Path.GetFileName(UtilityCatalog.Executables[name]))))
            throw new IOException("설치 패키지의 필수 실행/설정 파일이 없습니다.");
        // Plain files are re-hashed in their staged copies; archive contents have no per-file
        // hashes, so only presence checks apply to them.
        if (!deployment.Archive && deployment.Files.Any(f => !ManualUtilityUpdate.Matches(Path.Combine(stage, f.Name), f)))
            throw new IOException("설치 직전 파일 검증 실패");
        // Archive-only utilities must also have their fixed executable at the stage root.
        var executable = name switch
        {
            "Chrome" => "chrome.exe",
            "LogiGHUB" => "lghub.exe",
            "PotPlayer" => "PotPlayerMini64.exe",
            _ => null
        };
        if (executable is not null && !File.Exists(Path.Combine(stage, executable)))
            throw new IOException("포터블 본문 파일이 없습니다: " + executable);
    }

    // 빈/미존재 대상으로 한 번에 이동한다. 복사 대상이나 설정 파일을 덮어쓰지 않는다.
    public static void CommitFresh(string root, UtilityDeployment deployment, string stage, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        ManualUtilityUpdate.CheckPath(stage);
        // The stage is validated once more, right before the move.
        ValidateStage(deployment, stage);
        ct.ThrowIfCancellationRequested();
        // The target is checked again, because it may have been filled since preparation began.
        RequireFreshTarget(root, deployment.Utility);
        var target = Path.Combine(Path.GetFullPath(root), deployment.Utility);
        // 제품 폴더는 이미 비어 있는 경우에만 도달한다. 빈 폴더를 지운 뒤 임시 폴더를 대상 이름으로 옮긴다.
        if (Directory.Exists(target)) Directory.Delete(target, false);
        ct.ThrowIfCancellationRequested();
        Directory.Move(stage, target);
    }

    private static async Task<UtilityDeployment> FetchManifestAsync(string utility, CancellationToken ct)
    {
        // Redirects are disabled, so the request is answered only by the addressed host.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromMinutes(20) };
        // Archive utilities use a different feed shape, converted here into a one-file archive
        // deployment named Utility.zip.
        if (utility is "Chrome" or "LogiGHUB" or "PotPlayer")
        {
            var archive = await http.GetFromJsonAsync<ArchiveManifest>
                ("https://www.updates.example/downloads/etc-utilities/" + utility + "/latest.json", ct)
                ?? throw new IOException("포터블 설치 feed가 없습니다.");
            return new UtilityDeployment(archive.Utility, archive.Version, true,
                new[] { new ManualUtilityUpdate.Item(utility + ".zip", archive.PackageUrl,
                    archive.Sha256, archive.Size, null) });
        }
        var manifest = await http.GetFromJsonAsync<ManualUtilityUpdate.Manifest>
            ("https://www.updates.example/downloads/etc-utilities/manual/" + utility + "/latest.json", ct)
            ?? throw new IOException("유틸리티 설치 feed가 없습니다.");
        // Plain feeds already list their files; the result is marked as not an archive.
        return new UtilityDeployment(manifest.Utility, manifest.Version, false, manifest.Files);
    }

    private sealed record ArchiveManifest(string Utility, string Version, string PackageUrl,
        string Sha256, long Size);

    /// <summary>
    /// Owned marks a folder this code created; StageFiles lists staged paths for cleanup; Stamps
    /// holds per-file UTC write times once ready.
    /// </summary>
    private sealed record Job(string Directory, UtilityInstallStatus Status, DateTimeOffset Updated,
        UtilityDeployment? Payload = null, Dictionary<string, DateTime>? Stamps = null,
        bool Owned = false, List<string>? StageFiles = null);

    /// <summary>
    /// Persisted as the owner JSON; Scope, RootHash and JobId tie it to one folder under one root.
    /// </summary>
    private sealed record CacheReceipt(string Scope, string RootHash, string JobId,
        DateTimeOffset Updated, UtilityDeployment Payload, List<string> StageFiles);

    internal static async Task DownloadAsync(ManualUtilityUpdate.Item file, Stream output,
        CancellationToken ct)
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromMinutes(20)
        };
        using var response = await http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // A declared length that differs from the manifest size is rejected before any body bytes
        // are read.
        if (response.Content.Headers.ContentLength is { } length && length != file.Size)
            throw new IOException("서버 다운로드 크기 불일치");
        using var input = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[81_920];
        long received = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            // The running count also stops bodies without a length header once they exceed the
            // manifest size; the caller checks the hash afterwards.
            received += read;
            if (received > file.Size) throw new IOException("서버 다운로드 크기 제한 초과");
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
        }
    }

    // 매장은 서버에서 받은 꾸러미만 검증·설치하며 실행은 별도로 요청한다.
    public static async Task InstallFromServerAsync(string root, string utility, LocalClient client,
        ServerNode server, Action<string>? progress, CancellationToken ct)
    {
        utility = Canonical(utility);
        // The local target is checked before the server is asked to do any work.
        RequireFreshTarget(root, utility);
        progress?.Invoke("서버 준비 요청");
        var (firstResponse, currentServer, _) = await client.SendNodeAsync(server,
            new WireRequest("utility-prepare", utility), ct);
        // Later requests go to the server returned by SendNodeAsync, which may differ from the one
        // passed in.
        server = currentServer;
        var state = firstResponse.UtilityInstall ?? throw new IOException(
            "매장 Agent가 새 설치를 지원하지 않습니다. 코어 업데이트가 필요합니다.");
        // Polls once per second for as long as the job is preparing; only ct ends a long wait.
        while (state.State == "preparing")
        {
            progress?.Invoke("서버 다운로드·검증 중 · 설치 완료 아님");
            await Task.Delay(1000, ct);
            var (response, _, _) = await client.SendNodeAsync(server,
                new WireRequest("utility-install-status", utility)
                { InstallJobId = state.JobId }, ct);
            state = response.UtilityInstall ?? throw new IOException("설치 상태 응답이 없습니다.");
        }
        if (state.State != "ready" || state.Deployment is null) throw new IOException(state.Message);
        // The server's deployment is validated locally rather than taken as given.
        Validate(state.Deployment, utility);
        // Each client install receives into its own new id-named folder.
        var operation = Path.Combine(Path.GetFullPath(root), "Settings", "Controller",
            "UtilityInstallReceive", Guid.NewGuid().ToString("N"));
        ManualUtilityUpdate.CheckPath(operation);
        if (Directory.Exists(operation) || File.Exists(operation))
            throw new IOException("설치 수신 작업 경로가 이미 있습니다.");
        Directory.CreateDirectory(operation);
        var createdFiles = new List<string>();
        try
        {
            // 파일마다 조각 단위로 받아 종류·버전·해시·위치를 확인한다.
            foreach (var file in state.Deployment.Files)
            {
                progress?.Invoke("서버→자리 다운로드: " + file.Name);
                using var output = new FileStream(Path.Combine(operation, file.Name),
                    FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, true);
                long offset = 0;
                // 1 MiB is requested at a time; a 2,500,000-byte file takes three requests of
                // 1,048,576, 1,048,576 and 402,848 bytes.
                while (offset < file.Size)
                {
                    var (response, _, _) = await client.SendNodeAsync(server, new WireRequest(
                        "utility-file", utility, null, file.Sha256)
                    {
                        InstallJobId = state.JobId,
                        PackageFile = file.Name,
                        PackageVersion = state.Deployment.Version,
                        PackageOffset = offset,
                        PackageLength = 1_048_576
                    }, ct);
                    var chunk = response.Package ?? throw new IOException("서버 설치 파일 전송 응답이 없습니다.");
                    // Each chunk must echo the expected kind, version, hash, size and offset, and
                    // may not run past the file end.
                    if (chunk.Kind != "utility-install:" + utility + ":" + file.Name
                        || chunk.Version != state.Deployment.Version
                        || !chunk.Sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)
                        || chunk.Size != file.Size || chunk.Offset != offset
                        || chunk.Content.Length is < 1 or > 1_048_576
                        || chunk.Content.Length > file.Size - offset)
                        throw new IOException("서버 설치 파일 조각 검증 실패");
                    await output.WriteAsync(chunk.Content, ct);
                    offset += chunk.Content.Length;
                }
            }
            progress?.Invoke("자리 크기·SHA-256 재검증");
            var stage = Path.Combine(operation, "stage");
            // BuildStage re-hashes the whole assembled files, so a chunk stream that still adds up
            // wrongly is caught here.
            BuildStage(state.Deployment, operation, stage, createdFiles.Add, ct);
            CommitFresh(root, state.Deployment, stage, ct);
            progress?.Invoke("설치 완료 · 실행은 별도 요청");
        }
        finally
        {
            // Runs on success and failure alike; the Owned job with the deployment deletes the
            // received files, any stage leftovers and the receive folder once it is empty.
            PruneOwnedPayload(new Job(operation, new UtilityInstallStatus("receive", utility,
                "finished", "", null), DateTimeOffset.UtcNow, state.Deployment, null, true,
                createdFiles));
        }
    }
}
