/*
 * Copies one settings change from the primary server to every other server in the roster, tracked
 * as a single persisted job. The primary is the first roster entry, and its ServerId must equal
 * self. EnqueueAsync checks the roster and the primary's current file hashes, archives the
 * previous job to history, and stores the new job. RunAsync calls StepAsync every five seconds: it
 * applies the input locally, snapshots the stored files as Transfer, and pushes that snapshot to
 * each pending replica, whose ApplyReplicaAsync applies and confirms it. The job lives in a
 * DPAPI-protected file and in the cached and latest fields, which only Write updates, while the
 * gate semaphore lets one operation run at a time.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace TorvaRix.EtcEngine;
public sealed class ServerSync {
 readonly string root,path,self;readonly SettingsStore store;readonly LocalClient client;readonly Action<string> log;
 /// <summary>
 /// The job is read from disk once, here, so a corrupt file makes construction throw. After this,
 /// Read only serves the in-memory copy.
 /// </summary>
 public ServerSync(string root,string directory,string self,SettingsStore store,LocalClient client,Action<string>? log=null,Action<string>? protectHistoryDirectory=null){this.root=root;path=Path.Combine(directory,"current-sync.dpapi");history=new(Path.Combine(directory,"operations"),self,protectHistoryDirectory);this.self=self;this.store=store;this.client=client;this.client.AssetRoot=root;this.log=log??(_=>{});cached=ReadDisk();latest=cached is null?null:Report(cached);}
 /// <summary>
 /// Hashes only each target's ServerId, certificate and addresses, in roster order. Reordering
 /// targets or changing an address changes the hash, but other roster settings do not.
 /// </summary>
 public static string RosterHash(NetworkSettings roster)=>EngineJson.Hash(JsonSerializer.SerializeToUtf8Bytes(roster.Targets.Select(n=>new{n.ServerId,n.CertificateSha256,n.Addresses}),EngineJson.OptionsCompact));
 /// <summary>
 /// A file that deserializes to null throws instead of returning null, so a damaged job stops
 /// syncing rather than quietly starting fresh. With CurrentUser scope, only the same Windows user
 /// can decrypt the file.
 /// </summary>
 Job? ReadDisk()=>!File.Exists(path)?null:JsonSerializer.Deserialize<Job>(ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser),EngineJson.Options)??throw new IOException("동기화 작업 손상: 자동 초기화하지 않습니다.");
 Job? Read()=>cached;
 static Job SetResult(Job job,int index,ServerResult result)=>job with{Results=job.Results.Select((r,i)=>i==index?result:r).ToList()};
 /// <summary>
 /// A complete or cancelled job has its file contents, expected hashes, deletions and Transfer
 /// removed before saving; its InputHash still remains for duplicate checks. The cache updates only
 /// after the disk write succeeds, and errors from logging are swallowed so they cannot fail a
 /// save.
 /// </summary>
 void Write(Job job){if(Report(job).Complete||job.Cancelled)job=job with{Input=job.Input with{Files=[],ExpectedHashes=new(),DeletedPaths=[]},Transfer=null};SettingsStore.AtomicWrite(path,ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(job,EngineJson.Options),null,DataProtectionScope.CurrentUser));cached=job;latest=Report(job);try{Observe(job);}catch(Exception){}}
 static string SafeObservationText(string? value){if(string.IsNullOrEmpty(value)) return "";var text=value.Length>512?value[..512]:value;if(text.IndexOfAny(['{','['])>=0||Regex.IsMatch(text,"(?i)password|passwd|pwd|token|authorization|credential|secret|dpapi|privatekey|payload|content|비밀번호|비밀|인증\\s*토큰",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(50)))return "보안·설정 상세 내용은 로그에서 제외했습니다.";text=Regex.Replace(text,"(?i)(https?|tls|tcp)://[^\\s]+",match=>SafeObservationAddress(match.Value)??"[address omitted]",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(50));text=Regex.Replace(text,"[A-Za-z0-9+/_=-]{40,}","[opaque data omitted]",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(50));return text.Replace('\r',' ').Replace('\n',' ');}
 /// <summary>
 /// Text that is not an absolute URI with a host is kept only if it is at most 256 characters and
 /// has no @, ?, #, brace, bracket or line break.
 /// </summary>
 static string? SafeObservationAddress(string? value){if(string.IsNullOrEmpty(value))return null;if(Uri.TryCreate(value,UriKind.Absolute,out var uri)&&!string.IsNullOrEmpty(uri.Host))return uri.GetComponents(UriComponents.SchemeAndServer,UriFormat.UriEscaped);return value.IndexOfAny(['@','?','#','{','[','\r','\n'])<0&&value.Length<=256?value:"[address omitted]";}
 /// <summary>
 /// Logs a key only when its JSON differs from what was last logged for it. The value is recorded
 /// only after log succeeds, so a failed log call is retried on the next Write.
 /// </summary>
 void Observe(Job job){void Changed(string key,string prefix,object value){var json=JsonSerializer.Serialize(value,EngineJson.OptionsCompact);if(observations.TryGetValue(key,out var seen)&&seen==json)return;try{log(prefix+" "+json);observations[key]=json;}catch(Exception){}}
  // A new request id clears the remembered values so that job's statuses are all logged fresh.
  // Cancelled overrides each server's own state.
  if(observationRevision!=job.Input.RequestId){observations.Clear();observationRevision=job.Input.RequestId;}var report=Report(job);foreach(var r in job.Results)Changed("server:"+r.Server,"SYNC_SERVER_STATUS",new{requestId=job.Input.RequestId,utility=job.Input.Utility,target=SafeObservationText(r.Server),status=job.Cancelled?"cancelled":r.Success?"saved":"pending",message=SafeObservationText(r.Message),connectedAddress=SafeObservationAddress(r.ConnectedAddress)});Changed("summary","SYNC_STATUS",new{requestId=job.Input.RequestId,utility=job.Input.Utility,state=report.State,message=report.Message,complete=report.Servers.Count(x=>x.Success),total=report.Servers.Count});}
 /// <summary>
 /// Complete needs saved results equal to the target count and more than zero, so a job with no
 /// targets never completes. Cancelled is reported first, even if every server saved. Example: 3
 /// targets with 2 saved gives pending, 2/3.
 /// </summary>
 static SyncReport Report(Job job){int saved=job.Results.Count(r=>r.Success);bool complete=saved==job.Targets.Count&&saved>0;if(job.Cancelled)return new(job.Input.RequestId,"cancelled",$"동기화 중단 ({saved}/{job.Targets.Count}대 저장됨) · 이미 저장된 설정은 되돌리지 않았습니다.",job.Results.ToList());return new(job.Input.RequestId,complete?"saved":"pending",complete?$"전체 서버 저장 완료 ({saved}/{job.Targets.Count}대)":$"저장 미완료 ({saved}/{job.Targets.Count}대 완료) · Agent 자동 동기화 대기",job.Results.ToList());}
 /// <summary>
 /// gate has one slot, so CancelAsync, EnqueueAsync and StepAsync never change the job at the same
 /// time.
 /// </summary>
 readonly SemaphoreSlim gate=new(1,1);readonly Dictionary<string,string>observations=new(StringComparer.Ordinal);string? observationRevision;Job? cached;SyncReport? latest;readonly SyncHistoryStore history;
 /// <summary>
 /// Returns the report from the last Write without taking the gate.
 /// </summary>
 public Task<SyncReport?> StatusAsync(CancellationToken ct){ct.ThrowIfCancellationRequested();return Task.FromResult(latest);}

 /// <summary>
 /// A null or "all" utility skips the scope check. Request ids other than the current job's are
 /// looked up in history.
 /// </summary>
 public Task<SyncReport?> StatusAsync(string requestId,string? utility,CancellationToken ct){ct.ThrowIfCancellationRequested();if(cached?.Input.RequestId==requestId){if(utility is not null&&utility!="all"&&cached.Input.Utility!=utility)throw new UnauthorizedAccessException("원 요청의 유틸리티 범위가 다릅니다.");return Task.FromResult<SyncReport?>(Report(cached));}return Task.FromResult(history.Read(requestId,utility)?.Report);}
 /// <summary>
 /// The revision must be the current request id, so a stale caller cannot cancel a newer job. A
 /// complete job is left as it is.
 /// </summary>
 public async Task<SyncReport?> CancelAsync(string? revision,CancellationToken ct){await gate.WaitAsync(ct);try{var job=Read();if(job is null)return null;if(job.Input.RequestId!=revision)throw new InvalidOperationException("작업번호가 변경됐습니다. 상태를 다시 확인하세요.");if(!Report(job).Complete)Write(job with{Cancelled=true});return latest;}finally{gate.Release();}}
 /// <summary>
 /// Every target needs an id, a certificate and at least one allowed address, and the caller's
 /// roster hash must match, so no server is silently skipped.
 /// </summary>
 public async Task<SyncReport> EnqueueAsync(ApplyRequest request,string? expectedRoster,CancellationToken ct){SettingsStore.ValidateFiles(request);await gate.WaitAsync(ct);try{var roster=NetworkSettings.Load(root);roster.Validate();if(roster.Targets.Count==0||roster.Targets[0].ServerId!=self)throw new InvalidOperationException("대표 서버에만 매장 전체 저장을 요청할 수 있습니다.");if(roster.Targets.Any(n=>string.IsNullOrWhiteSpace(n.ServerId)||n.CertificateSha256 is null||!n.Addresses.Any(a=>a.Allowed)))throw new InvalidOperationException("등록된 모든 서버의 ID·보안 키·사용 주소를 확인하세요. 실패 서버를 자동 제외하지 않습니다.");if(expectedRoster!=RosterHash(roster))throw new InvalidOperationException("콘솔과 대표 서버의 목록이 다릅니다. 매장 서버 등록을 먼저 완료하세요.");
  // Digest of the whole request, used to treat a repeated request id as the same request only if
  // its content is identical.
  var hash=EngineJson.Hash(JsonSerializer.SerializeToUtf8Bytes(request,EngineJson.OptionsCompact));
  var cachedJob=Read();
  // An archived request id returns its stored report.
  var committed=history.Read(request.RequestId,request.Utility);if(committed!=null){if(committed.Digest!=hash)throw new InvalidOperationException("같은 요청번호의 내용이 다릅니다.");return committed.Report;}
  if(cachedJob?.Input.RequestId==request.RequestId){if(cachedJob.InputHash!=hash)throw new InvalidOperationException("같은 요청번호의 내용이 다릅니다.");return Report(cachedJob);}
  // An unfinished, uncancelled job blocks any new request.
  if(cachedJob is not null&&!cachedJob.Cancelled&&!Report(cachedJob).Complete)throw new InvalidOperationException("이전 작업 동기화가 미완료입니다. 상태를 확인하세요. 새로운 설정으로 덮어쓰지 않습니다.");
  // The job being replaced is archived first so its status stays queryable.
  if(cachedJob is not null)history.Write(new(self,cachedJob.Input.Utility,cachedJob.InputHash,Report(cachedJob)));
  // Optimistic check against the primary's current files. A new file passes when its expected hash
  // and its current hash are both null. A deletion needs a non-null expected hash, so deleting a
  // missing file fails.
  var before=await store.ReadAsync(request.Utility,ct);foreach(var file in request.Files){var name=SettingsStore.Normalize(file.Path);if(!request.ExpectedHashes.TryGetValue(name,out var expected)||before.Files.FirstOrDefault(f=>f.Path.Equals(name,StringComparison.OrdinalIgnoreCase))?.Sha256!=expected)throw new InvalidOperationException("대표 서버 설정이 변경되었습니다. 최신 설정을 가져온 후 다시 저장하세요.");}foreach(var path in request.DeletedPaths??[]){var name=SettingsStore.Normalize(path);if(!request.ExpectedHashes.TryGetValue(name,out var expected)||expected is null||before.Files.FirstOrDefault(f=>f.Path.Equals(name,StringComparison.OrdinalIgnoreCase))?.Sha256!=expected)throw new InvalidOperationException("대표 서버의 좌석별 설정이 변경되었습니다. 최신 설정을 가져온 후 다시 저장하세요.");}
  // Results line up with Targets by index, and index 0 is the primary; every result starts out
  // unsaved.
  var job=new Job(request,hash,RosterHash(roster),roster.Targets,null,roster.Targets.Select(n=>new ServerResult(n.Key,false,"저장 대기",null,n,null)).ToList());Write(job);return Report(job);}finally{gate.Release();}}
 /// <summary>
 /// When the replica already holds every file hash and lacks every deleted path, nothing is
 /// applied, so retries do no harm. Otherwise, with MirrorImages or RetainedImagePaths set, local
 /// images outside the desired set are also deleted. Expected hashes are rebuilt from the replica's
 /// own files, null for new ones, and only paths that exist are deleted.
 /// </summary>
 public static async Task<ApplyResult> ApplyReplicaAsync(SettingsStore store,ApplyRequest request,CancellationToken ct){SettingsStore.ValidateFiles(request);var before=await store.ReadAsync(request.Utility,ct);bool satisfied=request.Files.All(f=>before.Files.Any(x=>x.Path.Equals(f.Path,StringComparison.OrdinalIgnoreCase)&&x.Sha256==f.Sha256))&&(request.DeletedPaths??new()).All(path=>before.Files.All(x=>!x.Path.Equals(path,StringComparison.OrdinalIgnoreCase)));if(!satisfied){var desiredImages=new HashSet<string>((request.RetainedImagePaths??[.. request.Files.Where(f=>ImageAssets.IsImage(f.Path)).Select(f=>f.Path)]).Select(SettingsStore.Normalize),StringComparer.OrdinalIgnoreCase);var stale=request.MirrorImages||request.RetainedImagePaths is not null?before.Files.Where(f=>ImageAssets.IsImage(f.Path)&&!desiredImages.Contains(SettingsStore.Normalize(f.Path))).Select(f=>SettingsStore.Normalize(f.Path)):Array.Empty<string>();var deleted=(request.DeletedPaths??[]).Select(SettingsStore.Normalize).Concat(stale).Where(path=>before.Files.Any(f=>f.Path.Equals(path,StringComparison.OrdinalIgnoreCase))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();var expected=request.Files.Select(f=>SettingsStore.Normalize(f.Path)).Concat(deleted).Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(path=>path,path=>before.Files.FirstOrDefault(f=>f.Path.Equals(path,StringComparison.OrdinalIgnoreCase))?.Sha256,StringComparer.OrdinalIgnoreCase);await store.ApplyAsync(request with{ExpectedHashes=expected,DeletedPaths=deleted},ct);}
  // Checks only the requested files and deletions, not the extra image removals.
  var now=await store.ReadAsync(request.Utility,ct);bool saved=request.Files.All(f=>now.Files.Any(x=>x.Path.Equals(f.Path,StringComparison.OrdinalIgnoreCase)&&x.Sha256==f.Sha256))&&(request.DeletedPaths??new()).All(path=>now.Files.All(x=>!x.Path.Equals(path,StringComparison.OrdinalIgnoreCase)));if(!saved)throw new IOException("저장 후 설정 해시가 다릅니다. 충돌 확인 필요");
  // The primary compares this snapshot hash with HashFiles of its Transfer files.
  return new(request.RequestId,"saved","동일 설정 저장 확인",SettingsStore.HashFiles(request.Files));}
 /// <summary>
 /// A zero timeout skips this tick if another operation holds the gate. A changed roster leaves the
 /// job pending without recording a failure.
 /// </summary>
 public async Task StepAsync(CancellationToken ct){if(!await gate.WaitAsync(0,ct))return;try{var job=Read();if(job is null||job.Cancelled||Report(job).Complete)return;var roster=NetworkSettings.Load(root);if(roster.Targets.FirstOrDefault()?.ServerId!=self||RosterHash(roster)!=job.RosterHash){log("SYNC_ROSTER_CHANGED revision="+job.Input.RequestId);return;}
 // A null Transfer means the primary has not applied the input yet.
 if(job.Transfer is null){try{await store.ApplyAsync(job.Input,ct);var current=await store.ReadAsync(job.Input.Utility,ct);
  // Transfer carries the files as the primary actually stored them, found by a case-insensitive
  // Single match.
  job=job with{Transfer=job.Input with{Files=job.Input.Files.Select(f=>current.Files.Single(x=>x.Path.Equals(f.Path,StringComparison.OrdinalIgnoreCase))).ToList()}};
  job=SetResult(job,0,new(job.Targets[0].Key,true,"대표 서버 저장 확인",null,job.Targets[0],null));
  // With only the primary as a target, the Write at the end saves the job.
  if(job.Targets.Count>1)Write(job);
 }catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}catch(Exception ex){job=SetResult(job,0,new(job.Targets[0].Key,false,"대표 서버 저장 확인 필요: "+ex.Message,null,job.Targets[0],null));Write(job);return;}
 }
 // The primary must still match Transfer before any push. On a conflict the primary is marked
 // unsaved and no replica is contacted.
 var currentPrimary=await store.ReadAsync(job.Input.Utility,ct);if(!job.Transfer.Files.All(f=>currentPrimary.Files.Any(x=>x.Path.Equals(f.Path,StringComparison.OrdinalIgnoreCase)&&x.Sha256==f.Sha256))||!(job.Transfer.DeletedPaths??[]).All(path=>currentPrimary.Files.All(x=>!x.Path.Equals(path,StringComparison.OrdinalIgnoreCase)))){job=SetResult(job,0,new(job.Targets[0].Key,false,"대표 서버 설정 충돌 · 동기화 중단 후 변경 내용을 확인하세요.",null,job.Targets[0],null));Write(job);return;}
 // Clears an earlier conflict once the primary matches again.
 if(!job.Results[0].Success){job=SetResult(job,0,new(job.Targets[0].Key,true,"대표 서버 동일 설정 재확인",null,job.Targets[0],null));Write(job);}
 for(int i=1;i<job.Targets.Count;i++){
 // A replica counts as saved only on a "saved" reply with the same request id and a snapshot hash
 // equal to HashFiles of Transfer. Failures keep the last address tried, and progress is written
 // after each replica while any server is still pending.
 if(!job.Results[i].Success){ct.ThrowIfCancellationRequested();var node=job.Targets[i];string? addr=null;try{var (response,_,address)=await client.SendNodeAsync(node,new WireRequest("sync-apply",null,job.Transfer,job.RosterHash,null,false,null,null,null),ct,null);addr=address;var result=response.Result;if(result is null||result.Status!="saved"||result.RequestId!=job.Input.RequestId||result.SnapshotHash!=SettingsStore.HashFiles(job.Transfer.Files))throw new IOException("동일 버전 저장 확인 응답 없음");job=SetResult(job,i,new(node.Key,true,"동일 버전 저장 확인 · "+address,null,node,address));}catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}catch(Exception ex){job=SetResult(job,i,new(node.Key,false,"동기화 대기 · "+ex.Message,null,node,addr));}if(!job.Results.All(r=>r.Success))Write(job);}}
 // A change on the primary during the push marks the primary unsaved, so the job cannot report
 // complete.
 if(job.Results.All(r=>r.Success)){var current=await store.ReadAsync(job.Input.Utility,ct);if(!job.Transfer.Files.All(f=>current.Files.Any(x=>x.Path.Equals(f.Path,StringComparison.OrdinalIgnoreCase)&&x.Sha256==f.Sha256))||!(job.Transfer.DeletedPaths??[]).All(path=>current.Files.All(x=>!x.Path.Equals(path,StringComparison.OrdinalIgnoreCase))))job=SetResult(job,0,new(job.Targets[0].Key,false,"동기화 중 대표 서버 설정이 변경됨 · 충돌 확인 필요",null,job.Targets[0],null));}Write(job);}finally{gate.Release();}}
 /// <summary>
 /// Errors are logged through SafeObservationText, and the loop continues until ct is cancelled.
 /// </summary>
 public async Task RunAsync(CancellationToken ct){while(!ct.IsCancellationRequested){try{await StepAsync(ct);}catch(OperationCanceledException) when(ct.IsCancellationRequested){break;}catch(Exception ex){log("SYNC_ERROR "+SafeObservationText(ex.Message));}try{await Task.Delay(5000,ct);}catch(OperationCanceledException){break;}}}
 /// <summary>
 /// Targets is the roster as it was at enqueue. Transfer stays null until the primary has applied
 /// the input.
 /// </summary>
 public sealed record Job(ApplyRequest Input,string InputHash,string RosterHash,List<ServerNode>Targets,ApplyRequest? Transfer,List<ServerResult>Results,bool Cancelled=false);}
