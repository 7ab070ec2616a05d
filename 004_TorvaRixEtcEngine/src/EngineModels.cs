/*
 * Holds the JSON settings for the controller's server list, along with the shared serializer
 * options and SHA-256 hashing they use. Load reads the file, records a hash of its raw bytes and
 * validates. Save validates again, takes an exclusive lock file and refuses to write if the file's
 * current hash differs from the one recorded at load. It then keeps a hash-named backup of the old
 * content, writes, and reads the new bytes back. Because the recorded hash ties a Save to its
 * Load, settings built in memory can be saved only while no file exists.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvaRix.EtcEngine;

public static class EngineJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching. Options indents
    /// its output for the settings file, while OptionsCompact writes single-line JSON.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public static readonly JsonSerializerOptions OptionsCompact = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    public static string Hash(byte[] bytes)
    {
        // Upper-case hex of the SHA-256 digest, 64 characters long; it serves both as the change
        // token and as part of backup file names.
        return Convert.ToHexString(SHA256.HashData(bytes));
    }
}

public sealed class NetworkSettings
{
    public int SchemaVersion { get; set; } = 1;
    [JsonIgnore] public string? SourceHash { get; set; }
    public List<ServerNode> Nodes { get; set; } = [];

    /// <summary>
    /// Not serialized. When there are no nodes, each legacy Servers entry is wrapped as a
    /// ServerNode with a null first argument and a single ConnectionAddress built from its host and
    /// port.
    /// </summary>
    [JsonIgnore]
    public List<ServerNode> Targets => Nodes.Count > 0
        ? Nodes
        : Servers.Select(s => new ServerNode(null, "미확인 서버", [new ConnectionAddress(s.Host, s.Port, true, false, false, 100)])).ToList();

    public int Protocol { get; set; } = 1;
    public List<ServerAddress> Servers { get; set; } = [];
    public int ListenPort { get; set; } = 47831;

    public bool LocalSettingsEnabled { get; set; }

    public static string PathFor(string root)
    {
        return Path.Combine(root, "Settings", "Controller", "local-network.json");
    }

    public static NetworkSettings Load(string root)
    {
        // A missing file gives default settings with a null SourceHash, while a file whose JSON is
        // the literal null throws.
        byte[]? raw = File.Exists(PathFor(root)) ? File.ReadAllBytes(PathFor(root)) : null;
        var settings = raw is null
            ? new NetworkSettings()
            : JsonSerializer.Deserialize<NetworkSettings>(raw, EngineJson.Options)
              ?? throw new IOException("서버 설정 형식 오류");
        // Explicit JSON nulls for the lists are replaced with empty lists before Validate, which
        // reads both lists.
        settings.Nodes ??= [];
        settings.Servers ??= [];
        settings.SourceHash = raw is null ? null : EngineJson.Hash(raw);
        settings.Validate();
        return settings;
    }

    public void Save(string root)
    {
        Validate();
        var path = PathFor(root);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The lock is held until Save returns, so it covers the comparison, backup, write and any
        // restore.
        using var locked = AcquireNetworkLock(Path.Combine(Path.GetDirectoryName(path)!, "settings-apply.lock"));
        var currentBytes = File.Exists(path) ? File.ReadAllBytes(path) : null;
        // A null-to-null match lets a first save go ahead; any other difference means the file
        // changed since Load, and nothing is written.
        if ((currentBytes is null ? null : EngineJson.Hash(currentBytes)) != SourceHash)
            throw new IOException("다른 창/서버에서 접속 목록이 변경되었습니다. 창을 다시 열어 확인하세요.");
        if (File.Exists(path))
        {
            var before = File.ReadAllBytes(path);
            // The backup name embeds the hash of the old content, so each distinct earlier version
            // gets its own file, and an existing backup of identical content is reused and then
            // verified byte for byte.
            var backup = path + ".before-topology-" + EngineJson.Hash(before) + ".bak";
            if (!File.Exists(backup)) SettingsStore.AtomicWrite(backup, before);
            if (!File.ReadAllBytes(backup).SequenceEqual(before)) throw new IOException("서버 목록 백업 검증 실패");
        }

        // Saving always writes schema 2. When nodes exist, Servers is rebuilt from the first
        // candidate address of each node, and nodes with no candidate are left out of that list.
        SchemaVersion = 2;
        if (Nodes.Count > 0)
            Servers = Nodes.Select(n => ServerTopology.Candidates(n).FirstOrDefault()?.Address)
                .Where(a => a is not null).Cast<ServerAddress>().ToList();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(this, EngineJson.Options);
        try
        {
            SettingsStore.AtomicWrite(path, bytes);
            if (!File.ReadAllBytes(path).SequenceEqual(bytes)) throw new IOException("서버 목록 저장 검증 실패");
            SourceHash = EngineJson.Hash(bytes);
        }
        catch
        {
            // On a failed write or a mismatched read-back, the earlier bytes are written back; if
            // no file existed before, nothing is restored.
            if (currentBytes is not null) SettingsStore.AtomicWrite(path, currentBytes);
            throw;
        }
    }

    /// <summary>
    /// Opens the lock file with FileShare.None and retries every 25 ms while another holder has it.
    /// Once 3000 ms have passed, the filter stops catching the IOException and it propagates.
    /// </summary>
    private static FileStream AcquireNetworkLock(string path)
    {
        var deadline = Environment.TickCount64 + 3000;
        while (true)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (Environment.TickCount64 < deadline)
            {
                Thread.Sleep(25);
            }
        }
    }

    /// <summary>
    /// Rules are checked in this order: nulls, protocol and listen port, schema and counts (up to
    /// 32 nodes or servers, 1 to 16 addresses per node), 64-hex-digit certificate fingerprints,
    /// host names, ports 1024 to 65535 and priorities 0 to 999, then duplicates. The first rule
    /// that fails throws InvalidOperationException.
    /// </summary>
    public void Validate()
    {
        if (Nodes.Any(n => n is null || n.Addresses is null) || Servers.Any(s => s is null))
            throw new InvalidOperationException("기존 서버 항목의 접속 주소를 확인하세요. 원본 설정은 변경하지 않았습니다.");
        if (Protocol != 1 || ListenPort < 1024 || ListenPort > 65535 || Servers.Count > 32)
            throw new InvalidOperationException("내부망 설정 형식이 잘못되었습니다.");
        if (SchemaVersion is < 1 or > 2 || Nodes.Count > 32 || Nodes.Any(n => n.Addresses.Count is < 1 or > 16))
            throw new InvalidOperationException("서버/접속 주소 설정 형식 오류");
        if (Nodes.Any(n => n.CertificateSha256 is not null &&
                           (n.CertificateSha256.Length != 64 || !n.CertificateSha256.All(Uri.IsHexDigit))))
            throw new InvalidOperationException("서버 보안 키 형식 오류");
        var addresses = Nodes.SelectMany(n => n.Addresses).ToList();
        if (addresses.Any(a => Uri.CheckHostName(a.Host) == UriHostNameType.Unknown ||
                               a.Port is < 1024 or > 65535 || a.Priority is < 0 or > 999))
            throw new InvalidOperationException("접속 주소 또는 우선순위 오류");
        // Address keys must be unique across all nodes, ignoring case, while ServerId duplicates
        // are grouped with the default case-sensitive comparison.
        if (addresses.Select(a => a.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count() != addresses.Count ||
            Nodes.Where(n => n.ServerId is not null).GroupBy(n => n.ServerId!).Any(g => g.Count() > 1))
            throw new InvalidOperationException("서버 ID 또는 접속 주소 중복");
        if (Servers.Any(s => string.IsNullOrWhiteSpace(s.Host) || Uri.CheckHostName(s.Host) == UriHostNameType.Unknown
                             || s.Port is < 1024 or > 65535))
            throw new InvalidOperationException("서버 주소와 포트를 확인하세요.");
        if (Servers.Select(s => s.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Servers.Count)
            throw new InvalidOperationException("서버 주소가 중복되었습니다.");
    }
}

/// <summary>
/// Key joins host and port, so Host "srv" with the default port gives "srv:47831". Validate
/// compares keys ignoring case, so hosts that differ only in case count as duplicates.
/// </summary>
public sealed record ServerAddress(string Host, int Port = 47831)
{
    public string Key => $"{Host}:{Port}";
}
