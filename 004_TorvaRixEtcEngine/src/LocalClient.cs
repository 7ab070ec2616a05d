/*
 * LocalClient runs framed request/response exchanges with store servers over TLS and builds the
 * console's server operations on top of them. SendAsync handles one exchange on one address. It
 * adds the password or signature the action needs, pins the server's certificate fingerprint, and
 * can confirm the server ID before the payload goes out. SendNodeAsync walks a node's candidate
 * endpoints through SendAsync and returns the node refreshed from the server's reported identity.
 * The multi-server methods fan out with Task.WhenAll and turn most failures into unsuccessful
 * ServerResult values. Fingerprints approved on first contact are cached per client instance and
 * reused by later calls on that instance.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TorvaRix.EtcEngine;

public sealed class LocalClient
{
    /// <summary>
    /// When set, SendAsync passes the prepared request here and returns its result. The TCP
    /// connection, TLS handshake, fingerprint pinning and server ID check are all skipped.
    /// </summary>
    private readonly Func<ServerAddress, WireRequest, CancellationToken, Task<WireResponse>>? transport;
    /// <summary>
    /// Called for every management action. A null result leaves the request's existing
    /// Authorization unchanged.
    /// </summary>
    private readonly Func<string?>? managementPassword;
    /// <summary>
    /// Receives the host and the observed fingerprint, and is consulted only on an identity request
    /// to a server with no known fingerprint. Returning false cancels that first connection.
    /// </summary>
    private readonly Func<string, string, bool>? approveFirstConnection;
    private readonly Func<WireRequest, WireRequest>? signRequest;
    /// <summary>
    /// Fingerprints approved on first contact, keyed by server.Key ignoring case. They are used
    /// only when a request carries no ExpectedCertificateSha256 of its own.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> acceptedCertificates =
        new(StringComparer.OrdinalIgnoreCase);

    public LocalClient(
        Func<ServerAddress, WireRequest, CancellationToken, Task<WireResponse>>? transportForTest = null,
        Func<string?>? managementPassword = null,
        Func<string, string, bool>? approveFirstConnection = null,
        Func<WireRequest, WireRequest>? signRequest = null)
    {
        transport = transportForTest;
        this.managementPassword = managementPassword;
        this.approveFirstConnection = approveFirstConnection;
        this.signRequest = signRequest;
    }

    /// <summary>Control-plane support directory used to bundle image references.</summary>
    public string? AssetRoot { get; set; }

    /// <summary>One request/response exchange on one verified address.</summary>
    public async Task<WireResponse> SendAsync(
        ServerAddress server, WireRequest request, CancellationToken ct)
    {
        // The caller's ImageProtocol value is always overwritten: 1 for snapshot and receive, 0
        // for every other action.
        var wireRequest = request with
        {
            ImageProtocol = request.Action is "snapshot" or "receive" ? 1 : 0
        };
        // Management actions get the current password, so a password changed between calls is
        // picked up without rebuilding the client.
        if (wireRequest.Action is "login" or "apply" or "snapshot" or "roster"
            or "save-roster" or "join-roster" or "image-stage" or "register-roster" or "change-password"
            or "utility-prepare" or "publish" or "publish-status" or "publish-cancel"
            or "utility-install-status" or "utility-file" or "network-inventory")
            wireRequest = wireRequest with { Authorization = managementPassword?.Invoke() is {} password ? new(password) : wireRequest.Authorization };
        // The pattern binds before &&, so signing happens only for these four actions and only
        // when a signer was supplied.
        if (wireRequest.Action is "sync-apply" or "join-roster" or "agent-package" or "image-stage" && signRequest is not null)
            wireRequest = signRequest(wireRequest);
        // Returns before any certificate or identity checks, so the transport gets the request
        // exactly as prepared above.
        if (transport is not null)
            return await transport(server, wireRequest, ct);

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers the connect, the handshake and every frame. It is 95 s for the
        // roster join/register and agent-package actions, 32 s for receive, and 12 s otherwise.
        linked.CancelAfter(TimeSpan.FromSeconds(wireRequest.Action is "register-roster"
            or "join-roster" or "agent-package" ? 95 : wireRequest.Action == "receive" ? 32 : 12));
        using var tcp = new TcpClient { NoDelay = true };
        // The connect has its own 3 s limit, so an unreachable address fails quickly and
        // SendNodeAsync can move on to the next candidate.
        await tcp.ConnectAsync(server.Host, server.Port, linked.Token).AsTask().WaitAsync(TimeSpan.FromSeconds(3), linked.Token);
        string? observed = null;
        // An explicit fingerprint on the request takes precedence over one cached from an earlier
        // approval.
        string? expected = wireRequest.ExpectedCertificateSha256 ?? acceptedCertificates.GetValueOrDefault(server.Key);
        // Chain errors are ignored. A certificate passes only if it is inside its validity window
        // and either matches the pinned fingerprint or, when nothing is pinned, the action is
        // identity. The fingerprint is captured in observed for the checks after the handshake.
        using var secure = new SslStream(tcp.GetStream(), false, (_, cert, _, _) =>
        {
            if (cert is null) return false;
            using var certificate = new X509Certificate2(cert);
            var now = DateTime.UtcNow;
            if (now < certificate.NotBefore.ToUniversalTime() || now > certificate.NotAfter.ToUniversalTime()) return false;
            observed = LocalTls.Fingerprint(cert);
            return expected is not null ? LocalTls.Matches(expected, cert) : wireRequest.Action == "identity";
        });
        try
        {
            await secure.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "TorvaRix ETC Store Server",
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, linked.Token);
        }
        catch (AuthenticationException)
        {
            throw new RemoteRequestException("서버 보안 연결 확인 실패. 코어 버전과 등록된 서버를 확인하세요. 키가 바뀐 서버는 자동 신뢰하지 않습니다.");
        }
        // The handshake alone is not enough: the session must also report both encryption and
        // signing before anything is written.
        if (!secure.IsEncrypted || !secure.IsSigned)
            throw new UnauthorizedAccessException("서버와 암호화 통신을 연결할 수 없습니다.");
        // First contact: the server must return, over this same session, an identity whose
        // CertificateSha256 equals the fingerprint seen in the handshake. Only then is the
        // administrator asked to approve it.
        if (expected is null)
        {
            if (wireRequest.Action != "identity" || approveFirstConnection is null)
                throw new RemoteRequestException("최초 서버 연결 확인이 필요합니다. 관리 콘솔에서 저장 대상 서버를 확인하세요.");
            await Frame.WriteAsync(secure, new WireRequest("identity", null, null, null,
                wireRequest.TargetServerId), linked.Token);
            var discovered = await Frame.ReadAsync<WireResponse>(secure, linked.Token);
            if (!discovered.Success || discovered.Identity?.CertificateSha256 != observed)
                throw new RemoteRequestException("최초 서버 식별 응답을 확인하지 못했습니다.");
            // The deadline is suspended while the approval callback waits on a person, so a slow
            // answer does not cancel the stream.
            linked.CancelAfter(Timeout.InfiniteTimeSpan);
            try
            {
                if (!approveFirstConnection(server.Host, observed)) throw new RemoteRequestException("최초 서버 연결 확인이 취소되었습니다.");
            }
            finally { linked.CancelAfter(TimeSpan.FromSeconds(wireRequest.Action == "receive" ? 32 : 12)); }
            // The fingerprint is cached only after approval, and the discovered identity becomes
            // the answer without a second request.
            acceptedCertificates[server.Key] = observed;
            return discovered;
        }
        // The ID check runs on the same stream before the payload. Continue keeps the session
        // open, and a wrong server ID fails before any settings are written.
        if (wireRequest.TargetServerId is not null && wireRequest.Action != "identity")
        {
            await Frame.WriteAsync(secure, new WireRequest("identity", null, null, null, null, Continue: true), linked.Token);
            var identified = await Frame.ReadAsync<WireResponse>(secure, linked.Token);
            if (!identified.Success || identified.Identity?.ServerId != wireRequest.TargetServerId)
                throw new RemoteRequestException("서버 ID 확인 실패. 설정 데이터는 전송하지 않았습니다.");
        }
        await Frame.WriteAsync(secure, wireRequest, linked.Token);
        var response = await Frame.ReadAsync<WireResponse>(secure, linked.Token);
        // A server error becomes RemoteRequestException. A response that includes an identity must
        // report the same fingerprint this connection actually presented.
        return !response.Success
            ? throw new RemoteRequestException(response.Error ?? "서버 요청 실패")
            : response.Identity is not null && response.Identity.CertificateSha256 != observed ? throw new RemoteRequestException("서버 보안 키 응답이 연결과 일치하지 않습니다.") : response;
    }

    /// <summary>Contacts only the roster's next usable endpoint until the server's stable identity is confirmed.</summary>
    public async Task<(WireResponse Response, ServerNode Node, string Endpoint)> SendNodeAsync(
        ServerNode node, WireRequest request, CancellationToken ct = default, Action<TransferProgress>? progress = null)
    {
        // Image references are uploaded before any endpoint is tried and before the ServerId check
        // below. Progress bytes accumulate across files: with assets of 100 and 50 bytes, total is
        // 150, and 20 bytes into the second file the report shows 120.
        if (AssetRoot is not null && request.Action is "apply" or "publish" or "sync-apply" && request.Apply is not null)
        {
            var assets = request.Apply.Files.Where(ImageAssets.IsReference).ToArray();
            var total = assets.Sum(f => f.AssetSize);
            long done = 0;
            for (var i = 0; i < assets.Length; i++)
            {
                var file = assets[i]; progress?.Invoke(new("서버 이미지 전송 준비", file.Path, i + 1, assets.Length, done, total));
                await ImageTransfer.UploadAsync(this, node, AssetRoot, file, request.Hash, ct, offset =>
                    progress?.Invoke(new("서버 이미지 전송 (기존 확인분 포함)", file.Path, i + 1, assets.Length, done + offset, total)));
                done += file.AssetSize;
            }
            progress?.Invoke(new("이미지 준비 완료 · 서버 설정 저장 응답 대기", "", assets.Length, assets.Length, total, total));
        }
        Exception? last = null;
        // Every action except identity needs a stored ServerId, so settings cannot go to a server
        // that was never identified.
        if (request.Action is not "identity" && string.IsNullOrWhiteSpace(node.ServerId))
            throw new InvalidOperationException("서버 ID를 먼저 확인하고 저장하세요.");
        // Candidates are tried in order. A RemoteRequestException means a server answered and
        // refused or mismatched, so it stops the loop. Caller cancellation also stops it. Connect
        // failures and per-attempt timeouts are recorded, and the next endpoint is tried.
        foreach (var endpoint in ServerTopology.Candidates(node))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Each attempt pins the node's ServerId and fingerprint. For a node not yet
                // identified both are null, which sends an identity probe through the
                // first-contact path.
                var response = await SendAsync(endpoint.Address, request with
                {
                    TargetServerId = node.ServerId,
                    ExpectedCertificateSha256 = node.CertificateSha256
                }, ct);
                var serverId = response.Identity?.ServerId;
                if (string.IsNullOrEmpty(serverId))
                    throw new RemoteRequestException("Agent 서버 식별 응답이 없습니다. 코어 업데이트가 필요합니다.");
                // A known ServerId that differs from the reported one is rejected rather than
                // replacing the stored target.
                if (node.ServerId is {} expected && expected != serverId)
                    throw new RemoteRequestException("서버 ID가 다릅니다. 기존 대상을 유지합니다.");
                // The returned node takes the name, reported addresses and fingerprint from the
                // server, so callers receive the refreshed identity without issuing another
                // request.
                var identified = node with
                {
                    ServerId = serverId,
                    Name = response.Identity!.Name,
                    ReportedAddresses = response.Identity.Addresses,
                    CertificateSha256 = response.Identity.CertificateSha256
                };
                // Image references in a returned snapshot are downloaded through the same client
                // before the result is handed back.
                if (AssetRoot is not null && response.Snapshot is not null)
                    foreach (var file in response.Snapshot.Files.Where(ImageAssets.IsReference))
                        await ImageTransfer.DownloadAsync(this, identified, AssetRoot, file, ct);
                return (response, identified, endpoint.Key);
            }
            catch (RemoteRequestException) { throw; }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { last = ex; }
        }
        // The message falls back to "no usable address" when the candidate list was empty and no
        // attempt ran.
        throw new IOException($"허용된 접속 주소로 연결하지 못했습니다: {last?.Message ?? "사용 가능한 주소 없음"}", last);
    }

    /// <summary>
    /// Probes every address of every target in parallel, each as a single-address node.
    /// Task.WhenAll keeps results in target-then-address order, and any exception, cancellation
    /// included, becomes a failed result.
    /// </summary>
    public async Task<List<ServerResult>> IdentifyAsync(
        NetworkSettings config, CancellationToken ct, bool allowedOnly = false)
    {
        config.Validate();
        return (await Task.WhenAll(config.Targets.SelectMany(n => n.Addresses.Select(a => (Node: n, Address: a))).Select(async item =>
        {
            var original = item.Node with { Addresses = new List<ConnectionAddress> { item.Address } };
            if (allowedOnly && !item.Address.Allowed)
                return new ServerResult(original.Key, false, "사용하지 않는 보조 주소 확인 생략", null, original);
            // The probe forces Enabled so a disabled address can still be checked, but the result
            // reports the address as configured.
            var probe = item.Node with { Addresses = new List<ConnectionAddress> { item.Address with { Enabled = true } } };
            if (item.Address.External && !item.Address.AllowExternal)
                return new ServerResult(original.Key, false, "외부용 주소 확인 제외 (허용 필요)", null, original);
            try
            {
                var result = await SendNodeAsync(probe, new WireRequest("identity"), ct);
                return new ServerResult(result.Node.Key, true, "인증된 서버 확인", null, result.Node with
                {
                    Addresses = new List<ConnectionAddress> { item.Address }
                }, result.Endpoint);
            }
            catch (Exception ex)
            {
                return new ServerResult(original.Key, false, ex.Message, null, original);
            }
        }))).ToList();
    }

    /// <summary>
    /// Identifies the allowed addresses and logs in once per server identity. Successful results
    /// are then enriched with network inventory and endpoint checks.
    /// </summary>
    public async Task<List<ServerResult>> VerifySelectedAsync(
        NetworkSettings config, CancellationToken ct)
    {
        var selected = config.Targets.SelectMany(n => n.Addresses)
            .Where(a => a.Allowed).Select(a => a.Host)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The scoped client auto-approves first contact only for hosts of allowed addresses. Its
        // fingerprint cache starts empty and is separate from this instance's.
        var scoped = new LocalClient(
            transport, managementPassword,
            (host, _) => selected.Contains(host));
        var found = await scoped.IdentifyAsync(config, ct, allowedOnly: true);
        ct.ThrowIfCancellationRequested();
        ServerTopology.MergeConfirmed(found);
        var authenticated = new Dictionary<string, Exception?>();
        foreach (var server in found.Where(r => r.Success))
        {
            ct.ThrowIfCancellationRequested();
            var node = server.Node;
            // Several addresses of one server share a ServerId:fingerprint key, so login runs once
            // per server rather than once per address.
            var key = $"{node.ServerId}:{node.CertificateSha256}";
            if (authenticated.ContainsKey(key)) continue;
            try { await scoped.SendNodeAsync(node, new WireRequest("login"), ct); authenticated[key] = null; }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { authenticated[key] = ex; }
        }
        // Every successful result had its key filled by the loop above. A recorded login error
        // turns the result into a failure rebuilt from the configured target that owns the probed
        // address.
        var checkedResults = found.Select(r => r.Success && authenticated[$"{r.Node.ServerId}:{r.Node.CertificateSha256}"] is {} err
            ? new ServerResult(r.Server, false, "관리 인증 실패: " + err.Message, null,
                config.Targets.First(n => n.Addresses.Any(a => r.Node.Addresses.Any(b => a.Key == b.Key)))
                    with { Addresses = r.Node.Addresses })
            : r).ToList();
        // Successful results are grouped by identity and merged into one node per group, which is
        // enriched once. Its inventory and checks are then copied onto every successful result
        // with the same ServerId.
        foreach (var confirmed in checkedResults.Where(r => r.Success)
            .GroupBy(r => r.Node.ServerId + ":" + r.Node.CertificateSha256))
        {
            var enriched = await scoped.EnrichNetworkAsync(
                ServerTopology.MergeConfirmed(confirmed).Single(), ct);
            for (var i = 0; i < checkedResults.Count; i++)
                if (checkedResults[i].Success && checkedResults[i].Node.ServerId == enriched.ServerId)
                    checkedResults[i] = checkedResults[i] with
                    {
                        Node = checkedResults[i].Node with
                        {
                            NetworkInventory = enriched.NetworkInventory,
                            EndpointChecks = enriched.EndpointChecks
                        }
                    };
        }
        return checkedResults;
    }

    /// <summary>Checks every enabled endpoint so network changes are reported before local IP edits.</summary>
    public async Task<ServerNode> EnrichNetworkAsync(ServerNode node, CancellationToken ct)
    {
        var checks = new List<EndpointCheck>();
        // Each allowed address is probed alone, so a per-host success or failure is recorded with
        // a timestamp instead of stopping at the first working endpoint.
        foreach (var endpoint in node.Addresses.Where(a => a.Allowed))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var identity = await SendNodeAsync(
                    node with { Addresses = new List<ConnectionAddress> { endpoint } },
                    new WireRequest("identity"), ct);
                checks.Add(new EndpointCheck(endpoint.Host, true, identity.Node.ServerId,
                    identity.Node.CertificateSha256, DateTimeOffset.UtcNow, "endpoint 신원 확인"));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // A failed probe records the node's stored identity, or empty strings when none is
                // known yet.
                checks.Add(new EndpointCheck(endpoint.Host, false,
                    node.ServerId ?? "", node.CertificateSha256 ?? "",
                    DateTimeOffset.UtcNow, ex.Message));
            }
        }
        NetworkInventory inventory;
        try
        {
            var response = await SendNodeAsync(node, new WireRequest("network-inventory"), ct);
            inventory = response.Response.NetworkInventory
                ?? throw new IOException("네트워크 보고 미지원");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return node with { NetworkInventory = null, EndpointChecks = checks }; }
        // Validation runs outside the try, so its exceptions reach the caller instead of becoming
        // a null inventory.
        ServerNetworkInventory.Validate(inventory, node);
        return node with { NetworkInventory = inventory, EndpointChecks = checks };
    }

    /// <summary>Verifies only one representative server address.</summary>
    public async Task<ServerResult> VerifyNodeAsync(ServerNode node, CancellationToken ct)
    {
        // Only allowed hosts may be approved on first contact. With none, verification fails
        // without touching the network.
        var selected = node.Addresses.Where(a => a.Allowed).Select(a => a.Host)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (selected.Count == 0) return new ServerResult(node.Key, false,
            "사용할 대표 서버 주소가 없습니다.", null, node);
        var scoped = new LocalClient(transport, managementPassword, (host, _) => selected.Contains(host));
        try
        {
            var identified = await scoped.SendNodeAsync(node, new WireRequest("identity"), ct);
            // Login uses the identified node, so its freshly reported ServerId and fingerprint are
            // pinned for the login connection.
            await scoped.SendNodeAsync(identified.Node, new WireRequest("login"), ct);
            var enriched = await scoped.EnrichNetworkAsync(identified.Node, ct);
            return new ServerResult(enriched.Key, true, "대표 서버 연결·인증 완료",
                null, enriched, identified.Endpoint);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return new ServerResult(node.Key, false, ex.Message, null, node); }
    }

    /// <summary>
    /// Goes through SendNodeAsync, so the request is checked against the primary's ServerId and
    /// gets the 95 s register-roster deadline.
    /// </summary>
    public async Task<WireResponse> RegisterRosterViaPrimaryAsync(
        ServerNode primary, NetworkSettings proposed, CancellationToken ct)
        => (await SendNodeAsync(primary, new WireRequest("register-roster", Network: proposed), ct)).Response;

    public async Task<List<ServerResult>> ReadAllAsync(
        NetworkSettings config, string? utility, CancellationToken ct)
    {
        config.Validate();
        // Each target reads its snapshot independently. A result keeps the configured node rather
        // than the identified copy and records which endpoint answered.
        return (await Task.WhenAll(config.Targets.Select(async server =>
        {
            try
            {
                var result = await SendNodeAsync(server, new WireRequest("snapshot", utility), ct);
                return new ServerResult(server.Key, true, $"{server.Name} · 설정 조회 완료 · {result.Endpoint}",
                    result.Response.Snapshot, server, result.Endpoint);
            }
            catch (Exception ex) { return new ServerResult(server.Key, false, $"{server.Name} · {ex.Message}", null, server); }
        }))).ToList();
    }

    /// <summary>Sends the administrator-approved roster.</summary>
    public async Task<List<ServerResult>> ShareRosterAsync(
        NetworkSettings config, IProgress<ServerResult>? progress, CancellationToken ct)
    {
        config.Validate();
        return (await Task.WhenAll(config.Targets.Select(async node =>
        {
            ServerResult result;
            try
            {
                progress?.Report(new ServerResult(node.Key, false,
                    $"{node.Name} · 서버 목록 조회/저장 중…", null, node));
                // The roster is read first so the save can carry the hash just returned by this
                // server.
                var baseline = await SendNodeAsync(node, new WireRequest("roster"), ct);
                var ack = await SendNodeAsync(node, new WireRequest(
                        "save-roster", Hash: baseline.Response.Hash, Network: config), ct);
                // A save is counted as done only when the reply includes the stored roster.
                if (ack.Response.Network == null) throw new IOException("서버 목록 저장 확인 응답 없음");
                result = new ServerResult(node.Key, true,
                    $"{node.Name} · 서버 목록 저장 완료", null, node);
            }
            catch (Exception ex)
            {
                result = new ServerResult(node.Key, false,
                    $"{node.Name} · 서버 목록 저장 실패: {ex.Message}", null, node);
            }
            progress?.Report(result);
            return result;
        }))).ToList();
    }

    public async Task<List<ServerResult>> ApplyAllAsync(
        NetworkSettings config, string utility, List<SettingFile> files,
        IEnumerable<ServerResult> baselines, IProgress<ServerResult>? progress,
        CancellationToken ct, ApplyOutbox? outbox = null)
    {
        config.Validate();
        // Baselines are matched to targets by key ignoring case. Duplicate keys throw here, before
        // any server is contacted.
        var before = baselines.ToDictionary(x => x.Server, StringComparer.OrdinalIgnoreCase);
        return (await Task.WhenAll(config.Targets.Select(async server =>
        {
            ServerResult result;
            try
            {
                // Applying requires a successful snapshot of this server from the earlier read.
                if (!before.TryGetValue(server.Key, out var baseline) || !baseline.Success || baseline.Snapshot is null)
                    throw new InvalidOperationException("서버 설정 조회가 필요합니다. 연결 후 재시도하세요.");
                // Maps each normalized path to its baseline SHA-256, or null when the file is
                // absent from the baseline. Two files that normalize to the same path throw, and
                // this server's result becomes a failure.
                var expectedFiles = files.ToDictionary(
                    f => SettingsStore.Normalize(f.Path),
                    f => baseline.Snapshot.Files.FirstOrDefault(
                        b => b.Path.Equals(f.Path, StringComparison.OrdinalIgnoreCase))?.Sha256,
                    StringComparer.OrdinalIgnoreCase);
                // Each server gets its own hex GUID, so one batch produces a distinct apply ID per
                // target.
                var apply = new ApplyRequest(Guid.NewGuid().ToString("N"), utility, files,
                    expectedFiles);
                // Save intent before the longest network operation, so reconciliation can identify it.
                var pending = new ApplyOutbox.Pending(server.Addresses[0].Address, apply, server);
                outbox?.Put(pending);
                progress?.Report(new ServerResult(server.Key, false, "전송 및 저장 확인 중…", null, server));
                var delivered = await SendNodeAsync(
                    server, new WireRequest("apply", utility, apply), ct);
                // Only a "saved" status counts. On any failure the pending entry stays in the
                // outbox, because Complete is skipped.
                if (delivered.Response.Result?.Status != "saved")
                    throw new IOException("서버 저장 확인 응답이 없습니다.");
                outbox?.Complete(pending);
                result = new ServerResult(server.Key, true,
                    $"{server.Name} · 서버 저장 완료 · {delivered.Endpoint}", null, server, delivered.Endpoint);
            }
            catch (Exception ex)
            {
                result = new ServerResult(server.Key, false, ex.Message, null, server);
            }
            progress?.Report(result);
            return result;
        }))).ToList();
    }
}
