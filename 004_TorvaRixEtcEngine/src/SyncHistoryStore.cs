using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorvaRix.EtcEngine;

/// <summary>
/// Durable archive of finished and cancelled sync jobs, one DPAPI-protected file per request id,
/// so a publish that reuses an id replays its report and publish-status still answers for it.
/// </summary>
public sealed class SyncHistoryStore
{
    private readonly string directory, self;
    private readonly Action<string>? protectDirectory;

    public SyncHistoryStore(string directory, string self, Action<string>? protectDirectory)
    { this.directory = directory; this.self = self; this.protectDirectory = protectDirectory; }

    public sealed record Entry(string ServerId, string Utility, string Digest, SyncReport Report);

    /// <summary>The file name is a hash of the id, so no id can name a path.</summary>
    private string PathFor(string requestId)
        => Path.Combine(directory, EngineJson.Hash(Encoding.UTF8.GetBytes(requestId)) + ".dpapi");

    public Entry? Read(string requestId, string? utility)
    {
        var path = PathFor(requestId);
        if (!File.Exists(path)) return null;
        var entry = JsonSerializer.Deserialize<Entry>(ProtectedData.Unprotect(File.ReadAllBytes(path), null,
            DataProtectionScope.CurrentUser), EngineJson.Options) ?? throw new IOException("동기화 기록 손상: 자동 초기화하지 않습니다.");
        // A record of another server or another request is never replayed as this one's.
        if (entry.ServerId != self || entry.Report.Revision != requestId)
            throw new IOException("동기화 기록이 이 서버의 작업과 다릅니다.");
        if (utility is not null && utility != "all" && entry.Utility != utility)
            throw new UnauthorizedAccessException("원 요청의 유틸리티 범위가 다릅니다.");
        return entry;
    }

    public void Write(Entry entry)
    {
        protectDirectory?.Invoke(directory);
        Directory.CreateDirectory(directory);
        SettingsStore.AtomicWrite(PathFor(entry.Report.Revision), ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(entry, EngineJson.Options), null, DataProtectionScope.CurrentUser));
    }
}
