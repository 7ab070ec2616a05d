/*
 * Runs a TLS-protected TCP listener for LAN peers and answers each connection in one of two ways:
 * as an HTTP relay when the first four bytes are "GET ", or as a framed request/response exchange
 * chosen by the request's Action string. RunAsync loads the server certificate, may start a
 * ServerSync loop, and then accepts clients, starting a HandleAsync task for each one. HandleAsync
 * completes the TLS handshake, may answer an identity handshake, and applies source,
 * configuration, target-id, password or signature checks before running the action and writing a
 * single WireResponse. The certificate field that RunAsync sets is shared by Identity(), the TLS
 * handshake and the request-signing callbacks, so it must be loaded before any connection is
 * served. Failures inside an action go back to the client as a failed response, while failures
 * outside an action are only logged.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace TorvaRix.EtcEngine;

public sealed class LocalServer
{
    private SettingsStore store; private int port; private Action<string> log; private IPAddress? bindAddress; private Func<PeerIdentity?>? identify;
    private StoreSecurity? security;
    private string? etcRoot; private Func<string,string,string,long,int,PeerPackage?>? packageProvider;
    private Func<PeerIdentity,CancellationToken,Task<NetworkInventory>>? networkInventoryProvider;
    private RelayPeerProvider? relayProvider; private Func<RelayPeerProvider?>? relayProviderSource;
    private readonly UtilityInstallService? utilityInstallations;
    /// <summary>
    /// clients caps concurrent connection handlers at 512: the accept loop takes a slot and
    /// HandleAsync's finally returns it, and shutdown waits until CurrentCount is back at 512.
    /// packageClients allows two bulk transfers (utility-file, agent-package) across all
    /// connections, and because it is taken with WaitAsync(0), a third caller gets an IOException
    /// immediately instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim clients = new(512); private readonly SemaphoreSlim packageClients = new(2);
    public LocalServer(SettingsStore store,int port,Action<string> log,IPAddress? bindAddress=null,Func<PeerIdentity?>? identify=null,StoreSecurity? security=null,string?etcRoot=null,Func<string,string,string,long,int,PeerPackage?>? packageProvider=null,UtilityInstallService? installationService=null,
        Func<PeerIdentity,CancellationToken,Task<NetworkInventory>>? networkInventoryProvider=null,RelayPeerProvider?relayProvider=null,Func<RelayPeerProvider?>?relayProviderSource=null)
    {
        this.store=store;this.port=port;this.log=log;this.bindAddress=bindAddress;this.identify=identify;this.security=security;this.etcRoot=etcRoot;
        this.packageProvider=packageProvider;this.networkInventoryProvider=networkInventoryProvider;this.relayProvider=relayProvider;this.relayProviderSource=relayProviderSource;
        // An injected install service wins; otherwise one is built only when etcRoot is known, and
        // with neither, utility actions fail with an IOException.
        utilityInstallations=installationService??(etcRoot==null?null:new UtilityInstallService(etcRoot,null,null,null));
    }
    private X509Certificate2? certificate;
    private ServerSync? sync;
    /// <summary>
    /// Returns null when there is no identify callback or it yields null; otherwise returns a copy
    /// whose CertificateSha256 is the fingerprint of the certificate loaded by RunAsync.
    /// </summary>
    private PeerIdentity? Identity()
    {
        var identity=identify?.Invoke();
        return identity==null?null:identity with {CertificateSha256=LocalTls.Fingerprint(certificate)};
    }
    public async Task RunAsync(CancellationToken stop)
    {
        if(security==null)throw new InvalidOperationException("매장 관리 인증 구성이 필요합니다.");
        // allowCreate:false means the certificate must already exist in the transport directory;
        // it is disposed when RunAsync returns, which comes after the finally block has waited for
        // every handler to finish.
        using var serverCertificate=LocalTls.LoadOrCreate(security.TransportDirectory,allowCreate:false);
        certificate=serverCertificate;
        // The linked source lets shutdown stop the sync loop in finally even when the accept loop
        // exits through an exception rather than through stop.
        using var syncStop=CancellationTokenSource.CreateLinkedTokenSource(stop);
        // Sync starts only when both etcRoot and an identity are available; its outgoing requests
        // are signed with this server's certificate, and its state lives in a "sync" folder under
        // the transport directory.
        if(etcRoot!=null&&Identity() is {} syncIdentity)
            sync=new ServerSync(etcRoot,Path.Combine(security.TransportDirectory,"sync"),syncIdentity.ServerId,store,new LocalClient(signRequest:request=>PeerSigning.Sign(request,certificate)),log,null);
        var listener=new TcpListener(bindAddress??IPAddress.Any,port);listener.Start();log($"LAN_LISTEN port={port}");
        var syncTask=sync?.RunAsync(syncStop.Token)??Task.CompletedTask;
        try
        {
            while(!stop.IsCancellationRequested)
            {
                // Cancelling stop makes the accept call throw, which leaves the loop through
                // finally; NoDelay keeps small frames from being held back.
                var tcp=await listener.AcceptTcpClientAsync(stop);tcp.NoDelay=true;
                // WaitAsync(0) never waits, so once 512 handlers are active, a new connection is
                // closed at once instead of queued.
                if(!await clients.WaitAsync(0,stop)){tcp.Dispose();continue;}
                // Not awaited: HandleAsync catches its own exceptions and always releases the slot
                // taken above.
                _=HandleAsync(tcp,stop);
            }
        }
        finally{listener.Stop();syncStop.Cancel();await syncTask;while(clients.CurrentCount<512)await Task.Delay(25);}
    }
    private async Task HandleAsync(TcpClient tcp,CancellationToken stop)
    {
        using(tcp){using var timeout=CancellationTokenSource.CreateLinkedTokenSource(stop);
        // Each connection gets 40 seconds overall; agent-package and register-roster later call
        // CancelAfter again, which restarts the budget at 90 seconds from that point.
        timeout.CancelAfter(TimeSpan.FromSeconds(40));
        try
        {
            // The remote IP string serves as the actor name in logs and password checks.
            var remote=((IPEndPoint)tcp.Client.RemoteEndPoint!).Address;var actor=remote.ToString();
            using var raw=tcp.GetStream();using var secure=new SslStream(raw,leaveInnerStreamOpen:false);
            // The handshake has its own 8-second limit, and client certificates are not requested,
            // so peers prove themselves through passwords or request signatures checked later.
            await secure.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate=certificate,
                ClientCertificateRequired=false,
                EnabledSslProtocols=SslProtocols.Tls12|SslProtocols.Tls13
            },timeout.Token).WaitAsync(TimeSpan.FromSeconds(8),timeout.Token);
            if(!secure.IsAuthenticated||!secure.IsEncrypted||!secure.IsSigned)
                throw new UnauthorizedAccessException("암호화된 서버 연결이 필요합니다.");
            // Exactly four bytes are read to tell the protocols apart, and they are handed on as a
            // prefix so neither handler loses them.
            var first=new byte[4];await secure.ReadExactlyAsync(first.AsMemory(),timeout.Token);
            if(first.AsSpan().SequenceEqual("GET "u8))
            {
                // A fixed relay provider is preferred, then one obtained from the source for this
                // connection; the relay owns the rest of the stream, so no WireResponse is
                // written.
                var relay=relayProvider??relayProviderSource?.Invoke()??throw new UnauthorizedAccessException("ordered-relay-disabled");
                await relay.HandleHttpAsync(secure,first,timeout.Token);log($"LAN_RELAY actor={actor}");return;
            }
            var request=await Frame.ReadAsync<WireRequest>(secure,timeout.Token,prefix:first);
            // When Continue is set, the server sends its identity and then reads a second request
            // on the same connection; if there is no identity it replies with a failure and
            // closes. An "identity" request without Continue falls through to the switch as a
            // one-shot reply.
            if(request.Action=="identity"&&request.Continue)
            {
                var verified=Identity();
                await Frame.WriteAsync(secure,new WireResponse(verified!=null,verified==null?"서버 식별 업그레이드 필요":null,null,null,null,verified),timeout.Token);
                if(verified==null)return;
                request=await Frame.ReadAsync<WireRequest>(secure,timeout.Token);
            }
            WireResponse response;
            // Any exception from here on becomes WireResponse(false, message), which is still
            // written to the client.
            try
            {
            var self=Identity();
            // Once security is configured, the source address is checked for every action,
            // including those that need no password.
            if(security.Configured)security.VerifySource(remote);
            // Before a password exists, only identity, inventory and join-roster are served.
            if(!security.Configured&&request.Action is not("identity" or "inventory" or "join-roster"))
                throw new UnauthorizedAccessException("이 서버에서 관리 비밀번호를 먼저 설정하세요.");
            // A null TargetServerId skips this check; a non-null one must equal this server's id,
            // so it is rejected whenever this server has no identity.
            if(request.TargetServerId is not null&&request.TargetServerId!=self?.ServerId)
                throw new InvalidOperationException("서버 ID 불일치: 저장/수신을 거절했습니다.");
            // These actions need the management password. image-stage counts only when it carries
            // no Proof, because a proof is verified by peer signature below instead. Actions
            // outside this list and without a signature check, such as image-get, inventory and
            // receive, are served without a password.
            bool management=(request.Action=="image-stage"&&request.Proof is null)||request.Action is "login" or "apply" or "snapshot" or "roster" or "save-roster" or "register-roster" or "change-password"
                or "utility-prepare" or "publish" or "publish-status" or "publish-cancel" or "utility-install-status" or "utility-file" or "network-inventory";
            if(management)
            {
                if(security==null)throw new UnauthorizedAccessException("매장 관리 인증 구성이 필요합니다.");
                security.Verify(request.Authorization?.Value,actor,remote);
            }
            if(request.Action=="image-stage"&&request.Proof is not null)
                PeerSigning.Verify(request,NetworkSettings.Load(etcRoot!),self?.ServerId??"");
            switch(request.Action)
            {
                case "utility-prepare":
                    // The job receives the server-wide stop token rather than the connection
                    // timeout, so an install keeps running after this connection closes.
                    response=new(true,null,null,null,null,null,null,null,null,null,null,(utilityInstallations?? throw new IOException("설치 지원 코어가 필요합니다.")).Start(request.Utility??"",stop));
                    break;
                case "utility-install-status":
                    response=new(true,null,null,null,null,null,null,null,null,null,null,(utilityInstallations?? throw new IOException("설치 지원 코어가 필요합니다.")).Status(request.InstallJobId??"",request.Utility??""));
                    break;
                case "utility-file":
                    // Chunk reads by job, file, hash, offset and length share the two-slot
                    // transfer limit with agent-package.
                    if(!await packageClients.WaitAsync(0,timeout.Token))throw new IOException("서버 설치 전송이 사용 중입니다. 잠시 후 재시도하세요.");
                    try{response=new(true,null,null,null,null,null,null,null,null,
                        (utilityInstallations?? throw new IOException("설치 지원 코어가 필요합니다.")).Read(request.InstallJobId??"",request.Utility??"",request.PackageFile??"",request.Hash??"",request.PackageOffset,request.PackageLength));}
                    finally{packageClients.Release();}
                    break;
                case "image-stage":
                    response=new(true,null,null,null,null,null,null,null,null,null,ImageAssets.Stage(etcRoot!,request.Image??throw new IOException("이미지 조각 없음")));
                    break;
                case "image-get":
                    response=new(true,null,null,null,null,null,null,null,null,null,ImageAssets.Read(etcRoot!,request.Image??throw new IOException("이미지 요청 없음")));
                    break;
                case "publish":
                    // The publish request waits for the sync queue only within this connection's
                    // timeout.
                    var report=await (sync??throw new InvalidOperationException("동기화 코어 설정 필요")).EnqueueAsync(request.Apply??throw new InvalidOperationException("저장 내용 없음"),request.Hash,timeout.Token);
                    response=new(true,null,null,null,null,null,null,report);
                    break;
                case "publish-status":
                    // A null Hash asks for overall sync status, and a Hash asks for that job's
                    // status with its utility; without sync, the reply is a success carrying null.
                    var status=sync==null?null:request.Hash==null?await sync.StatusAsync(timeout.Token):await sync.StatusAsync(request.Hash,request.Utility,timeout.Token);
                    response=new(true,null,null,null,null,null,null,status);
                    break;
                case "publish-cancel":
                    var cancelled=sync==null?null:await sync.CancelAsync(request.Hash,timeout.Token);
                    response=new(true,null,null,null,null,null,null,cancelled);
                    break;
                // A replica pushed by a peer needs no password: its signature must verify against
                // the local roster and this server's id before the store applies it.
                case "sync-apply":
                    {var signedRequest=request;var roster=NetworkSettings.Load(etcRoot??throw new InvalidOperationException("서버 목록 없음"));
                    var serverId=self?.ServerId??throw new InvalidOperationException("서버 ID 없음");
                    PeerSigning.Verify(signedRequest,roster,serverId);
                    var replicated=await ServerSync.ApplyReplicaAsync(store,request.Apply??throw new InvalidOperationException("동기화 내용 없음"),timeout.Token);
                    response=new(true,null,null,replicated,null,null,null,null);break;}
                case "agent-package":
                    // The timeout restarts at 90 seconds, and the peer's package request must pass
                    // VerifyPackageRequest before a transfer slot is taken.
                    timeout.CancelAfter(TimeSpan.FromSeconds(90));var packageRequest=request;
                    var packageNetwork=NetworkSettings.Load(etcRoot??throw new InvalidOperationException("서버 목록 없음"));
                    var packageSelf=self?.ServerId?? throw new InvalidOperationException("서버 ID 없음");
                    PeerSigning.VerifyPackageRequest(packageRequest,packageNetwork,packageSelf);
                    if(!await packageClients.WaitAsync(0,timeout.Token))throw new IOException("내부망 업데이트 전송이 사용 중입니다. 잠시 후 다시 시도하세요.");
                    try{
                        // The provider returns the chunk at the requested offset and length, or
                        // null, which becomes FileNotFoundException.
                        var package=(packageProvider??throw new InvalidOperationException("내부망 업데이트 공유를 지원하지 않는 Agent입니다."))(request.Utility!,request.PackageVersion!,request.Hash!,request.PackageOffset,request.PackageLength)
                            ?? throw new FileNotFoundException("요청한 업데이트 파일이 이 서버에 없습니다.");
                        log($"LAN_PACKAGE_SENT kind={package.Kind} version={package.Version} offset={package.Offset} chunk={package.Content.Length} total={package.Size} actor={actor}");
                        response=new(true,null,null,null,null,null,null,null,null,package);
                    }
                    finally{packageClients.Release();}
                    break;
                case "network-inventory":
                    // The default collector is used unless a provider was injected, and the result
                    // is validated against a node built from this server's own id, name and
                    // certificate fingerprint before it is returned.
                    var collectionIdentity=Identity()??throw new IOException("서버 신원 없음");
                    var collected=networkInventoryProvider==null
                        ?await ServerNetworkInventory.CollectAsync(collectionIdentity,ct:timeout.Token)
                        :await networkInventoryProvider(collectionIdentity,timeout.Token);
                    var inventory=collected;
                    ServerNetworkInventory.Validate(inventory,new ServerNode(collectionIdentity.ServerId,collectionIdentity.Name,new(),null,collectionIdentity.CertificateSha256));
                    response=new(true,null,null,null,null,null,null,null,null,null,null,null,inventory);
                    break;
                case "login":
                    // The password was already verified in the management check, so this reply
                    // only confirms it.
                    response=new(true,null,null,null,null,null,null,null);
                    break;
                case "roster":
                    var loaded=NetworkSettings.Load(etcRoot??throw new InvalidOperationException("서버 목록 경로 없음"));
                    // SourceHash goes back to the client, which must return it as Hash on
                    // save-roster.
                    response=new(true,null,null,null,loaded.SourceHash,null,loaded,null);
                    break;
                case "save-roster":
                    // Roster changes are refused while a sync job is pending.
                    if(sync!=null&&(await sync.StatusAsync(timeout.Token))is {State:"pending"})
                        throw new InvalidOperationException("동기화 대기 작업이 있어 서버 목록을 변경할 수 없습니다.");
                    var next=request.Network??throw new InvalidOperationException("서버 목록 없음");
                    next.Validate();
                    // Every target needs a ServerId and this server must be among them, so with no
                    // identity of its own the save always fails.
                    if(next.Targets.Any(n=>n.ServerId==null)||!next.Targets.Any(n=>n.ServerId==self?.ServerId))
                        throw new InvalidOperationException("확인된 서버 목록에 이 서버가 포함되어야 합니다.");
                    var current=NetworkSettings.Load(etcRoot??throw new InvalidOperationException("서버 목록 경로 없음"));
                    // Acts as an optimistic lock: a client that read hash A is rejected once
                    // someone else's save has moved the file to hash B.
                    if(current.SourceHash!=request.Hash)throw new InvalidOperationException("서버 목록이 변경되었습니다. 다시 조회하세요.");
                    // Only the node list is replaced, and the other settings in the current file
                    // are kept.
                    current.Nodes=next.Targets;
                    current.Save(etcRoot);
                    response=new(true,null,null,null,current.SourceHash,null,current,null);
                    break;
                case "join-roster":
                    // First-time enrollment only: the request must pass VerifyEnrollment for this
                    // remote address, and its password becomes this server's password.
                    if(security.Configured)throw new InvalidOperationException("이미 관리 비밀번호가 설정된 서버입니다.");
                    PeerSigning.VerifyEnrollment(request,self??throw new InvalidOperationException("서버 신원 없음"),remote);
                    var enrolled=request.Network??throw new InvalidOperationException("최초 서버 등록 목록 없음");
                    var prefixes=(self?.Addresses??[])
                        .Where(n=>n.PrefixLength is>=8 and<=32&&!n.Address.StartsWith("169.254.")
                            &&IPAddress.TryParse(n.Address,out var ip)&&!IPAddress.IsLoopback(ip))
                        .Select(n=>$"{n.Address}/{n.PrefixLength}").Distinct().ToList();
                    security.Initialize(request.Authorization!.Value,prefixes);
                    var local=NetworkSettings.Load(etcRoot??throw new InvalidOperationException("서버 목록 경로 없음"));
                    local.Nodes=enrolled.Targets;local.LocalSettingsEnabled=true;local.Save(etcRoot);
                    response=new(true,null,null,null,local.SourceHash,null,local);
                    break;
                case "register-roster":
                    // This server registers peers as coordinator, under the same pending-sync
                    // guard and with the budget raised to 90 seconds.
                    if(sync!=null&&(await sync.StatusAsync(timeout.Token))is {State:"pending"})
                        throw new InvalidOperationException("동기화 대기 작업이 있어 서버 목록을 변경할 수 없습니다.");
                    timeout.CancelAfter(TimeSpan.FromSeconds(90));
                    var desired=request.Network??throw new InvalidOperationException("서버 등록 목록 없음");
                    // Only hosts of addresses marked Allowed, compared case-insensitively, may be
                    // trusted on first connection; outgoing calls carry the management password
                    // and an enrollment signature made with this server's certificate.
                    var selectedHosts=desired.Targets.SelectMany(n=>n.Addresses).Where(a=>a.Allowed)
                        .Select(a=>a.Host).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var peers=new LocalClient(approveFirstConnection:(host,_)=>selectedHosts.Contains(host),
                        managementPassword:()=>request.Authorization!.Value,
                        signRequest:outgoing=>PeerSigning.SignEnrollment(outgoing,certificate));
                    var enrollment=await RosterRegistration.RegisterAsync(
                        etcRoot??throw new InvalidOperationException("서버 목록 경로 없음"),
                        self??throw new InvalidOperationException("대표 서버 신원 없음"),desired,
                        request.Authorization!.Value,timeout.Token,peers);
                    // A null Network means some peers were not confirmed; the reply is still a
                    // success, with a warning message and the per-peer Results.
                    response=new(true,enrollment.Network==null?"대표 서버가 일부 보조 서버를 확인하지 못했습니다.":null,
                        null,null,null,null,enrollment.Network,null,enrollment.Results);
                    break;
                case "change-password":
                    // The current password comes from Authorization, and a missing new password is
                    // passed as an empty string.
                    security.Change(request.Authorization!.Value,request.NewPassword?.Value??"",actor,remote);
                    response=new(true,null,null,null,null,null,null,null);
                    break;
                case "identity":
                    response=new(true,null,null,null,null,self??throw new InvalidOperationException("서버 식별 지원 버전으로 업데이트하세요."));
                    break;
                case "snapshot":
                    // With no Utility named, the whole store ("all") is read, and
                    // ImageAssets.Compatible adapts the result to the client's ImageProtocol.
                    var stored=await store.ReadAsync(request.Utility??"all",timeout.Token);
                    response=new(true,null,ImageAssets.Compatible(etcRoot,stored,request.ImageProtocol),null);
                    break;
                case "inventory":
                    response=new(true,null,store.Inventory(),null);
                    break;
                case "receive":
                    var snapshot=await store.ReceiveAsync(request.Hash,timeout.Token);
                    // 조건부 확인은 이미 같은 내용인 서버에 이미지 바이트와 확장 복사 비용을 지불하지 않게 합니다.
                    if(request.Hash==snapshot.Hash)response=new(true,null,null,null,snapshot.Hash);
                    else response=new(true,null,ImageAssets.Compatible(etcRoot,snapshot,request.ImageProtocol),null,snapshot.Hash);
                    break;
                case "apply":
                    // The apply result's request id and status are logged with the actor.
                    var applied=await store.ApplyAsync(request.Apply??throw new InvalidOperationException("저장 요청 없음"),timeout.Token);
                    log($"LAN_APPLY actor={actor} request={applied.RequestId} status={applied.Status}");
                    response=new(true,null,null,applied);
                    break;
                default:throw new InvalidOperationException("지원하지 않는 내부망 명령");
            }
            // Every successful reply is stamped with this server's identity, which may be null.
            response=response with{Identity=self};
            // Success is logged only for management actions, while rejections are logged for every
            // action with the exception type name; the message itself goes only to the client.
            if(management)log($"LAN_MANAGEMENT action={request.Action} actor={actor} status=success");
            }
            catch(Exception error)
            {log("LAN_REQUEST_REJECTED action="+request.Action+" type="+error.GetType().Name);response=new(false,error.Message);}
            // One response is written per connection, or two after an identity handshake, and then
            // the connection is closed.
            await Frame.WriteAsync(secure,response,timeout.Token);
        }
        catch(Exception error){log("LAN_ERROR "+error.Message);}
        finally{clients.Release();}
        }
    }
}

/// <summary>
/// IOException subtype that only passes its message to the base constructor.
/// </summary>
public sealed class RemoteRequestException : IOException
{public RemoteRequestException(string message):base(message) {}}
