/*
 * Reads, checks and migrates a JSON startup-order configuration between schema versions 1 and 2.
 * It also checks a management program's background rules and images, and moves large image assets
 * in chunks identified by SHA-256. Parse checks the structure, CommonMode derives one mode from
 * per-utility legacy values, and SetCommon rewrites the config as version 2. MigrateFileLocked
 * chains these steps with a verified backup and restores the original bytes on failure. For
 * images, Stage appends chunks to a ".part" file while holding an exclusive ".lock" file, then
 * promotes it to a hash-named cache once size and hash match. Resolve and Read serve the finished
 * file, and a process-wide dictionary caches file hashes keyed by path, size and write time.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TorvaRix.EtcEngine;

/// <summary>2.5.4 공통 실행 순서 설정 스키마.</summary>
public static class ExecutionSchema
{
    /// <summary>
    /// SetCommon writes this version, and MigrateFileLocked treats a file already at this version
    /// as needing no migration.
    /// </summary>
    public const int CurrentVersion = 2;
    /// <summary>
    /// Checks against the common mode use exact, case-sensitive matching, while per-utility legacy
    /// values are matched ignoring case.
    /// </summary>
    public static readonly string[] Modes = ["Sequential", "Parallel", "Random"];

    public sealed record Batch<T>(string Mode, List<T> Items);

    /// <summary>유틸리티 시작 배치 계획(설정 해석의 단일 경로).</summary>
    public static List<Batch<T>> Plan<T>(IEnumerable<T> items, int version, string commonMode,
        Func<T, int> group, Func<T, int> order, Func<T, string> legacyMode) =>
        version is < 1 or > 2
            || version >= 2 && !Modes.Contains(commonMode)
            ? throw new InvalidDataException("지원하지 않는 실행 설정")
            : items
                .GroupBy(x => version >= 2 ? 0 : group(x))
                .OrderBy(x => x.Key)
                .Select(g =>
                {
                    // Version 2 puts every item under key 0 with commonMode; version 1 makes one
                    // batch per group value in ascending order, e.g. groups 2,1,1 give the group-1
                    // batch first. Each batch is sorted by order, and empty input yields an empty
                    // list.
                    List<T> ordered = g.OrderBy(order).ToList();
                    // ordered[0] always exists because GroupBy never produces an empty group; in
                    // version 1 the batch takes its mode from its lowest-ordered item.
                    return new Batch<T>(version >= 2 ? commonMode : legacyMode(ordered[0]), ordered);
                })
                .ToList();

    /// <summary>JSON 파일을 버전별 규칙으로 해석한다.</summary>
    public static JsonObject Parse(byte[] bytes)
    {
        // A JSON literal null becomes null here and is rejected; any other non-object root throws
        // from AsObject.
        JsonObject config = JsonNode.Parse(bytes)?.AsObject() ?? throw new InvalidDataException("공통 설정 JSON 형식 오류");
        // A missing schemaVersion means version 1; a non-integer value makes GetValue throw.
        int version = config["schemaVersion"]?.GetValue<int>() ?? 1;
        if (version is < 1 or > 2) throw new InvalidDataException("지원하지 않는 설정 형식입니다. 파일을 보존합니다: " + version);
        if (config["utilities"] is not JsonArray) throw new InvalidDataException("유틸리티 목록이 없습니다.");
        if (version >= 2 && !Modes.Contains(config["startupFlow"]?.GetValue<string>())) throw new InvalidDataException("전체 시작 방식이 올바르지 않습니다.");
        foreach (JsonNode? item in config["utilities"]!.AsArray())
        {
            string? legacy = item?["startupFlow"]?.GetValue<string>();
            if (legacy is not null && !Modes.Contains(legacy, StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("기존 실행 방식을 인식할 수 없습니다: " + legacy);
            // The check at 60 ignores case, but this comparison is ordinal, so in version 2
            // "parallel" beside a top-level "Parallel" is rejected.
            if (version >= 2 && legacy is not null && legacy != config["startupFlow"]!.GetValue<string>()) throw new InvalidDataException("공통 실행 방식과 구버전 호환 값이 다릅니다. 설정을 확인하세요.");
        }
        // Returns the parsed object itself, which SetCommon later changes in place.
        return config;
    }

    public static string? CommonMode(JsonObject config)
    {
        int version = config["schemaVersion"]?.GetValue<int>() ?? 1;
        // In version 2, a valid top-level mode is the answer and the per-utility values are not
        // consulted.
        if (version == 2 && config["startupFlow"] is JsonValue v && Modes.Contains(v.GetValue<string>())) return v.GetValue<string>();
        JsonArray items = config["utilities"]!.AsArray();
        // A utility with no value counts as Parallel, and matches are folded to the spelling in
        // Modes, e.g. ["sequential", missing] gives Sequential and Parallel, two distinct modes.
        string[] modes = items.Select(i => Modes.First(m => m.Equals(i?["startupFlow"]?.GetValue<string>() ?? "Parallel", StringComparison.OrdinalIgnoreCase))).Distinct().ToArray();
        // A missing group counts as 0, so utilities without groups form one group.
        int[] groups = items.Select(i => i?["startupGroup"]?.GetValue<int>() ?? 0).Distinct().ToArray();
        // A mode is returned only when one distinct mode and at most one distinct group exist; an
        // empty utilities array gives no modes and so null, forcing a selection.
        return modes.Length == 1 && groups.Length <= 1 ? modes[0] : null;
    }

    public static byte[] SetCommon(JsonObject config, string mode)
    {
        if (!Modes.Contains(mode)) throw new InvalidDataException("전체 시작 방식을 선택하세요.");
        config["schemaVersion"] = CurrentVersion;
        config["startupFlow"] = mode;
        // Every utility gets the same mode and group 1, so the rewritten file passes the equality
        // check in Parse.
        foreach (JsonNode item in config["utilities"]!.AsArray()) { item["startupFlow"] = mode; item["startupGroup"] = 1; }
        return Encoding.UTF8.GetBytes(config.ToJsonString(EngineJson.Options));
    }

    /// <summary>
    /// Returns "missing", "current", "selection-required" or "migrated"; an invalid file makes
    /// Parse throw before anything is written.
    /// </summary>
    public static string MigrateFileLocked(string path, Action<string, byte[]>? writeForTest = null)
    {
        if (!File.Exists(path)) return "missing";
        byte[] original = File.ReadAllBytes(path);
        JsonObject parsed = Parse(original);
        if ((parsed["schemaVersion"]?.GetValue<int>() ?? 1) == CurrentVersion) return "current";
        string? mode = CommonMode(parsed);
        if (mode is null) return "selection-required";
        // The migrated bytes are parsed again before use, and the backup is written and verified
        // before the original file is overwritten.
        byte[] migrated = SetCommon(parsed, mode); Parse(migrated); BackupOriginal(path, original);
        try
        {
            (writeForTest ?? SettingsStore.AtomicWrite)(path, migrated);
            // Reading the file back catches a write that reported success but left different
            // content.
            if (!File.ReadAllBytes(path).SequenceEqual(migrated)) throw new IOException("변환 후 검증 실패");
            return "migrated";
        }
        catch
        {
            // Any failure, including the verification above, restores the original bytes. The
            // original exception is rethrown only after the restore is confirmed.
            SettingsStore.AtomicWrite(path, original);
            if (!File.ReadAllBytes(path).SequenceEqual(original)) throw new IOException("원본 복구 실패. 백업을 확인하세요.");
            throw;
        }
    }

    public static void BackupOriginal(string path, byte[] original)
    {
        // The backup name carries a hash of the original content, so migrating the same content
        // twice reuses one backup while different contents get separate files.
        string backup = path + ".pre-schema2-" + EngineJson.Hash(original) + ".bak";
        // An existing backup is accepted only if it matches the original byte for byte.
        if (File.Exists(backup)) { if (!File.ReadAllBytes(backup).SequenceEqual(original)) throw new IOException("기존 변환 백업 검증 실패"); return; }
        SettingsStore.AtomicWrite(backup, original);
        if (!File.ReadAllBytes(backup).SequenceEqual(original)) throw new IOException("변환 백업 검증 실패");
    }
}

/// <summary>관리프로그램 설정/이미지 전송 계약 검증.</summary>
internal static class FireChangerValidation
{
    /// <summary>
    /// The name must equal its own Path.GetFileName, so "a/bg.png" fails; it must be at most 160
    /// characters and end in one of four extensions compared without case, so "bg.PNG" passes.
    /// </summary>
    internal static bool ImageName(string file) => !string.IsNullOrWhiteSpace(file) && file.Length <= 160 && file == Path.GetFileName(file) && file.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && new[] { ".jpg", ".jpeg", ".png", ".bmp" }.Contains(Path.GetExtension(file).ToLowerInvariant());

    internal static void Image(byte[] bytes)
    {
        // Allowed size is 1 to 8,388,608 bytes, i.e. 8 MiB.
        if (bytes.Length is < 1 or > 8_388_608) throw new IOException("관리프로그램 이미지는 파일당 8MB 이하로 구성하세요.");
        using MemoryStream input = new(bytes); using System.Drawing.Image image = System.Drawing.Image.FromStream(input, true, true);
        // The long multiplication avoids int overflow; 8192 by 8192 gives 67,108,864 pixels, so
        // both sides at their maximum still fail the 32,000,000 area limit.
        if (image.Width > 8192 || image.Height > 8192 || (long)image.Width * image.Height > 32_000_000) throw new IOException("관리프로그램 이미지 해상도 제한 초과");
    }

    internal static void Configuration(JsonElement node, int length)
    {
        // Requires integer Version 1, a boolean Enabled, GetoImages set to one of three strings,
        // and a Rules array of at most 1000 entries; length is the caller's byte count and is
        // capped at 1 MiB.
        if (length > 1_048_576 || !node.TryGetProperty("Version", out JsonElement version) || !version.TryGetInt32(out int schema) || schema != 1 || !node.TryGetProperty("Enabled", out JsonElement enabled) || enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False) || !node.TryGetProperty("GetoImages", out JsonElement mode) || mode.ValueKind != JsonValueKind.String || !new[] { "Auto", "ExeImages", "ParentImages" }.Contains(mode.GetString()) || !node.TryGetProperty("Rules", out JsonElement rules) || rules.ValueKind != JsonValueKind.Array || rules.GetArrayLength() > 1000) throw new IOException("관리프로그램 배경 설정 형식 오류");
        List<(int a,int b)> ranges = [];
        foreach (JsonElement r in rules.EnumerateArray())
        {
            // Ranges are inclusive, so [1,5] and [5,9] overlap because 1 <= 9 and 5 <= 5; each
            // rule is checked against all earlier ones.
            if (!r.TryGetProperty("Start", out JsonElement sa) || !sa.TryGetInt32(out int start) || !r.TryGetProperty("End", out JsonElement sb) || !sb.TryGetInt32(out int end) || start < 0 || end < start || end > 99999 || !r.TryGetProperty("File", out JsonElement file) || file.ValueKind != JsonValueKind.String || !ImageName(file.GetString()!) || ranges.Any(x => x.a <= end && start <= x.b)) throw new IOException("좌석 범위 중복 또는 이미지 경로 오류");
            ranges.Add((start,end));
        }
    }
}
/// <summary>동일 revision/offset의 명시적 재시도를 위해 이미지 조각 요청/데이터를 함께 표현합니다.</summary>
public sealed record ImageChunk(SettingFile File, long Offset = 0, byte[]? Data = null);

/// <summary>대용량 이미지 자산 저장 경로, 이어받기 및 호환성 검증 계약.</summary>
public static class ImageAssets
{
    /// <summary>
    /// Entries are keyed by path ignoring case and reused only while size and last-write ticks are
    /// unchanged; past 20,000 entries the whole cache is cleared.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Size, long Ticks, string Hash)> hashes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Upper bound on the data in one staged chunk and on each chunk returned by ReadFile.
    /// </summary>
    public const int ChunkSize = 4 * 1024 * 1024;
    public const long MaximumFile = 64L * 1024 * 1024;
    public static bool IsImage(string path) => path.Replace('\\', '/').StartsWith("DeskTop/Images/", StringComparison.OrdinalIgnoreCase) && SettingsStore.Allowed(path, "DeskTop");
    /// <summary>
    /// A nonzero AssetSize marks a file whose content travels as chunks instead of inline base64.
    /// </summary>
    public static bool IsReference(SettingFile file) => file.AssetSize != 0;
    /// <summary>
    /// A reference must have empty ContentBase64, a size of 1 byte to 64 MiB, and a 64-hex-digit
    /// hash.
    /// </summary>
    public static void Validate(SettingFile file) { if (!IsImage(file.Path) || file.AssetSize is < 1 or > MaximumFile || file.ContentBase64.Length != 0 || file.Sha256.Length != 64 || !file.Sha256.All(Uri.IsHexDigit)) throw new IOException("이미지 전송 목록 오류"); }
    public static string Hash(string path) { using FileStream input = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(input)); }
    private static string CachedHash(string path) { FileInfo info = new(path); if (hashes.TryGetValue(path, out var cached) && cached.Size == info.Length && cached.Ticks == info.LastWriteTimeUtc.Ticks) return cached.Hash; string value = Hash(path); if (hashes.Count > 20000) hashes.Clear(); hashes[path] = (info.Length, info.LastWriteTimeUtc.Ticks, value); return value; }
    /// <summary>
    /// Walks from the path up through every ancestor, skipping parts that do not exist yet and
    /// rejecting any existing reparse point.
    /// </summary>
    public static void Safe(string path) { FileSystemInfo? info = new FileInfo(path); while (info is not null) { if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("연결된 이미지 경로는 사용할 수 없습니다."); info = info is FileInfo fileInfo ? fileInfo.Directory : ((DirectoryInfo)info).Parent; } }
    /// <summary>
    /// The cache name is the uppercase hash, so identical content at different paths shares one
    /// cache file.
    /// </summary>
    private static string Cache(string root, SettingFile file) { Validate(file); string result = Path.Combine(root, "Settings", "Controller", "ImageTransfers", file.Sha256.ToUpperInvariant()); Safe(result); return result; }
    public static string Installed(string root, SettingFile file) { Validate(file); string result = Path.Combine(root, "Settings", SettingsStore.Normalize(file.Path)); Safe(result); return result; }
    /// <summary>
    /// The size is compared first, so a wrong length avoids hashing.
    /// </summary>
    private static bool Matches(string path, SettingFile f) => File.Exists(path) && new FileInfo(path).Length == f.AssetSize && CachedHash(path).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase);
    public static string Resolve(string root, SettingFile file)
    {
        // The transfer cache is preferred over the installed copy, and each candidate must match
        // both size and hash.
        string cached = Cache(root,file); if (Matches(cached,file)) return cached;
        string installed = Installed(root,file); if (Matches(installed,file)) return installed;
        throw new IOException("이미지 전송 미완료 · 다시 저장하세요: " + file.Path);
    }
    public static bool Available(string root, SettingFile file) { try { Resolve(root,file); return true; } catch (IOException) { return false; } }
    public static SettingFile Describe(string relative, string full) { Safe(full); long length = new FileInfo(full).Length; SettingFile result = new(relative, "", CachedHash(full), length); Validate(result); return result; }
    /// <summary>
    /// Copies to a uniquely named temp file flushed to disk, then replaces the target; if the move
    /// does not happen, finally removes the temp file.
    /// </summary>
    public static void AtomicCopy(string source, string target) { Safe(source); Safe(target); Directory.CreateDirectory(Path.GetDirectoryName(target)!); string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { using (FileStream input=File.OpenRead(source)) using (FileStream output=new(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { input.CopyTo(output,81920); output.Flush(true); } File.Move(temp,target,true); } finally { if(File.Exists(temp)) File.Delete(temp); } }
    public static ImageChunk Stage(string root, ImageChunk chunk)
    {
        SettingFile file = chunk.File; Validate(file);
        // An offset equal to AssetSize is allowed, so a request with no data can ask for
        // completion.
        if (chunk.Offset < 0 || chunk.Offset > file.AssetSize || chunk.Data?.Length > ChunkSize) throw new IOException("이미지 조각 범위 오류");
        string cache = Cache(root,file); Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
        string part = cache + ".part"; Safe(part); Safe(cache + ".lock");
        using FileStream gate = new(cache + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // The lock file stays open until return, so only one caller stages a given hash at a time;
        // content already present reports completion at once.
        if (Matches(cache,file) || Matches(Installed(root,file),file)) return new ImageChunk(file, file.AssetSize);
        using (FileStream output = new(part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            byte[]? data = chunk.Data;
            // Null or empty data only reports progress, i.e. the current ".part" length.
            if (data is { Length: > 0 })
            {
            // Data is appended only at the exact end of ".part", so a repeated chunk at an old
            // offset is rejected, and the file can never grow past AssetSize.
            if (output.Length != chunk.Offset || output.Length + data.Length > file.AssetSize) throw new IOException("이미지 이어받기 위치가 변경되었습니다. 다시 시도하세요.");
            // The chunk must fit with 16 MiB to spare on the drive.
            if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(part))!).AvailableFreeSpace < data.Length + 16L*1024*1024) throw new IOException("이미지 저장 공간 부족");
            output.Position=output.Length; output.Write(data); output.Flush(true);
            }
            // For a 10 MiB asset, the first 4 MiB chunk returns offset 4 MiB; the final 2 MiB
            // chunk reaches 10 MiB and falls through to the hash check.
            if (output.Length != file.AssetSize) return new ImageChunk(file, output.Length);
        }
        // On a mismatch the partial file is deleted, so the transfer restarts at offset 0.
        if (!Matches(part,file)) { File.Delete(part); throw new IOException("이미지 해시 불일치 · 이 파일만 다시 전송하세요."); }
        // The move to the cache name happens while the lock is still held.
        File.Move(part,cache,true); return new ImageChunk(file, file.AssetSize);
    }
    public static ImageChunk Read(string root, ImageChunk request)
    {
        // Reads are served only from the installed location, never from the transfer cache.
        Validate(request.File); string path = Installed(root,request.File);
        if (!Matches(path,request.File)) throw new IOException("서버 이미지가 변경되었습니다. 다시 조회하세요.");
        return ReadFile(path, request.File, request.Offset);
    }
    public static ImageChunk ReadFile(string path, SettingFile file, long offset)
    {
        // The offset must lie inside the file, and a chunk is the smaller of ChunkSize and what
        // remains, e.g. offset 8 MiB of a 10 MiB file gives 2 MiB; ReadExactly throws if the file
        // is shorter.
        if (offset<0||offset>=file.AssetSize) throw new IOException("이미지 읽기 위치 오류");
        using FileStream input=File.OpenRead(path); input.Position=offset; byte[] data=new byte[(int)Math.Min(ChunkSize,file.AssetSize-offset)]; input.ReadExactly(data); return new ImageChunk(file,offset,data);
    }
    public static Snapshot Compatible(string root, Snapshot snapshot, int protocol)
    {
        // Protocol 1 and above receive references unchanged and fetch their chunks separately.
        if (protocol >= 1) return snapshot;
        // 구버전 상대와 호환할 때는 전체 스냅샷 제한 내에 있는 자산만 재조립합니다.
        if (snapshot.Files.Where(IsReference).Sum(f => f.AssetSize) > 16L*1024*1024) throw new IOException("대용량 이미지 수신은 ETC 코어를 2.4.5/Launcher 2.4.6 이상으로 업데이트하세요.");
        // Each reference is replaced by SettingFile.Read of its resolved local copy, so every
        // asset must already be present locally.
        return snapshot with { Files = snapshot.Files.Select(f => IsReference(f) ? SettingFile.Read(f.Path, Resolve(root, f)) : f).ToList() };
    }
}
