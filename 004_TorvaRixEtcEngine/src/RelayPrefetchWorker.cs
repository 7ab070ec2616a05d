/*
 * Keeps local copies of relay package blocks for the relay sessions this node belongs to, and lets
 * a verified copy be adopted as an install file. Each tick refreshes signed membership records,
 * restores sessions already on disk, seeds or fetches bootstrap blocks, reports progress, and
 * pulls one missing block for one polled envelope. Per-session state moves from the cold
 * dictionary (restore under way) to the work dictionary (live), where revision floors, report
 * sequence numbers and a quarantine flag are kept in memory and mirrored to files under root. The
 * tick semaphore serializes ticks with adoption, memberGate serializes membership refreshes, and
 * each session's Reporting semaphore serializes its reports.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using VELVEVIO.Shared.Updates;
using VELVEVIO.Shared.Updates.Blocks;
using TorvaRix.EtcEngine;
namespace TorvaRix.EtcEngine;
public sealed class RelayPrefetchWorker:IDisposable{
 /// <summary>
 /// routePolicy is never null after construction; when none is passed it rejects every envelope, so
 /// bootstrap, polled and status paths all throw until a policy is supplied. bootstrapCursor and
 /// restoreCursor hold the last session id handled, for the round-robin batches in TickAsync and
 /// WarmActiveCachesAsync.
 /// </summary>
 readonly IRelayControlPlane control;readonly UtilityTransferTrust trust;readonly RelayNode local;readonly X509Certificate2 certificate;readonly string root;readonly bool allowApprovedStores;readonly Func<SocketsHttpHandler>? sockets;readonly Uri? centralOrigin;readonly Func<VerifiedRelayBootstrap,CancellationToken,Task<string?>>? bootstrapSource;readonly Func<VerifiedRelayBootstrap,int,CancellationToken,Task<byte[]>>? bootstrapBlock;readonly Func<RelayEnvelope,bool> routePolicy;string? bootstrapCursor,restoreCursor;
 /// <summary>
 /// Built in the constructor with a source-side CurrentAsync check and SameLocal; GetWork registers
 /// each session's block store with it.
 /// </summary>
 public RelayPeerProvider Provider{get;}
 /// <summary>
 /// Live state for one session. Revision is the highest state revision accepted so far and acts as
 /// a floor; Sequence is the last report sequence number used; Pending is a report written to disk
 /// but not yet acknowledged; Reporting allows one ReportAsync at a time per session.
 /// </summary>
 sealed class Work{public VerifiedRelay Relay;public readonly RelayDurableBlocks Blocks;public readonly string Directory;public bool Failed;public long Revision,Sequence;public RelaySourceReport? Pending;public readonly SemaphoreSlim Reporting;public Work(VerifiedRelay relay,RelayDurableBlocks blocks,string directory){Relay=relay;Blocks=blocks;Directory=directory;Reporting=new(1,1);}}
 /// <summary>
 /// All dictionaries are keyed by relay session id with ordinal comparison. restorePending maps a
 /// session to the exception type name of its last failed restore, which RunAsync logs each tick.
 /// </summary>
 readonly ConcurrentDictionary<string,ColdWork> cold=new(StringComparer.Ordinal);readonly ConcurrentDictionary<string,Work> work=new(StringComparer.Ordinal);readonly SemaphoreSlim tick=new(1,1);readonly ConcurrentDictionary<string,VerifiedRelayMember> members=new(StringComparer.Ordinal);readonly SemaphoreSlim memberGate=new(1,1);readonly ConcurrentDictionary<string,string> restorePending=new(StringComparer.Ordinal);
 /// <summary>
 /// A session whose blocks are being verified from disk before it is promoted into the work
 /// dictionary.
 /// </summary>
 sealed record ColdWork(VerifiedRelay Relay,RelayNode Node,RelayDurableBlocks Blocks);
 /// <summary>
 /// Only assigns fields and builds Provider; no disk or network access happens here.
 /// </summary>
 public RelayPrefetchWorker(IRelayControlPlane control,UtilityTransferTrust trust,RelayNode local,X509Certificate2 certificate,string root,bool allowApprovedStores=false,Func<SocketsHttpHandler>? sockets=null,Uri? centralOrigin=null,Func<VerifiedRelayBootstrap,CancellationToken,Task<string?>>? bootstrapSource=null,Func<VerifiedRelayBootstrap,int,CancellationToken,Task<byte[]>>? bootstrapBlock=null,Func<RelayEnvelope,bool>? routePolicy=null)
 {this.control=control;this.trust=trust;this.local=local;this.certificate=certificate;this.root=root;this.allowApprovedStores=allowApprovedStores;this.sockets=sockets;this.centralOrigin=centralOrigin;this.bootstrapSource=bootstrapSource;this.bootstrapBlock=bootstrapBlock;this.routePolicy=routePolicy??(_=>false);Provider=new(trust,(v,ct)=>CurrentAsync(v,true,ct),SameLocal);}
 /// <summary>
 /// The revision floors are copied before discovery, so a member that comes back below what this
 /// worker already holds is rejected. LoadMember runs first so a record persisted before a restart
 /// is still compared. Immutable fields (node, manifest, scope, file, session expiry, approval,
 /// node order) must not change, the revision must not drop, and a revoked member must stay
 /// revoked. When no live work exists, revision.json on disk gives the floor instead.
 /// </summary>
 public async Task RefreshMembershipAsync(CancellationToken ct){await memberGate.WaitAsync(ct);try{var requestedFloors=work.ToDictionary(p=>p.Key,p=>p.Value.Revision,StringComparer.Ordinal);var discovery=await control.DiscoverMembersAsync(ct);if(discovery==null)return;if(discovery.Length>64)throw new InvalidDataException("relay-member-limit");foreach(var item in discovery){ct.ThrowIfCancellationRequested();var verified=OrderedRelayContract.VerifyMember(item,trust,DateTimeOffset.UtcNow);var member=verified.Member;if(requestedFloors.TryGetValue(member.RelaySessionId,out var floor)&&member.StateRevision<floor)throw new UnauthorizedAccessException("relay-member-revision-regression");if(!SameLocal(member.OwnNode)||(member.Scope=="approved-stores"&&!allowApprovedStores))throw new UnauthorizedAccessException("relay-member-local-binding");LoadMember(member.RelaySessionId);if(members.TryGetValue(member.RelaySessionId,out var prior)&&(member.StateRevision<prior.Member.StateRevision||member.OwnNode!=prior.Member.OwnNode||member.ManifestSha256!=prior.Member.ManifestSha256||member.Scope!=prior.Member.Scope||member.FileName!=prior.Member.FileName||member.SessionExpiresAt!=prior.Member.SessionExpiresAt||member.OwnApprovalReference!=prior.Member.OwnApprovalReference||!member.OrderedNodes.SequenceEqual(prior.Member.OrderedNodes)||(prior.Member.ControlState=="revoked"&&member.ControlState!="revoked")))throw new UnauthorizedAccessException("relay-member-regression");if(!work.TryGetValue(member.RelaySessionId,out var existingWork)||member.StateRevision>=existingWork.Revision||member.ControlState=="revoked"){if(!work.ContainsKey(member.RelaySessionId)){var durableRevision=Path.Combine(root,member.RelaySessionId,member.OwnNode.TransferAttemptId,"revision.json");if(File.Exists(durableRevision)&&member.StateRevision<OrderedRelayContract.ReadFile<long>(durableRevision,64))throw new UnauthorizedAccessException("relay-member-durable-revision-regression");}
// The record is stored only when it is new, not older than the live work revision, or revoked.
var directory=Path.Combine(root,"members");Directory.CreateDirectory(directory);
// The whole signed item is persisted rather than the decoded member, so LoadMember can check its
// signature again after a restart.
var persisted=JsonSerializer.SerializeToUtf8Bytes(item,OrderedRelayContract.Json);
// The fence copy is written before the member file, so IsBoundCommand sees the command as bound
// even if the second write never happens. A revoked member quarantines any live work with a marker
// file, which GetWork reads back as Failed.
var fence=CommandFenceDirectory(member.OwnNode.CommandId);Directory.CreateDirectory(fence);RelayPersistence.AtomicWrite(Path.Combine(fence,member.RelaySessionId+".json"),persisted);RelayPersistence.AtomicWrite(Path.Combine(directory,member.RelaySessionId+".json"),persisted);members[member.RelaySessionId]=verified;if(work.TryGetValue(member.RelaySessionId,out var sessionWork)){SaveRevisionAtLeast(sessionWork,member.StateRevision);if(member.ControlState=="revoked"){sessionWork.Failed=true;RelayPersistence.AtomicWrite(Path.Combine(sessionWork.Directory,"quarantined"),"member-revoked"u8.ToArray());}}}}
}finally{memberGate.Release();}}
 /// <summary>
 /// The fence directory name is a hash of the UTF-8 command id, so any command string gives one
 /// fixed-length path segment.
 /// </summary>
 string CommandFenceDirectory(string command)=>Path.Combine(root,"command-fences",OrderedRelayContract.Hash(System.Text.Encoding.UTF8.GetBytes(command)));
 /// <summary>
 /// A command counts as bound when a member in memory refers to it or when any fence file exists
 /// for it, which still holds after a restart before members are loaded.
 /// </summary>
 public bool IsBoundCommand(string command)=>members.Values.Any(v=>v.Member.OwnNode.CommandId==command)||Directory.Exists(CommandFenceDirectory(command))&&Directory.EnumerateFiles(CommandFenceDirectory(command),"*.json").Any();
 /// <summary>
 /// Decides whether an install for a command may go ahead, based on its relay members and the state
 /// of their prefetch.
 /// </summary>
 public bool MayStartInstall(string command){
// A command with no loaded members may start only when no fence file binds it either.
var commandMembers=members.Values.Where(v=>v.Member.OwnNode.CommandId==command).ToArray();if(commandMembers.Length==0)return!IsBoundCommand(command);
// A fence file naming a session that is not among the loaded members blocks the install.
var expected=commandMembers.Select(v=>v.Member.RelaySessionId).ToHashSet(StringComparer.Ordinal);var fenceDirectory=CommandFenceDirectory(command);if(Directory.Exists(fenceDirectory))foreach(var file in Directory.EnumerateFiles(fenceDirectory,"*.json"))if(!expected.Contains(Path.GetFileNameWithoutExtension(file)))return false;
// Every member must be active, report its prefetch as satisfied, and have neither its record nor
// its session expired. Where prefetch is required, local work must also exist, not be quarantined,
// have a verified whole hash, and hold the same manifest hash as the member.
return commandMembers.All(v=>{var m=v.Member;if(m.ControlState!="active"||!m.PrefetchSatisfied||DateTimeOffset.Parse(m.ExpiresAt)<=DateTimeOffset.UtcNow||DateTimeOffset.Parse(m.SessionExpiresAt)<=DateTimeOffset.UtcNow)return false;return!m.PrefetchRequired||work.TryGetValue(m.RelaySessionId,out var w)&&!w.Failed&&w.Blocks.WholeHashVerified&&w.Relay.Envelope.ManifestSha256==m.ManifestSha256;});}
 /// <summary>
 /// Restores one persisted member record into memory on demand; it does nothing when the session is
 /// already loaded or has no file.
 /// </summary>
 void LoadMember(string session){
if(members.ContainsKey(session))return;
// The record is verified at its own issuedAt time, not at the current time, so an older stored
// record still passes. It must bind to this node and to the session named in the file name; TryAdd
// leaves an entry that a concurrent refresh already placed.
var path=Path.Combine(root,"members",session+".json");if(!File.Exists(path))return;var persisted=OrderedRelayContract.ReadFile<RelaySignedEnvelope>(path,131072);using var payload=JsonDocument.Parse(Convert.FromBase64String(persisted.EnvelopeBytesBase64));var issued=DateTimeOffset.Parse(payload.RootElement.GetProperty("issuedAt").GetString()!);var verified=OrderedRelayContract.VerifyMember(persisted,trust,issued);if(!SameLocal(verified.Member.OwnNode)||verified.Member.RelaySessionId!=session)throw new UnauthorizedAccessException("relay-restored-member-latch");members.TryAdd(session,verified);
}
 /// <summary>
 /// Rebuilds live work for sessions that have durable data on disk, two sessions per call.
 /// </summary>
 async Task WarmActiveCachesAsync(CancellationToken stop){
// Cold entries whose member is revoked or whose session has expired are disposed first. Active
// unexpired sessions without live work are sorted, and the batch starts after restoreCursor and
// wraps around. Example: sessions a,b,c,d with cursor b give c,d and the cursor becomes d; the
// next call gives a,b.
foreach(var pending in cold){if(members.TryGetValue(pending.Key,out var member)&&(member.Member.ControlState=="revoked"||DateTimeOffset.Parse(member.Member.SessionExpiresAt)<=DateTimeOffset.UtcNow)&&cold.TryRemove(pending.Key,out var removed))removed.Blocks.Dispose();}var active=members.Values.Where(v=>v.Member.ControlState=="active"&&DateTimeOffset.Parse(v.Member.SessionExpiresAt)>DateTimeOffset.UtcNow&&!work.ContainsKey(v.Member.RelaySessionId)).OrderBy(v=>v.Member.RelaySessionId,StringComparer.Ordinal).ToArray();var batch=active.Where(v=>restoreCursor==null||StringComparer.Ordinal.Compare(v.Member.RelaySessionId,restoreCursor)>0).Concat(active.Where(v=>restoreCursor!=null&&StringComparer.Ordinal.Compare(v.Member.RelaySessionId,restoreCursor)<=0)).Take(2).ToArray();if(batch.Length>0)restoreCursor=batch[^1].Member.RelaySessionId;
// Each restore shares one 6-second budget linked to stop. A session is skipped when its attempt
// directory has no authority.json, which GetWork writes the first time a session is created.
using var budget=CancellationTokenSource.CreateLinkedTokenSource(stop);budget.CancelAfter(TimeSpan.FromSeconds(6));await Task.WhenAll(batch.Select(v=>Task.Run(async()=>{var member=v.Member;var attempt=Path.Combine(root,member.RelaySessionId,member.OwnNode.TransferAttemptId);var authorityPath=Path.Combine(attempt,"authority.json");if(!File.Exists(authorityPath))return;
// These flags let the timeout handler tell whether promotion into work was interrupted part way.
bool publishing=false,published=false;
try{budget.Token.ThrowIfCancellationRequested();var persisted=OrderedRelayContract.ReadFile<RelaySignedEnvelope>(authorityPath,131072);
var bytes=Convert.FromBase64String(persisted.EnvelopeBytesBase64);DateTimeOffset issued;RelayPrefetchWorker.Work installed;
// A payload that has a purpose property is treated as a bootstrap envelope and can only be checked
// when centralOrigin is set. Any other payload must name this node as recipient or source. Single
// throws unless this node appears exactly once in the order, and the stored envelope must match
// the member's session, node, manifest and order.
using(var payload=JsonDocument.Parse(bytes)){issued=DateTimeOffset.Parse(payload.RootElement.GetProperty("issuedAt").GetString()!);VerifiedRelay context;if(payload.RootElement.TryGetProperty("purpose",out _)){if(centralOrigin==null)return;var bootstrap=OrderedRelayContract.VerifyBootstrap(persisted,trust,centralOrigin,issued);context=BootstrapContext(bootstrap);}else{context=OrderedRelayContract.Verify(persisted,trust,issued);if(!SameLocal(context.Envelope.Recipient)&&!SameLocal(context.Envelope.Source))throw new UnauthorizedAccessException("relay-restored-member");}var own=context.Envelope.OrderedNodes.Single(SameLocal);if(member.RelaySessionId!=context.Envelope.RelaySessionId||member.OwnNode!=own||member.ManifestSha256!=context.Envelope.ManifestSha256||!member.OrderedNodes.SequenceEqual(context.Envelope.OrderedNodes))throw new UnauthorizedAccessException("relay-restored-directory-binding");
// GetOrAdd reuses a cold entry from an earlier tick, so verification moves forward 16 blocks per
// call across ticks and returns until it is complete. The member is checked again after the await
// because it may have been revoked or expired meanwhile.
var pending=cold.GetOrAdd(member.RelaySessionId,_=>new(context,own,new RelayDurableBlocks(attempt,context.Manifest,budget.Token,true)));await pending.Blocks.VerifyRestoreBatchAsync(16,budget.Token);if(!pending.Blocks.RestoreComplete)return;if(members.TryGetValue(member.RelaySessionId,out var latestMember)&&(latestMember.Member.ControlState!="active"||DateTimeOffset.Parse(latestMember.Member.SessionExpiresAt)<=DateTimeOffset.UtcNow)){if(cold.TryRemove(member.RelaySessionId,out var pulled))pulled.Blocks.Dispose();return;}
publishing=true;
// The verified blocks are handed to GetWork, so no fresh block store is created over the data
// already on disk. The member's revision then becomes the floor, and any logged restore failure is
// cleared.
installed=GetWork(pending.Relay,pending.Node,budget.Token,pending.Blocks);published=true;cold.TryRemove(member.RelaySessionId,out _);SaveRevisionAtLeast(installed,member.StateRevision);restorePending.TryRemove(member.RelaySessionId,out _);return;}
}catch(OperationCanceledException) when(!stop.IsCancellationRequested){if(publishing&&!published&&cold.TryRemove(member.RelaySessionId,out var interrupted))interrupted.Blocks.Dispose();}catch(IOException io){restorePending[member.RelaySessionId]=io.GetType().FullName!;if(!published&&cold.TryRemove(member.RelaySessionId,out var i))i.Blocks.Dispose();}catch(InvalidDataException ex){restorePending[member.RelaySessionId]=ex.GetType().FullName!;if(!published&&cold.TryRemove(member.RelaySessionId,out var bad))bad.Blocks.Dispose();RelayPersistence.AtomicWrite(Path.Combine(attempt,"quarantined"),"restore-integrity-failed"u8.ToArray());}},stop)));}
 /// <summary>
 /// Wraps a verified bootstrap in a relay context and seeds it from a local file.
 /// </summary>
 public async Task SeedBootstrapAsync(VerifiedRelayBootstrap verified,string approvedSource,CancellationToken ct){await SeedSourceAsync(BootstrapContext(verified),approvedSource,ct);}
 /// <summary>
 /// Builds an envelope in which the local source is both source and recipient and its grant id
 /// fills both grant and approval fields, so the normal relay paths accept it. The route policy
 /// must still allow it. EnvelopeSha256 is the hash of the signed bytes, and the origin attempt
 /// falls back to the source attempt.
 /// </summary>
 VerifiedRelay BootstrapContext(VerifiedRelayBootstrap verified){var b=verified.Bootstrap;if(!SameLocal(b.Source))throw new UnauthorizedAccessException("relay-bootstrap-local-source");var envelope=new RelayEnvelope(b.SchemaVersion,b.Protocol,b.Product,b.RelaySessionId,b.ApprovedOrderRevision,b.OrderedNodes,b.Scope,"source-bootstrap-only",b.Source,b.SourceGrantId,b.Source,b.SourceGrantId,b.PackageSha256,b.ManifestSha256,b.ManifestBytesBase64,b.StateRevision,[],b.IssuedAt,b.ExpiresAt,b.IssuerKeyId,b.Source.CommandId,b.Source.TransferAttemptId);if(!routePolicy(envelope))throw new UnauthorizedAccessException("relay-bootstrap-local-route");return new VerifiedRelay(verified.Signed,envelope,verified.Manifest,OrderedRelayContract.Hash(Convert.FromBase64String(verified.Signed.EnvelopeBytesBase64))){OriginTransferAttemptId=b.OriginTransferAttemptId??b.Source.TransferAttemptId};}
 /// <summary>
 /// Fills a session's blocks from an approved local file when this node is the first node in the
 /// order.
 /// </summary>
 public async Task SeedSourceAsync(VerifiedRelay relay,string approvedSource,CancellationToken ct){
// Length and whole-file hash are checked before any block is committed. The file is then read
// again from the start, and each block takes the next b.Length bytes in manifest order, which ties
// block indexes to file offsets.
var e=relay.Envelope;if(!SameLocal(e.Source)||e.OrderedNodes[0]!=e.Source||(e.Scope=="approved-stores"&&!allowApprovedStores))throw new UnauthorizedAccessException("relay-first-source-only");ManualUtilityUpdate.CheckPath(approvedSource);using var input=new FileStream(approvedSource,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true);if(input.Length!=relay.Manifest.Length)throw new InvalidDataException("relay-source-length");if(Convert.ToHexString(await SHA256.HashDataAsync(input,ct))!=e.PackageSha256)throw new InvalidDataException("relay-source-whole-hash");var w=GetWork(relay,e.Source);if(w.Failed)throw new UnauthorizedAccessException("relay-source-quarantined");input.Position=0;foreach(var b in relay.Manifest.Blocks){var bytes=new byte[b.Length];await input.ReadExactlyAsync(bytes,ct);await w.Blocks.CommitAsync(b.Index,bytes,ct);}await ReportAsync(w,ct);
}
 /// <summary>
 /// Runs the tick loop (default every 2 seconds) and a report loop (every 3 seconds) side by side
 /// until stop. Tick failures are logged by exception type only, report failures are dropped, and
 /// restore failures are logged on every tick until a restore succeeds.
 /// </summary>
 public async Task RunAsync(Action<string> log,CancellationToken stop,TimeSpan? interval=null){async Task TickLoopAsync(){while(!stop.IsCancellationRequested){try{await TickAsync(stop);}catch(OperationCanceledException)when(stop.IsCancellationRequested){}catch(Exception e){log("RELAY_PREFETCH_PENDING type="+e.GetType().FullName);}foreach(var reason in restorePending.Values.Distinct())log("RELAY_CACHE_RESTORE_PENDING type="+reason);try{await Task.Delay(interval??TimeSpan.FromSeconds(2),stop);}catch(OperationCanceledException){}}}async Task ReportLoopAsync(){while(!stop.IsCancellationRequested){try{await ReportAllAsync(stop);}catch{}try{await Task.Delay(TimeSpan.FromSeconds(3),stop);}catch(OperationCanceledException){}}}await Task.WhenAll(TickLoopAsync(),ReportLoopAsync());}
 /// <summary>
 /// Each non-quarantined session reports under its own 6-second budget; only cancellation from stop
 /// escapes.
 /// </summary>
 Task ReportAllAsync(CancellationToken stop)=>Task.WhenAll(work.Values.Where(w=>!w.Failed).Select(async w=>{using var budget=CancellationTokenSource.CreateLinkedTokenSource(stop);budget.CancelAfter(TimeSpan.FromSeconds(6));try{await ReportAsync(w,budget.Token);}catch(OperationCanceledException)when(stop.IsCancellationRequested){throw;}catch{}}).ToArray());
 /// <summary>
 /// WaitAsync(0) returns at once, so a tick is skipped rather than queued while another tick or an
 /// adoption holds the gate. Bootstrap sessions are capped at 32, must have distinct ids, and are
 /// handled two per tick in the same round-robin as the restore cursor. Sessions with durable data
 /// wait for the cold restore path.
 /// </summary>
 public async Task TickAsync(CancellationToken stop){if(!await tick.WaitAsync(0,stop))return;try{await RefreshMembershipAsync(stop);await WarmActiveCachesAsync(stop);if(centralOrigin!=null&&(bootstrapSource!=null||bootstrapBlock!=null)){var sessions=await control.BootstrapAsync(stop);if(sessions.Length>32)throw new InvalidDataException("relay-bootstrap-session-limit");var bootstraps=sessions.Select(s=>OrderedRelayContract.VerifyBootstrap(s,trust,centralOrigin,DateTimeOffset.UtcNow)).OrderBy(b=>b.Bootstrap.RelaySessionId,StringComparer.Ordinal).ToArray();if(bootstraps.Select(b=>b.Bootstrap.RelaySessionId).Distinct().Count()!=bootstraps.Length)throw new InvalidDataException("relay-bootstrap-duplicate-session");var bootstrapBatch=bootstraps.Where(b=>bootstrapCursor==null||StringComparer.Ordinal.Compare(b.Bootstrap.RelaySessionId,bootstrapCursor)>0).Concat(bootstraps.Where(b=>bootstrapCursor!=null&&StringComparer.Ordinal.Compare(b.Bootstrap.RelaySessionId,bootstrapCursor)<=0)).Take(2).ToArray();if(bootstrapBatch.Length>0)bootstrapCursor=bootstrapBatch[^1].Bootstrap.RelaySessionId;await Task.WhenAll(bootstrapBatch.Select(async bootstrap=>{if(!SameLocal(bootstrap.Bootstrap.Source)||(bootstrap.Bootstrap.Scope=="approved-stores"&&!allowApprovedStores))throw new UnauthorizedAccessException("relay-bootstrap-membership");var v=BootstrapContext(bootstrap);if(NeedsColdRestore(v,bootstrap.Bootstrap.Source))return;var sourceWork=GetWork(v,bootstrap.Bootstrap.Source);
// A bootstrap session first tries a whole local source file. Otherwise, unless it is cache-only,
// it fetches one missing block and commits it only if the bootstrap has not expired by then.
// Authority or integrity errors quarantine the session and are rethrown; timeouts and not-ready
// errors wait for the next tick.
if(sourceWork.Failed||sourceWork.Blocks.WholeHashVerified)return;using var budget=CancellationTokenSource.CreateLinkedTokenSource(stop);budget.CancelAfter(TimeSpan.FromSeconds(8));try{var source=bootstrapSource==null?null:await bootstrapSource(bootstrap,budget.Token);if(source!=null){await SeedBootstrapAsync(bootstrap,source,budget.Token);return;}if(bootstrapBlock!=null&&!bootstrap.Bootstrap.CacheOnly){var ready=await sourceWork.Blocks.SnapshotAsync(budget.Token);var missing=Enumerable.Range(0,bootstrap.Manifest.Blocks.Count).Except(ready).Take(1).ToArray();if(missing.Length>0){var block=await bootstrapBlock(bootstrap,missing[0],budget.Token);if(DateTimeOffset.UtcNow>=DateTimeOffset.Parse(bootstrap.Bootstrap.ExpiresAt))throw new UnauthorizedAccessException("relay-bootstrap-expired-before-commit");await sourceWork.Blocks.CommitAsync(missing[0],block,budget.Token);await ReportAsync(sourceWork,budget.Token);}}}catch(OperationCanceledException)when(!stop.IsCancellationRequested){}catch(RelayNotReadyException){}catch(UnauthorizedAccessException){sourceWork.Failed=true;RelayPersistence.AtomicWrite(Path.Combine(sourceWork.Directory,"quarantined"),"source-authority-rejected"u8.ToArray());throw;}catch(InvalidDataException){sourceWork.Failed=true;RelayPersistence.AtomicWrite(Path.Combine(sourceWork.Directory,"quarantined"),"source-integrity-rejected"u8.ToArray());throw;}}));}
// After reporting, one envelope is polled and verified for this node as recipient. Its revision
// must not fall below the work floor. The signed envelope is stored under routes by its hash,
// once. When the source is current, the lowest missing block is read from a peer and committed, or
// a final report is sent if none is missing. Transient relay errors wait for the next tick;
// authority or integrity errors quarantine and rethrow.
await ReportAllAsync(stop);var envelope=await control.PollAsync(stop);if(envelope==null)return;var verified=OrderedRelayContract.Verify(envelope,trust,DateTimeOffset.UtcNow);var e=verified.Envelope;if(!SameLocal(e.Recipient)||(e.Scope=="approved-stores"&&!allowApprovedStores)||!routePolicy(e))throw new UnauthorizedAccessException("relay-local-membership-or-route");if(NeedsColdRestore(verified,e.Recipient))return;var w=GetWork(verified,e.Recipient);if(w.Failed)throw new UnauthorizedAccessException("relay-session-quarantined");if(e.StateRevision<w.Revision)throw new UnauthorizedAccessException("relay-revision-regression");w.Relay=verified;var routes=Path.Combine(w.Directory,"routes");Directory.CreateDirectory(routes);var routePath=Path.Combine(routes,verified.EnvelopeSha256+".json");if(!File.Exists(routePath))RelayPersistence.AtomicWrite(routePath,JsonSerializer.SerializeToUtf8Bytes(verified.Signed,OrderedRelayContract.Json));try{if(!await CurrentAsync(verified,false,stop))return;var ready=await w.Blocks.SnapshotAsync(stop);var missing=Enumerable.Range(0,verified.Manifest.Blocks.Count).Except(ready).Take(1).ToArray();if(missing.Length==0){await ReportAsync(w,stop);return;}var bytes=await RelayPeerClient.ReadAsync(verified,missing[0],certificate,t=>CurrentAsync(verified,false,t),stop,sockets);await w.Blocks.CommitAsync(missing[0],bytes,stop);await ReportAsync(w,stop);}catch(RelayNotReadyException){}catch(RelayControlPendingException){}catch(RelayPeerInterruptedException){}catch(OperationCanceledException)when(!stop.IsCancellationRequested){}catch(UnauthorizedAccessException){w.Failed=true;RelayPersistence.AtomicWrite(Path.Combine(w.Directory,"quarantined"),"authority-or-route-rejected"u8.ToArray());throw;}catch(InvalidDataException){w.Failed=true;RelayPersistence.AtomicWrite(Path.Combine(w.Directory,"quarantined"),"integrity-rejected"u8.ToArray());throw;}}finally{tick.Release();}}
 /// <summary>
 /// Marks the pending and busy control-plane errors that adoption retries instead of failing.
 /// </summary>
 internal static bool RelayExchangeFailure(Exception e)=>e is RelayControlPendingException or RelayControlBusyException;
 /// <summary>
 /// All five identity fields must match exactly; a node that matches on device id alone is not
 /// local.
 /// </summary>
 bool SameLocal(RelayNode n)=>n.DeviceId==local.DeviceId&&n.ServerId==local.ServerId&&n.OrganizationId==local.OrganizationId&&n.SourceUrl==local.SourceUrl&&n.CertificateSha256==local.CertificateSha256;
 /// <summary>
 /// True when a session has no live work but has a cold entry or an authority.json on disk; callers
 /// then return and leave the session to WarmActiveCachesAsync.
 /// </summary>
 bool NeedsColdRestore(VerifiedRelay v,RelayNode node)=>!work.ContainsKey(v.Envelope.RelaySessionId)&&(cold.ContainsKey(v.Envelope.RelaySessionId)||File.Exists(Path.Combine(root,v.Envelope.RelaySessionId,node.TransferAttemptId,"authority.json")));
 /// <summary>
 /// Creates or returns the live work for a session. On first creation, binding.json must match the
 /// envelope's session, order revision, nodes, scope, hashes and origin byte for byte, or is
 /// written when missing. A quarantine marker sets Failed, and revision, sequence and pending
 /// report are reloaded from disk. If anything fails the new blocks and semaphore are disposed. An
 /// existing entry must agree with the caller on manifest, order, scope and origin.
 /// </summary>
 Work GetWork(VerifiedRelay v,RelayNode node,CancellationToken restoreCancellation=default,RelayDurableBlocks? restoredBlocks=null){var e=v.Envelope;var w=work.GetOrAdd(e.RelaySessionId,_=>{var directory=Path.Combine(root,e.RelaySessionId,node.TransferAttemptId);ManualUtilityUpdate.CheckPath(directory);Directory.CreateDirectory(directory);var binding=JsonSerializer.SerializeToUtf8Bytes(new{session=e.RelaySessionId,revision=e.ApprovedOrderRevision,nodes=e.OrderedNodes,scope=e.Scope,package=e.PackageSha256,manifest=e.ManifestSha256,origin=v.OriginTransferAttemptId},OrderedRelayContract.Json);var bindingPath=Path.Combine(directory,"binding.json");if(File.Exists(bindingPath)){if(!File.ReadAllBytes(bindingPath).SequenceEqual(binding))throw new UnauthorizedAccessException("relay-work-binding");}else RelayPersistence.AtomicWrite(bindingPath,binding);var result=new Work(v,restoredBlocks??new(directory,v.Manifest,restoreCancellation,false),directory){Failed=File.Exists(Path.Combine(directory,"quarantined"))};try{var authority=Path.Combine(directory,"authority.json");if(!File.Exists(authority))RelayPersistence.AtomicWrite(authority,JsonSerializer.SerializeToUtf8Bytes(v.Signed,OrderedRelayContract.Json));var revision=Path.Combine(directory,"revision.json");if(File.Exists(revision))result.Revision=OrderedRelayContract.Parse<long>(File.ReadAllBytes(revision),65536);var sequence=Path.Combine(directory,"sequence.json");if(File.Exists(sequence))result.Sequence=OrderedRelayContract.Parse<long>(File.ReadAllBytes(sequence),65536);var pending=Path.Combine(directory,"report.json");if(File.Exists(pending))result.Pending=OrderedRelayContract.Parse<RelaySourceReport>(File.ReadAllBytes(pending),65536);restoreCancellation.ThrowIfCancellationRequested();Provider.Register(e.RelaySessionId,node,e.ManifestSha256,result.Blocks);return result;}catch{result.Blocks.Dispose();result.Reporting.Dispose();throw;}});if(w.Relay.Envelope.ManifestSha256!=e.ManifestSha256||!w.Relay.Envelope.OrderedNodes.SequenceEqual(e.OrderedNodes)||w.Relay.Envelope.Scope!=e.Scope||w.Relay.OriginTransferAttemptId!=v.OriginTransferAttemptId)throw new UnauthorizedAccessException("relay-session-mutated");return w;}
 /// <summary>
 /// Sends this session's current report to the control plane and applies the acknowledgement; calls
 /// for one session run one at a time.
 /// </summary>
 async Task ReportAsync(Work w,CancellationToken ct){await w.Reporting.WaitAsync(ct);
// Single throws unless this node appears exactly once in the order.
try{var e=w.Relay.Envelope;var node=e.OrderedNodes.Single(SameLocal);
var pendingPath=Path.Combine(w.Directory,"report.json");
// A report left on disk by an earlier run is resent before any new one, so an unacknowledged
// sequence is sent again unchanged.
if(w.Pending==null&&File.Exists(pendingPath))w.Pending=OrderedRelayContract.ReadFile<RelaySourceReport>(pendingPath,1048576);
// The new sequence number is written before the report, so a crash between the two writes skips a
// number instead of reusing it. checked makes an overflow throw instead of wrapping.
if(w.Pending==null){w.Sequence=checked(w.Sequence+1);RelayPersistence.AtomicWrite(Path.Combine(w.Directory,"sequence.json"),JsonSerializer.SerializeToUtf8Bytes(w.Sequence));var snapshot=new RelaySourceReport(1,node.TransferAttemptId,w.Sequence,DateTimeOffset.UtcNow.ToString("O"),await w.Blocks.SnapshotAsync(ct),w.Blocks.WholeHashVerified);RelayPersistence.AtomicWrite(pendingPath,JsonSerializer.SerializeToUtf8Bytes(snapshot,OrderedRelayContract.Json));w.Pending=snapshot;}
var report=w.Pending;
// The report is read back from disk and must serialize to the same bytes as the one in memory;
// schema 1, a sequence between 1 and the last issued, a parseable time and distinct indexes are
// also required.
var reportReread=OrderedRelayContract.ReadFile<RelaySourceReport>(pendingPath,1048576);
if(!JsonSerializer.SerializeToUtf8Bytes(report,OrderedRelayContract.Json).SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(reportReread,OrderedRelayContract.Json))||report.SchemaVersion!=1||report.TransferAttemptId!=node.TransferAttemptId||report.Sequence<1||report.Sequence>w.Sequence||!DateTimeOffset.TryParse(report.ObservedAt,out _)||report.DurableIndexes.Distinct().Count()!=report.DurableIndexes.Length)throw new InvalidDataException("relay-pending-report-disk-binding");
// Every index the report claims must still be durable, and a whole-hash claim must still hold. The
// revision floor is captured before the call so the ack can be checked against it.
var actualReady=await w.Blocks.SnapshotAsync(ct);if(report.DurableIndexes.Any(i=>!actualReady.Contains(i))||(report.WholeHashVerified&&!w.Blocks.WholeHashVerified))throw new InvalidDataException("relay-pending-report-byte-binding");var requestedFloor=w.Revision;var ack=await control.ReportAsync(e.RelaySessionId,report,ct);
// The ack must echo session, device, sequence and the hash of the exact report bytes, with a
// revision not below the floor.
if(ack.RelaySessionId!=e.RelaySessionId||ack.SourceDeviceId!=node.DeviceId||ack.Sequence!=report.Sequence||ack.PayloadSha256!=OrderedRelayContract.Hash(JsonSerializer.SerializeToUtf8Bytes(report,OrderedRelayContract.Json))||ack.StateRevision<requestedFloor)throw new UnauthorizedAccessException("relay-report-ack-binding");
// A rejected report on a revoked session quarantines the work, and the mismatch check below then
// throws.
if(!ack.Accepted&&ack.ControlState=="revoked"){w.Failed=true;RelayPersistence.AtomicWrite(Path.Combine(w.Directory,"quarantined"),"report-session-revoked"u8.ToArray());}
// Stale or clock-invalid rejections on an active session store the report with its ack under
// report-history, revalidate the blocks, raise the floor and archive report.json, so the next call
// builds a report with a new sequence. Any other ack must be accepted, active and carry a
// recording time, after which the pending report is deleted.
var rejectedOldAccepted=!ack.Accepted&&!ack.Duplicate&&ack.ControlState=="active"&&ack.ServerRecordedAt==null&&ack.Reason is "relay-source-report-stale-not-stored" or "relay-source-report-clock-invalid-not-stored";if(rejectedOldAccepted){if(ack.RelaySessionId!=e.RelaySessionId||ack.SourceDeviceId!=node.DeviceId||ack.Sequence!=report.Sequence||ack.PayloadSha256!=OrderedRelayContract.Hash(JsonSerializer.SerializeToUtf8Bytes(report,OrderedRelayContract.Json))||ack.StateRevision<requestedFloor)throw new UnauthorizedAccessException("relay-rejected-report-ack-mismatch");var rejected=Path.Combine(w.Directory,"report-history");Directory.CreateDirectory(rejected);var bytes=JsonSerializer.SerializeToUtf8Bytes(new{report,ack},OrderedRelayContract.Json);var durable=Path.Combine(rejected,report.Sequence+"-"+OrderedRelayContract.Hash(bytes)+".json");if(!File.Exists(durable))RelayPersistence.AtomicWrite(durable,bytes);await w.Blocks.RevalidateAsync(ct);SaveRevisionAtLeast(w,ack.StateRevision);File.Move(Path.Combine(w.Directory,"report.json"),Path.Combine(rejected,report.Sequence+"-original-"+Guid.NewGuid().ToString("N")+".json"));w.Pending=null;return;}if(!ack.Accepted||ack.ControlState!="active"||!DateTimeOffset.TryParse(ack.ServerRecordedAt,out _))throw new UnauthorizedAccessException("relay-report-ack-mismatch");SaveRevisionAtLeast(w,ack.StateRevision);File.Delete(Path.Combine(w.Directory,"report.json"));w.Pending=null;
}catch(InvalidDataException){w.Failed=true;RelayPersistence.AtomicWrite(Path.Combine(w.Directory,"quarantined"),"report-byte-revalidation-failed"u8.ToArray());throw;}finally{w.Reporting.Release();}}
 /// <summary>
 /// Strict form: a lower revision throws, an equal one is written again. The lock on the work
 /// object orders revision updates across concurrent callers.
 /// </summary>
 void SaveRevision(Work w,long revision){lock(w){if(revision<w.Revision)throw new UnauthorizedAccessException("relay-stale-revision");RelayPersistence.AtomicWrite(Path.Combine(w.Directory,"revision.json"),JsonSerializer.SerializeToUtf8Bytes(revision));w.Revision=revision;}}
 /// <summary>
 /// Monotonic form: values at or below the current floor are ignored. Example: floor 7, calls with
 /// 5 and 7 do nothing, 9 writes revision.json and sets 9.
 /// </summary>
 void SaveRevisionAtLeast(Work w,long revision){lock(w){if(revision<=w.Revision)return;RelayPersistence.AtomicWrite(Path.Combine(w.Directory,"revision.json"),JsonSerializer.SerializeToUtf8Bytes(revision));w.Revision=revision;}}
 /// <summary>
 /// Asks the control plane whether a session may move data now, as source when sourceSelf is set
 /// and as recipient otherwise, and returns false whenever it should wait.
 /// </summary>
 public async Task<bool> CurrentAsync(VerifiedRelay v,bool sourceSelf,CancellationToken ct){
// The actor checked is the source or the recipient according to sourceSelf; it must be this node
// and the route must pass.
var e=v.Envelope;var expected=sourceSelf?e.Source:e.Recipient;if(!SameLocal(expected)||!routePolicy(e))throw new UnauthorizedAccessException("relay-status-local-actor-or-route");
LoadMember(e.RelaySessionId);
// A loaded member that is revoked or past its session expiry returns false without contacting the
// control plane.
if(members.TryGetValue(e.RelaySessionId,out var loadedMember)&&(loadedMember.Member.ControlState=="revoked"||DateTimeOffset.Parse(loadedMember.Member.SessionExpiresAt)<=DateTimeOffset.UtcNow))return false;
// The required revision is the larger of envelope and local floor; envelope 5 with local 7
// requires state revision 7 or more.
var local=work.GetValueOrDefault(e.RelaySessionId);if(local?.Failed==true)return false;var min=Math.Max(e.StateRevision,local?.Revision??0);var s=await control.StateAsync(v,sourceSelf,ct);
// Every identity field of the returned state must match the envelope. The approval reference is
// checked only for the recipient. The state must have been observed within 15 seconds of local
// time and must not have expired, and the three boolean flags must agree with ControlState.
if(s.SchemaVersion!=1||s.Protocol!="su-ordered-relay-v1"||s.RelaySessionId!=e.RelaySessionId||s.Source!=e.Source||s.Recipient!=expected||s.OperationId!=expected.CommandId||s.TransferAttemptId!=expected.TransferAttemptId||s.SourceGrantId!=e.SourceGrantId||(!sourceSelf&&s.ApprovalReference!=e.ApprovalReference)||s.PackageSha256!=e.PackageSha256||s.ManifestSha256!=e.ManifestSha256||s.StateRevision<min||!DateTimeOffset.TryParse(s.ServerObservedAt,out var observed)||Math.Abs((DateTimeOffset.UtcNow-observed).TotalSeconds)>15||!DateTimeOffset.TryParse(s.ExpiresAt,out var expiry)||expiry<=DateTimeOffset.UtcNow||s.Active!=(s.ControlState=="active")||s.Paused!=(s.ControlState=="paused")||s.Revoked!=(s.ControlState=="revoked"))throw new UnauthorizedAccessException("relay-state-binding");
// A state revision above the local floor raises it.
if(local!=null){if(s.StateRevision<local.Revision&&!s.Revoked)return false;SaveRevisionAtLeast(local,s.StateRevision);}
// Revocation quarantines local work. Otherwise the state must be active and carry a source report
// whose indexes are in range and distinct, and a whole-hash report must list every block. A report
// observed more than 15 seconds away from local time returns false.
if(s.Revoked){if(local!=null){local.Failed=true;RelayPersistence.AtomicWrite(Path.Combine(local.Directory,"quarantined"),"revoked"u8.ToArray());}return false;}if(!s.Active||s.Report==null)return false;var r=s.Report;if(r.TransferAttemptId!=e.Source.TransferAttemptId||r.SchemaVersion!=1||r.Sequence<1||!DateTimeOffset.TryParse(r.ObservedAt,out var observedAt)||r.DurableIndexes.Any(i=>i<0||i>=v.Manifest.Blocks.Count)||r.DurableIndexes.Distinct().Count()!=r.DurableIndexes.Length||(r.WholeHashVerified&&r.DurableIndexes.Length!=v.Manifest.Blocks.Count))throw new UnauthorizedAccessException("relay-source-report-binding");if(Math.Abs((DateTimeOffset.UtcNow-observedAt).TotalSeconds)>15)return false;return true;}
 /// <summary>
 /// Holds the tick gate for the whole adoption, so no tick changes sessions while blocks are copied
 /// out.
 /// </summary>
 public async Task<bool> TryAdoptAsync(UtilityTransferPlanResponse plan,BlockManifest manifest,string destination,CancellationToken ct){await tick.WaitAsync(ct);try{
// Exactly one live session may match the operation, package hash and member file name; none
// returns false, more throws. Blocks are written to a uniquely named temp file, flushed to disk
// and hash-checked. The state is checked before and after writing, and the local node stands as
// both source and recipient. An adoption record keyed by planned attempt and file name must match
// any earlier one before the temp file replaces the destination. The finally deletes the temp file
// if it was left behind.
var candidate=work.Values.Where(m=>m.Relay.Envelope.OrderedNodes.Any(n=>SameLocal(n)&&n.CommandId==plan.OperationId)&&m.Relay.Envelope.PackageSha256==manifest.Sha256&&members.TryGetValue(m.Relay.Envelope.RelaySessionId,out var member)&&member.Member.FileName==Path.GetFileName(destination)).ToArray();if(candidate.Length==0)return false;if(candidate.Length!=1)throw new UnauthorizedAccessException("relay-adoption-ambiguous-session");var w=candidate[0];var e=w.Relay.Envelope;if(w.Failed)throw new UnauthorizedAccessException("relay-adoption-quarantined");if(!w.Blocks.WholeHashVerified)throw new IOException("relay-prefetch-still-pending");if(e.ManifestSha256!=OrderedRelayContract.Hash(Convert.FromBase64String(plan.ManifestBytesBase64))||manifest.Length!=w.Relay.Manifest.Length||!Guid.TryParseExact(plan.RegisteredAttemptId,"N",out _))throw new UnauthorizedAccessException("relay-adoption-frozen-plan-conflict");await ReportAsync(w,ct);var own=e.OrderedNodes.Single(SameLocal);var bridge=own==e.Source?e.SourceGrantId:e.ApprovalReference;var context=w.Relay with{Envelope=e with{Source=own,Recipient=own,SourceGrantId=bridge,ApprovalReference=bridge,OperationId=own.CommandId,TransferAttemptId=own.TransferAttemptId}};if(!await CurrentAsync(context,true,ct))throw new RelayControlPendingException();ManualUtilityUpdate.CheckPath(destination);Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);var temp=destination+".relay-"+Guid.NewGuid().ToString("N");try{using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true)){foreach(var block in manifest.Blocks){var bytes=await w.Blocks.ReadAsync(block.Index,ct)??throw new InvalidDataException("relay-adoption-block-missing");await output.WriteAsync(bytes,ct);}output.Flush(true);}if(!AgentUpdateReceipts.HashMatches(temp,manifest.Sha256))throw new InvalidDataException("relay-adoption-final-hash");if(!await CurrentAsync(context,true,ct))throw new RelayControlPendingException();var attemptPayload=JsonSerializer.SerializeToUtf8Bytes(new{session=e.RelaySessionId,operation=plan.OperationId,originAttempt=w.Relay.OriginTransferAttemptId,consumerAttempt=own.TransferAttemptId,plannedAttempt=plan.RegisteredAttemptId,plan=plan.ApprovalReference,manifest=e.ManifestSha256,package=e.PackageSha256,file=Path.GetFileName(destination)},OrderedRelayContract.Json);var attempts=Path.Combine(w.Directory,"adoptions");Directory.CreateDirectory(attempts);var attemptPath=Path.Combine(attempts,plan.RegisteredAttemptId+"-"+OrderedRelayContract.Hash(System.Text.Encoding.UTF8.GetBytes(Path.GetFileName(destination)))+".json");if(File.Exists(attemptPath)){if(!File.ReadAllBytes(attemptPath).SequenceEqual(attemptPayload))throw new UnauthorizedAccessException("relay-adoption-attempt-conflict");}else RelayPersistence.AtomicWrite(attemptPath,attemptPayload);File.Move(temp,destination,true);return true;}finally{if(File.Exists(temp))File.Delete(temp);}}finally{tick.Release();}}
 /// <summary>
 /// Waits until a relay session for the plan has a verified copy and then adopts it, within the
 /// earlier of grant expiry and session expiry.
 /// </summary>
 public async Task<bool> AdoptOrWaitAsync(UtilityTransferPlanResponse plan,BlockManifest manifest,string destination,CancellationToken ct,Func<CancellationToken,Task>? waitingPulse=null){
// Time left on the grant bounds the whole call. The first membership refresh is retried every 500
// ms while the control plane reports pending or busy.
var grantExpiry=DateTimeOffset.Parse(plan.ExpiresAt);var grantRemaining=grantExpiry-DateTimeOffset.UtcNow;if(grantRemaining<=TimeSpan.Zero)throw new UnauthorizedAccessException("relay-source-adoption-expired");using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(grantRemaining);while(true){try{await RefreshMembershipAsync(deadline.Token);break;}catch(Exception e)when(RelayExchangeFailure(e)){await Task.Delay(500,deadline.Token);}}
// Exactly one member must match operation, package hash and file name and carry the plan's
// manifest hash; none returns false.
var sha=OrderedRelayContract.Hash(Convert.FromBase64String(plan.ManifestBytesBase64));var openings=members.Values.Where(v=>v.Member.OwnNode.CommandId==plan.OperationId&&v.Member.PackageSha256==manifest.Sha256&&v.Member.FileName==Path.GetFileName(destination)).ToArray();if(openings.Length==0)return false;if(openings.Length!=1||openings[0].Member.ManifestSha256!=sha)throw new UnauthorizedAccessException("relay-source-adoption-binding");
var sessionId=openings[0].Member.RelaySessionId;
// CancelAfter replaces the earlier timer, so the deadline becomes the sooner expiry. Grant 10
// minutes away and session 3 minutes away give a 3-minute deadline.
var sessionExpiry=DateTimeOffset.Parse(openings[0].Member.SessionExpiresAt);var expiry=grantExpiry<sessionExpiry?grantExpiry:sessionExpiry;var remaining=expiry-DateTimeOffset.UtcNow;if(remaining<=TimeSpan.Zero)throw new UnauthorizedAccessException("relay-source-adoption-expired");deadline.CancelAfter(remaining);
// Each pass refreshes membership again, so a revocation is seen while waiting; pending or busy
// errors only delay the pass.
var nextPulse=DateTimeOffset.MinValue;while(true){deadline.Token.ThrowIfCancellationRequested();bool transientOwnerMembership=false;try{await RefreshMembershipAsync(deadline.Token);}catch(Exception e)when(RelayExchangeFailure(e)){transientOwnerMembership=true;}
// Revocation or reaching the deadline ends the wait with an authority error instead of false.
if(transientOwnerMembership){await Task.Delay(500,deadline.Token);continue;}var member=members[sessionId].Member;if(member.ControlState=="revoked"||DateTimeOffset.UtcNow>=expiry)throw new UnauthorizedAccessException("relay-source-adoption-revoked");
// Adoption is tried only for active sessions with live work whose whole hash is verified; a
// pending or busy error from TryAdoptAsync keeps waiting.
if(member.ControlState=="active"&&work.TryGetValue(sessionId,out var w)){if(w.Failed)throw new UnauthorizedAccessException("relay-source-adoption-quarantined");if(w.Blocks.WholeHashVerified){try{return await TryAdoptAsync(plan,manifest,destination,deadline.Token);}catch(Exception e)when(RelayExchangeFailure(e)){}}}
// waitingPulse runs at most once every 5 seconds, and the loop polls every 500 ms.
if(waitingPulse!=null&&DateTimeOffset.UtcNow>=nextPulse){await waitingPulse(deadline.Token);nextPulse=DateTimeOffset.UtcNow.AddSeconds(5);}await Task.Delay(500,deadline.Token);}}
 /// <summary>
 /// Disposes cold and live block stores, per-session semaphores and both gates; nothing else stops
 /// RunAsync.
 /// </summary>
 public void Dispose(){foreach(var c in cold.Values)c.Blocks.Dispose();foreach(var w in work.Values){w.Blocks.Dispose();w.Reporting.Dispose();}tick.Dispose();memberGate.Dispose();}
}
