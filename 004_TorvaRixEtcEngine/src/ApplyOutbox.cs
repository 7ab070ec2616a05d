using System.Text.Json;

namespace TorvaRix.EtcEngine;

/// <summary>
/// Legacy apply requests not yet acknowledged as saved, one JSON file per request id. Put runs
/// before sending and Complete after "saved", so an entry survives a crash or restart and is
/// retried with the same RequestId, which the server's receipts make idempotent.
/// </summary>
public sealed class ApplyOutbox
{
    private readonly string directory;
    private readonly object gate = new();

    public ApplyOutbox(string directory) { this.directory = directory; }

    public sealed record Pending(ServerAddress Address, ApplyRequest Request, ServerNode Server);

    private string PathFor(Pending p)
    {
        if (!Guid.TryParseExact(p.Request.RequestId, "N", out _)) throw new InvalidOperationException("저장 요청번호 형식 오류");
        return Path.Combine(directory, p.Request.RequestId + ".json");
    }

    public void Put(Pending p)
    {
        lock (gate)
        {
            Directory.CreateDirectory(directory);
            SettingsStore.AtomicWrite(PathFor(p), JsonSerializer.SerializeToUtf8Bytes(p, EngineJson.Options));
        }
    }

    public void Complete(Pending p)
    {
        lock (gate) File.Delete(PathFor(p));
    }

    /// <summary>Oldest first, the order they were put.</summary>
    public List<Pending> Read()
    {
        lock (gate)
        {
            if (!Directory.Exists(directory)) return [];
            return new DirectoryInfo(directory).GetFiles("*.json").OrderBy(f => f.CreationTimeUtc).ThenBy(f => f.Name, StringComparer.Ordinal)
                .Select(f => JsonSerializer.Deserialize<Pending>(File.ReadAllBytes(f.FullName), EngineJson.Options)
                    ?? throw new IOException("미완료 저장 요청 손상: " + f.Name))
                .ToList();
        }
    }

    /// <summary>Drops every entry. Servers that already saved keep what they saved.</summary>
    public void CancelAll()
    {
        lock (gate)
            foreach (var pending in Read()) File.Delete(PathFor(pending));
    }

    /// <summary>
    /// Re-sends each entry with its original RequestId to the server it was meant for, taking the
    /// server's current addresses from the roster. Only a "saved" reply completes an entry; a
    /// conflict or failure keeps it for the administrator.
    /// </summary>
    public async Task<List<ServerResult>> RetryAsync(LocalClient client, NetworkSettings network,
        IProgress<ServerResult>? progress, CancellationToken ct)
    {
        var results = new List<ServerResult>();
        foreach (var pending in Read())
        {
            ct.ThrowIfCancellationRequested();
            var server = network.Targets.FirstOrDefault(n => pending.Server.ServerId is not null && n.ServerId == pending.Server.ServerId)
                ?? network.Targets.FirstOrDefault(n => n.Addresses.Any(a => a.Address.Key.Equals(pending.Address.Key, StringComparison.OrdinalIgnoreCase)))
                ?? pending.Server;
            ServerResult result;
            try
            {
                progress?.Report(new ServerResult(server.Key, false, $"{server.Name} · 미완료 저장 재전송 중…", null, server));
                var delivered = await client.SendNodeAsync(server,
                    new WireRequest("apply", pending.Request.Utility, pending.Request), ct);
                var applied = delivered.Response.Result;
                if (applied?.Status != "saved")
                    throw new IOException(applied?.Message ?? "서버 저장 확인 응답이 없습니다.");
                Complete(pending);
                result = new ServerResult(server.Key, true, $"{server.Name} · 미완료 저장 완료 · {delivered.Endpoint}", null, server, delivered.Endpoint);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                result = new ServerResult(server.Key, false, $"{server.Name} · 재시도 실패 (요청 보관): {ex.Message}", null, server);
            }
            progress?.Report(result);
            results.Add(result);
        }
        return results;
    }
}
