/*
 * Builds a size-capped snapshot of this server's IPv4 adapters and of the routes the OS picks
 * toward an API host, then checks and interprets such snapshots. CollectAsync reads adapters
 * through .NET. It then runs a PowerShell script for best routes, source addresses, metrics and
 * hardware flags, and merges that output into the adapter records by interface index. Constrain
 * caps the snapshot and keeps route-related data first. Validate rejects reports with a mismatched
 * identity, too large a size, bad fields or a stale capture time. Recommend names a single source
 * IP only when every check agrees, and Shape summarizes the report as text.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace TorvaRix.EtcEngine;

public static class ServerNetworkInventory
{
    public static async Task<NetworkInventory> CollectAsync(PeerIdentity identity, CentralLink? central = null, CancellationToken ct = default)
    {
        var nics = new List<NetworkNic>();
        // The full array is kept so truncation can be flagged when more than 64 adapters exist,
        // even though only the first 64 are walked.
        var interfaces = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToArray();
        foreach (var adapter in interfaces.Take(64))
        {
            ct.ThrowIfCancellationRequested();
            var props = adapter.GetIPProperties();
            // The interface index comes from the IPv4 properties, so adapters without IPv4 get
            // index 0 for every later merge by index.
            var ipv4 = adapter.Supports(NetworkInterfaceComponent.IPv4) ? props.GetIPv4Properties() : null;
            // Link-local 169.254.x.x addresses are dropped, and SkipAsSource stays null until the
            // script output supplies it.
            var addresses = props.UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !a.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                .Select(a => new NetworkIp(a.Address.ToString(), a.HostPrefixLength, a.HostAddressState, null)).ToList();
            var gateways = props.GatewayAddresses.Where(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))
                .Select(g => g.Address.ToString()).ToList();
            // InterfaceMetric starts at 0 and the last field at null; both are overwritten only if
            // the script output reports this index.
            nics.Add(new NetworkNic(adapter.Id, ipv4?.Index ?? 0, adapter.Name, adapter.GetPhysicalAddress().ToString(),
                adapter.NetworkInterfaceType.ToString(), adapter.OperationalStatus == OperationalStatus.Up, ipv4?.IsDhcpEnabled, 0, addresses, gateways, null));
        }
        // These defaults are what a failed collection returns: no routes, status "unavailable" and
        // an error text set by the catch.
        var routes = new List<NetworkRoute>(); var status = "unavailable"; string? collectionError = null;
        // Caller cancellation is rethrown. Any other failure, including the six-second timeout,
        // clears routes and records the exception type name plus at most 160 characters of its
        // message.
        try
        {
            using var collectionCancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One six-second budget covers DNS, the process run and output reading. It is linked
            // to the caller's token so the two kinds of cancellation can be told apart.
            collectionCancel.CancelAfter(TimeSpan.FromSeconds(6));
            var api = await Dns.GetHostAddressesAsync("www.vendor.example", collectionCancel.Token);
            var candidates = api.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Distinct().Take(8).ToArray();
            var destinations = string.Join(',', candidates.Select(ip => $"'{ip}'"));
            // With no candidates the script would loop over nothing and report no routes, so this
            // throws into the failure path instead.
            if (candidates.Length == 0) throw new IOException("API DNS IPv4 없음");
            // For each destination, Find-NetRoute's result is split into its first source-address
            // item and its first route item. If either is missing the script throws, and with Stop
            // preference this gives a nonzero exit. Doubled braces are C# interpolation escapes
            // for literal PowerShell braces.
            var script = $"$ErrorActionPreference='Stop'; $addresses=@(Get-NetIPAddress -AddressFamily IPv4 | Select-Object IPAddress,InterfaceIndex,SkipAsSource,AddressState); $metrics=@(Get-NetIPInterface -AddressFamily IPv4 | Select-Object InterfaceIndex,InterfaceMetric); $adapters=@(Get-NetAdapter -IncludeHidden | Select-Object @{{Name='interfaceIndex';Expression={{$_.ifIndex}}}},HardwareInterface); $routes=@(); foreach($destination in @({destinations})){{ $best=@(Find-NetRoute -RemoteIPAddress $destination); $ip=$best | Where-Object {{ $_.PSObject.Properties.Name -contains 'IPAddress' }} | Select-Object -First 1; $route=$best | Where-Object {{ $_.PSObject.Properties.Name -contains 'DestinationPrefix' }} | Select-Object -First 1; if(!$ip -or !$route){{throw 'best route missing'}}; $metric=$metrics | Where-Object InterfaceIndex -eq $route.InterfaceIndex | Select-Object -First 1; $routes += @{{destination=$destination;destinationPrefix=$route.DestinationPrefix;interfaceIndex=[int]$route.InterfaceIndex;nextHop=$route.NextHop;routeMetric=[int]$route.RouteMetric;interfaceMetric=[int]$metric.InterfaceMetric;sourceAddress=$ip.IPAddress}} }}; @{{addresses=$addresses;metrics=$metrics;routes=$routes;adapters=$adapters}} | ConvertTo-Json -Depth 5 -Compress";
            // Windows PowerShell is launched by its full path under the system folder, not looked
            // up on PATH.
            var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell/v1.0/powershell.exe");
            var psi = new System.Diagnostics.ProcessStartInfo(powershell)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the script's quotes and braces need no command-line escaping.
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) }) psi.ArgumentList.Add(argument);
            using var process = System.Diagnostics.Process.Start(psi) ?? throw new IOException("경로 수집기 시작 실패");
            try
            {
                // Both pipes are drained concurrently before waiting for exit, so the child cannot
                // stall on a full buffer; each read is capped by ReadBounded.
                var outputTask = ReadBounded(process.StandardOutput, collectionCancel.Token);
                var errorTask = ReadBounded(process.StandardError, collectionCancel.Token);
                await process.WaitForExitAsync(collectionCancel.Token);
                var stdout = await outputTask; _ = await errorTask;
                // A nonzero exit code covers the script's own throw when any destination lacks a
                // best route.
                if (process.ExitCode != 0) throw new IOException("경로 수집 실패");
                using var doc = JsonDocument.Parse(stdout);
                // A null deserialization result becomes an empty list, which later yields status
                // "unavailable".
                routes = JsonSerializer.Deserialize<List<NetworkRoute>>(doc.RootElement.GetProperty("routes").GetRawText(), EngineJson.Options) ?? new();
                foreach (var address in doc.RootElement.GetProperty("addresses").EnumerateArray())
                {
                    // The SkipAsSource flag is copied onto the same address string on every NIC
                    // with this index. A non-boolean value makes GetBoolean throw into the failure
                    // path.
                    var host = address.GetProperty("IPAddress").GetString();
                    if (address.GetProperty("InterfaceIndex").ValueKind == JsonValueKind.Number &&
                        address.GetProperty("InterfaceIndex").TryGetInt32(out var index))
                        for (var i = 0; i < nics.Count; i++) if (nics[i].InterfaceIndex == index)
                                nics[i] = nics[i] with { Addresses = nics[i].Addresses.Select(a => a.Address == host ? a with { SkipAsSource = address.GetProperty("SkipAsSource").GetBoolean() } : a).ToList() };
                }
                // Metrics are applied only when both the index and the metric are JSON numbers;
                // other entries are skipped silently.
                foreach (var metric in doc.RootElement.GetProperty("metrics").EnumerateArray())
                    if (metric.GetProperty("InterfaceIndex").ValueKind == JsonValueKind.Number && metric.GetProperty("InterfaceMetric").ValueKind == JsonValueKind.Number)
                        for (var i = 0; i < nics.Count; i++) if (nics[i].InterfaceIndex == metric.GetProperty("InterfaceIndex").GetInt32())
                                nics[i] = nics[i] with { InterfaceMetric = metric.GetProperty("InterfaceMetric").GetInt32() };
                // The key is lowercase interfaceIndex because the script renames ifIndex, and only
                // true or false hardware values are merged.
                foreach (var adapter in doc.RootElement.GetProperty("adapters").EnumerateArray())
                    if (adapter.GetProperty("interfaceIndex").ValueKind == JsonValueKind.Number &&
                        adapter.GetProperty("HardwareInterface").ValueKind is JsonValueKind.True or JsonValueKind.False)
                        for (var i = 0; i < nics.Count; i++) if (nics[i].InterfaceIndex == adapter.GetProperty("interfaceIndex").GetInt32())
                                nics[i] = nics[i] with { HardwareInterface = adapter.GetProperty("HardwareInterface").GetBoolean() };
                // Because the script throws when any destination has no route, "verified" means
                // every candidate address resolved to a best route.
                status = routes.Count > 0 ? "verified" : "unavailable";
            }
            finally { if (!process.HasExited) try { process.Kill(); } catch { } }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { status = "unavailable"; routes.Clear(); collectionError = $"{ex.GetType().Name}: {ex.Message[..Math.Min(160, ex.Message.Length)]}"; }
        // Schema version 1 is stamped, and a null certificate hash becomes an empty string. The
        // truncation flag reflects adapters beyond 64, and the result is always passed through
        // Constrain.
        return Constrain(new(1, identity.ServerId, identity.CertificateSha256 ?? "", DateTimeOffset.UtcNow, nics, routes, status, central, collectionError, interfaces.Length > 64));
    }
    /// <summary>
    /// Interfaces with a route sort first, since OrderByDescending on a bool puts true first; at
    /// most 64 are kept. Within each NIC, route source addresses come first, and a shared budget of
    /// 256 addresses is used up in that order. If the first NIC holds 250 addresses, the next keeps
    /// at most 6.
    /// </summary>
    public static NetworkInventory Constrain(NetworkInventory value)
    {
        var remaining = 256;
        var truncated = value.Truncated || value.Interfaces.Count > 64;
        var bounded = new List<NetworkNic>();
        foreach (var nic in value.Interfaces.OrderByDescending(n => value.Routes.Any(r => r.InterfaceIndex == n.InterfaceIndex)).Take(64))
        {
            var addresses = nic.Addresses.OrderByDescending(a => value.Routes.Any(r => r.InterfaceIndex == nic.InterfaceIndex && r.SourceAddress == a.Address)).Take(remaining).ToList();
            remaining -= addresses.Count;
            truncated |= addresses.Count != nic.Addresses.Count || nic.Gateways.Count > 32;
            bounded.Add(nic with { Addresses = addresses, Gateways = nic.Gateways.Take(32).ToList() });
        }
        var constrained = value with { Interfaces = bounded, Truncated = truncated };
        // When a route has no source, or its source address was cut, all routes are dropped with
        // status "unavailable". Otherwise Validate would reject a route whose source is absent
        // from the retained interfaces.
        if (constrained.Routes.Any(r => r.SourceAddress == null || !bounded.Any(n => n.InterfaceIndex == r.InterfaceIndex && n.Addresses.Any(a => a.Address == r.SourceAddress))))
            return constrained with { Routes = new(), RouteStatus = "unavailable", CollectionError = "필수 경로 출발 주소를 보고 범위에 보존할 수 없음 · 추천 보류" };
        return constrained;
    }
    /// <summary>
    /// Reads 4096-char chunks to the end of the stream and throws once more than 262144 chars have
    /// built up, which ends the collection as failed.
    /// </summary>
    private static async Task<string> ReadBounded(StreamReader reader, CancellationToken ct)
    {
        var buffer = new char[4096]; var text = new StringBuilder(); int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), ct)) > 0)
        {
            text.Append(buffer, 0, read);
            if (text.Length > 262144) throw new IOException("네트워크 수집 출력 제한 초과");
        }
        return text.ToString();
    }
    /// <summary>
    /// Checks run in order: identity, then size caps, then field formats, then freshness. Each
    /// failure throws IOException.
    /// </summary>
    public static void Validate(NetworkInventory value, ServerNode node)
    {
        // The certificate hash is compared case-insensitively, so hex in either case matches.
        if (value.SchemaVersion != 1 || value.ServerIdentityId != node.ServerId || !string.Equals(value.CertificateSha256, node.CertificateSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("네트워크 보고 신원/보안 키 불일치");
        var count = value.Interfaces?.Count ?? 0;
        // Null collections are tested before any Count or Sum uses them. The caps match Constrain,
        // plus 64 routes and 131072 bytes of compact JSON.
        if (value.Interfaces == null || value.Routes == null || count > 64 || value.Routes.Count > 64 ||
            value.Interfaces.Any(n => n.Addresses == null || n.Gateways == null) ||
            value.Interfaces.Sum(n => n.Addresses.Count) > 256 || value.Interfaces.Any(n => n.Gateways.Count > 32) ||
            JsonSerializer.SerializeToUtf8Bytes(value, EngineJson.OptionsCompact).Length > 131072) throw new IOException("네트워크 보고 크기 제한 초과");
        // Addresses must parse as IPv4 with a prefix length of 0 to 32, while gateways and route
        // hops may be any parseable IP. A null route source passes here, but a non-null one must
        // sit on an interface with the route's index.
        if (value.Interfaces.Any(n => string.IsNullOrWhiteSpace(n.InterfaceId) || n.InterfaceId.Length > 256 || n.Name.Length > 256 || n.Mac.Length > 64 ||
            n.InterfaceIndex < 0 || n.InterfaceMetric < 0 || n.Addresses.Any(a => !IPAddress.TryParse(a.Address, out var ip) ||
            ip.AddressFamily != AddressFamily.InterNetwork || a.PrefixLength is < 0 or > 32) || n.Gateways.Any(g => !IPAddress.TryParse(g, out _))) ||
            value.Routes.Any(r => !IPAddress.TryParse(r.Destination, out _) || !IPAddress.TryParse(r.NextHop, out _) || r.RouteMetric < 0 || r.InterfaceMetric < 0 ||
            (r.SourceAddress != null && !value.Interfaces.Any(n => n.InterfaceIndex == r.InterfaceIndex && n.Addresses.Any(a => a.Address == r.SourceAddress))))) throw new IOException("네트워크 보고 형식/출발 주소 오류");
        // The capture time is accepted only within one minute either side of the current UTC time.
        if (value.CapturedAt > DateTimeOffset.UtcNow.AddMinutes(1) || DateTimeOffset.UtcNow - value.CapturedAt > TimeSpan.FromMinutes(1)) throw new IOException("네트워크 보고가 오래되었습니다. 다시 확인하세요.");
    }
    /// <summary>
    /// Each gate returns its reason on first failure with a null or tentative host and false. Only
    /// when every gate passes and a recent matching endpoint check exists does it return true; now
    /// can be fixed for repeatable results.
    /// </summary>
    public static NetworkRecommendation Recommend(ServerNode node, DateTimeOffset? now = null)
    {
        var value = node.NetworkInventory;
        if (value == null) return new(null, "네트워크 정보 미지원/미조회 · 수동 접속 선택 가능", false);
        if (value.ServerIdentityId != node.ServerId || !string.Equals(value.CertificateSha256, node.CertificateSha256, StringComparison.OrdinalIgnoreCase)) return new(null, "보고 신원/키 충돌 · 등록 차단", false);
        if ((now ?? DateTimeOffset.UtcNow) - value.CapturedAt > TimeSpan.FromMinutes(1) || value.CapturedAt > (now ?? DateTimeOffset.UtcNow).AddMinutes(1)) return new(null, "보고 만료 · 다시 인증·조회 필요", false);
        if (value.RouteStatus != "verified" || value.Routes.Count == 0) return new(null, "API 경로·출발 IP 확인 불가 · 수동 선택 필요", false);
        var sources = value.Routes.Select(r => r.SourceAddress).Distinct().ToArray();
        if (sources.Length != 1 || string.IsNullOrWhiteSpace(sources[0])) return new(null, "목적지별 경로/출발 IP가 다릅니다 · 수동 선택 필요", false);
        var source = sources[0];
        // Exactly one NIC that is up may own the source address; the same IP on two adapters
        // leaves the choice open.
        var matches = value.Interfaces.Where(n => n.Up && n.Addresses.Any(a => a.Address == source)).ToArray();
        if (matches.Length != 1) return new(null, "출발 IP의 NIC가 불확정합니다", false);
        var nic = matches[0]; var ip = nic.Addresses.Single(a => a.Address == source);
        // HardwareInterface must be explicitly true, so null fails. Type strings are
        // NetworkInterfaceType names.
        if (nic.HardwareInterface != true || nic.Type is not ("Ethernet" or "Wireless80211")) return new(null, "VPN/가상/물리 여부 미확인 NIC 경로 · 수동 확인 필요", false);
        if (nic.Gateways.Count == 0) return new(null, "출발 NIC gateway 없음 · 내부망 수동 등록 가능", false);
        // Every route must leave through this NIC and use one of its gateways as next hop.
        if (value.Routes.Any(r => r.InterfaceIndex != nic.InterfaceIndex || !nic.Gateways.Contains(r.NextHop))) return new(null, "gateway와 실제 API 경로 불일치 · 수동 확인 필요", false);
        // SkipAsSource must be explicitly false, not null, and the address state must be
        // Preferred.
        if (ip.SkipAsSource != false || ip.State != "Preferred") return new(null, "출발 IP 상태/SkipAsSource 미확인 · 추천 보류", false);
        // The matching check must be a success for this exact host, server id and certificate
        // hash, verified less than one minute ago.
        var check = node.EndpointChecks?.FirstOrDefault(c => c.Host == source && c.Success && c.ServerIdentityId == node.ServerId && string.Equals(c.CertificateSha256, node.CertificateSha256, StringComparison.OrdinalIgnoreCase) && (now ?? DateTimeOffset.UtcNow) - c.VerifiedAt < TimeSpan.FromMinutes(1));
        if (check == null) return new(source, "gateway NIC와 API 경로 일치 · 이 IP 연결·인증 확인 필요", false);
        return new(source, "등록 우선 추천 · gateway NIC · OS API 경로/예상 출발 IP · LAN 신원 확인", true);
    }
    /// <summary>
    /// Counts up NICs that have addresses. NICs holding 1 and 3 addresses give NIC 2 and IP 4, plus
    /// the alias suffix because one holds more than one. A null inventory gives the fallback text.
    /// </summary>
    public static string Shape(ServerNode node) => node.NetworkInventory?.Interfaces.Where(i => i.Up && i.Addresses.Count > 0).ToArray() is { } nics ? $"서버 1대 / NIC {nics.Length}개 / IP {nics.Sum(i => i.Addresses.Count)}개{(nics.Any(i => i.Addresses.Count > 1) ? " · IP 별칭 포함" : "")}{(node.NetworkInventory?.Truncated == true ? " · 보고 일부 생략" : "")}" : "NIC 정보 미조회";
}
