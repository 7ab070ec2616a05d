/*
 * Provides two host lookups: IsServer tests for a marker file under the common application data
 * folder or a given root. RegisteredNode reads serverId from server-identity.json and returns the
 * single matching network target.
 */
using System.IO;
using System.Text.Json;

namespace TorvaRix.EtcEngine;

public static class ConsoleHost
{
    public static bool IsServer(string? commonApplicationData = null) => File.Exists(Path.Combine(commonApplicationData ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorvaRix", "ETCAgent", "server.marker"));

    public static ServerNode RegisteredNode(NetworkSettings network, string? identityDirectory = null)
    {
        using var identity = JsonDocument.Parse(File.ReadAllText(Path.Combine(identityDirectory ?? StoreSecurity.DefaultDirectory, "server-identity.json")));
        var id = identity.RootElement.GetProperty("serverId").GetString();
        // A blank id matches nothing, so it throws just as an id with zero or several matches
        // does.
        var matches = network.Targets.Where(n => n.ServerId == id && !string.IsNullOrWhiteSpace(id)).ToArray();
        return matches.Length == 1 ? matches[0] : throw new IOException("현재 서버의 등록 ID를 확인할 수 없습니다. 다른 서버에는 설치하지 않았습니다.");
    }
}
