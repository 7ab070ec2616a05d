/*
 * Runs one update of a single utility as a resumable, crash-tolerant operation whose state lives
 * in one operation.json per operation, in a directory outside the target tree. RunAsync moves a
 * record through the phases "prepared", "applying" and "finished". It checks the on-disk baseline,
 * asks the host for a prepare grant, stages every file, asks for a fresh apply grant and installs
 * through SuiteEngine. It then writes a digest-sealed receipt. Report delivers that receipt to the
 * host, and DrainAsync retries unacknowledged receipts later. RecoverAsync settles operations left
 * mid-apply, while Inspect and Review read records back only after their bindings and digests
 * check out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TorvaRix.UtilitySuiteInstaller.Core;

namespace TorvaRix.EtcEngine;
public static class UtilityUpdateOperation
{
 /// <summary>
 /// Camel-case naming matters because ReceiptDigest looks for the serialized property name
 /// "receiptSha256" when excluding the digest from its own input.
 /// </summary>
 static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=true};
 public static byte[] Canonical(object value)=>CoreTransferContract.Canonical(value);
 /// <summary>
 /// Uppercase hex SHA-256 of the canonical bytes, so the same logical value always yields the same
 /// string that is stored and compared across runs.
 /// </summary>
 public static string Digest(object value)=>Convert.ToHexString(SHA256.HashData(Canonical(value)));
 /// <summary>
 /// Only these projected fields feed the release digest, so a manifest property not listed here can
 /// change without changing the binding's ReleaseSha256.
 /// </summary>
 public static string ReleaseDigest(ManualUtilityUpdate.Manifest release)=>Digest(new{release.SchemaVersion,release.Utility,release.Version,release.ReleaseId,release.Channel,Files=release.Files.Select(f=>new{f.Name,f.Url,f.Sha256,f.Size,f.BaselineSha256}),release.ReplacesLegacySha256});
 public static string ReceiptDigest(UtilityUpdateReceipt receipt)
 {
  // The receipt is serialized and reparsed so the digest covers every property except
  // receiptSha256 itself. A receipt is first built with an empty digest, then sealed, and can
  // later be rechecked by recomputing this value.
  using var document=JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(receipt,Json));
  return Digest(document.RootElement.EnumerateObject().Where(p=>p.Name!="receiptSha256").ToDictionary(p=>p.Name,p=>p.Value));
 }
 /// <summary>
 /// Operation ids become hex hashes for directory names, so an id's characters never reach the file
 /// path directly.
 /// </summary>
 static string Key(string id)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)));
 static void Write(string path,OperationState state)
 {
  // Records over 262144 bytes (256 KiB) are refused on write, and Read enforces the same cap.
  var data=JsonSerializer.SerializeToUtf8Bytes(state,Json);if(data.Length>262144)throw new IOException("update-operation-size-limit");
  // The record goes to a uniquely named sibling file flushed with write-through and then replaces
  // operation.json. A crash mid-write leaves the previous record rather than a truncated one.
  var item=path+".pending-"+Guid.NewGuid().ToString("N");using(var stream=new FileStream(item,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){stream.Write(data);stream.Flush(true);}File.Move(item,path,true);
 }
 static OperationState Read(string path){ManualUtilityUpdate.CheckPath(path);if(new FileInfo(path).Length>262144)throw new IOException("update-operation-size-limit");return JsonSerializer.Deserialize<OperationState>(File.ReadAllBytes(path),Json)??throw new IOException("update-operation-invalid");}
 /// <summary>
 /// Produces one observation per manifest file in manifest order, with null size and hash for
 /// missing files. RunAsync pairs before[i] with release.Files[i], so that order must be kept.
 /// </summary>
 static FileObservation[] Observe(string root,ManualUtilityUpdate.Manifest release)=>release.Files.Select(f=>{string path=Path.Combine(root,release.Utility,f.Name);ManualUtilityUpdate.CheckPath(path);return new FileObservation(f.Name,File.Exists(path)?new FileInfo(path).Length:null,File.Exists(path)?TorvaRix.UtilitySuiteInstaller.Core.SuiteEngine.HashFile(path):null);}).ToArray();
 static void DemandNoDowngrade(string root,ManualUtilityUpdate.Manifest release)
 {
  string current=Path.Combine(root,release.Utility,ManualUtilityUpdate.FileNames(release.Utility)[0]);
  if(File.Exists(current)&&Version.TryParse(FileVersionInfo.GetVersionInfo(current).FileVersion,out var installed)&&installed>Version.Parse(release.Version)&&!ManualUtilityUpdate.AllowsLegacyReset(current,release))throw new IOException("update-downgrade-forbidden");
 }
 /// <summary>
 /// Builds a one-utility suite manifest. Each file's accepted prior hashes are the manifest's
 /// BaselineSha256 list plus any approved observed hash for the same name, deduplicated ordinally.
 /// </summary>
 static TorvaRix.UtilitySuiteInstaller.Core.SuiteManifest Suite(ManualUtilityUpdate.Manifest release,FileObservation[]? approvedBefore=null)
  =>new(release.ReleaseId,release.Channel,[new(release.Utility,release.Utility,release.Files.Select(f=>new TorvaRix.UtilitySuiteInstaller.Core.SuiteFile(release.Utility+"/"+f.Name,f.Sha256,f.Size,null,(f.BaselineSha256??[]).Concat(approvedBefore?.Where(b=>b.Name==f.Name&&b.Sha256!=null).Select(b=>b.Sha256!)??[]).Distinct(StringComparer.Ordinal).ToList(),null)).ToList(),false)]);
 static FileObservation[]? ApprovedBefore(string root,ManualUtilityUpdate.Manifest release,OperationState state,UtilityUpdateGrant grant)
 {
  // "listed-only" keeps adoption off, so only manifest-listed baselines are accepted.
  if(grant.BaselinePolicy=="listed-only")return null;
  // Adopting the current inventory requires every condition here: the named policy, central
  // authority, an apply-phase grant, one of the six listed utility names, and a stored Before
  // whose digest still equals the bound inventory. Anything else is refused outright rather than
  // downgraded to listed-only.
  if(grant.BaselinePolicy!="approved-current-inventory"||state.AuthorityKind!="central"||grant.Phase!="apply"||new[]{"AudioModeSwitcher","PopUpV2","DeskTop","BrowserManager","IconArrange","FireChanger"}.Contains(release.Utility,StringComparer.Ordinal)==false||state.Before==null||Digest(state.Before)!=state.Binding.InventorySha256)
   throw new UnauthorizedAccessException("current-inventory-adoption-not-admitted");
  string current=Path.Combine(root,release.Utility,ManualUtilityUpdate.FileNames(release.Utility)[0]);
  // Adoption quietly falls back to null when the main file is absent or lacks a parseable file
  // version.
  if(!File.Exists(current))return null;var info=FileVersionInfo.GetVersionInfo(current);if(!Version.TryParse(info.FileVersion,out _))return null;
  // Matches the utility name bare or with .exe or .dll, ignoring case. For utility "Foo",
  // "FOO.EXE" matches but "Foo2.exe" does not.
  bool Identifies(string? value)=>value!=null&&(value.Equals(release.Utility,StringComparison.OrdinalIgnoreCase)||value.Equals(release.Utility+".exe",StringComparison.OrdinalIgnoreCase)||value.Equals(release.Utility+".dll",StringComparison.OrdinalIgnoreCase));
  if(!Identifies(info.OriginalFilename)&&!Identifies(info.InternalName)&&!Identifies(info.FileDescription))return null;
  // Only hashed executables, libraries and .NET runtime or config files from the earlier
  // observation are offered as approved baselines.
  return state.Before.Where(b=>b.Sha256!=null&&(b.Name.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||b.Name.EndsWith(".dll",StringComparison.OrdinalIgnoreCase)||b.Name.EndsWith(".runtimeconfig.json",StringComparison.OrdinalIgnoreCase)||b.Name.EndsWith(".deps.json",StringComparison.OrdinalIgnoreCase)||b.Name.EndsWith(".exe.config",StringComparison.OrdinalIgnoreCase))).ToArray();
 }
 static void Fresh(UtilityUpdateAdmission request,UtilityUpdateGrant grant,DateTimeOffset now)
 { var lifetime=TimeSpan.FromSeconds(request.Phase=="apply"?45:300);
  // Every bound field must match the request exactly. IssuedAt may run at most 5 seconds ahead of
  // now, and both age and issued-to-expiry span must fit the lifetime. Example: an apply grant
  // issued at T and checked at T+50 is rejected.
  if(!grant.Accepted||grant.SchemaVersion!=2||string.IsNullOrWhiteSpace(grant.GrantId)||grant.OperationId!=request.OperationId||grant.Utility!=request.Utility||grant.ReleaseId!=request.ReleaseId||grant.Channel!=request.Channel||grant.ReleaseSha256!=request.ReleaseSha256||grant.InventorySha256!=request.InventorySha256||grant.PlanSha256!=request.PlanSha256||grant.Phase!=request.Phase||grant.IssuedAt>now.AddSeconds(5)||now-grant.IssuedAt>lifetime||grant.ExpiresAt<=now||grant.ExpiresAt-grant.IssuedAt>lifetime)
   throw new UnauthorizedAccessException("update-fresh-admission-conflict");
 }
 static async Task<OperationState> Report(string path,OperationState state,IUtilityUpdateOperationHost host,CancellationToken ct)
 { if(state.Reported||state.Receipt==null||state.Receipt.GrantId=="not-admitted")return state;if(state.AuthorityKind!=host.AuthorityKind)throw new UnauthorizedAccessException("update-authority-host-conflict");
  // The acknowledgement must echo the expected state, operation id, receipt id and digest before
  // Reported is persisted. Any failure other than OutOfMemoryException is swallowed, so the caller
  // gets the state still unreported and DrainAsync can retry.
  try{var ack=await host.ReportAsync(state.Receipt,ct);if(ack.State!=(state.AuthorityKind=="local-user"?"LocalRecorded":"Saved")||ack.OperationId!=state.Binding.OperationId||ack.ReceiptId!=state.Receipt.ReceiptId||ack.ReceiptSha256!=state.Receipt.ReceiptSha256)throw new IOException("update-receipt-ack-conflict");state=state with{Reported=true};Write(path,state);}catch(Exception error)when(error is not OutOfMemoryException){}
  return state;
 }
 /// <summary>
 /// Maps a record to its public result. Before a receipt exists, the phase stands in for the
 /// outcome. Report state is "local-blocked", "local-recorded", "Saved" or "pending".
 /// </summary>
 static UtilityUpdateOperationResult Result(string path,OperationState state)=>new(state.Receipt?.Outcome??state.Phase,state.Receipt?.GrantId=="not-admitted"?"local-blocked":state.Reported?(state.AuthorityKind=="local-user"?"local-recorded":"Saved"):"pending",state.Receipt?.FilesVerified??false,state.Receipt?.LaunchObservation??"not-requested",state.Receipt?.RecoveryState??"not-required",state.ReceivedFiles,state.ReusedFiles,path);
 public static UtilityUpdateOperationResult Inspect(string root,string stateRoot,string operationId,string releaseSha256,string authorityKind)
 { var path=Path.Combine(stateRoot,Key(operationId),"operation.json");var state=Read(path);if(!state.TargetRoot.Equals(Path.GetFullPath(root),StringComparison.OrdinalIgnoreCase)||state.Binding.OperationId!=operationId||state.Binding.ReleaseSha256!=releaseSha256||state.AuthorityKind!=authorityKind||(state.Receipt!=null&&ReceiptDigest(state.Receipt)!=state.Receipt.ReceiptSha256))throw new IOException("update-inspection-binding-conflict");return Result(path,state); }
 public static IReadOnlyList<UtilityUpdateOperationReview> Review(string root,string stateRoot,string utility,string authorityKind)
 {
  // A missing state root yields an empty list rather than an error.
  root=SuiteEngine.ValidateTargetRoot(root);if(!Directory.Exists(stateRoot))return Array.Empty<UtilityUpdateOperationReview>();ManualUtilityUpdate.CheckPath(stateRoot);
  // Taking 1025 entries detects more than 1024 records without enumerating the whole directory.
  var directories=Directory.EnumerateDirectories(stateRoot).Take(1025).ToArray();if(directories.Length>1024)throw new IOException("update-review-retention-hold");var list=new List<UtilityUpdateOperationReview>();
  foreach(var directory in directories)try
  {
   var state=Read(Path.Combine(directory,"operation.json"));
   // Records for other roots, utilities or authorities, or whose release or receipt digest no
   // longer verifies, are silently left out. Unreadable or malformed records are skipped by the
   // catch below.
   if(!state.TargetRoot.Equals(root,StringComparison.OrdinalIgnoreCase)||state.Binding.Utility!=utility||state.AuthorityKind!=authorityKind||ReleaseDigest(state.Release)!=state.Binding.ReleaseSha256||(state.Receipt!=null&&ReceiptDigest(state.Receipt)!=state.Receipt.ReceiptSha256))continue;
   var result=Result(Path.Combine(directory,"operation.json"),state);
   list.Add(new UtilityUpdateOperationReview(state.Binding.OperationId,utility,state.Binding.ReleaseSha256,result.Outcome,result.RecoveryState,result.ReportState));
  }catch(IOException){}catch(JsonException){}
  return list;
 }
 /// <summary>
 /// Inspect is called only for its checks under "local-user" authority. The release is returned
 /// only if the binding holds, and otherwise Inspect throws.
 /// </summary>
 internal static ManualUtilityUpdate.Manifest LocalRecoveryRelease(string root,string stateRoot,string operation,string releaseSha){var state=Read(Path.Combine(stateRoot,Key(operation),"operation.json"));Inspect(root,stateRoot,operation,releaseSha,"local-user");return state.Release;}
 public static async Task<UtilityUpdateOperationResult> RunAsync(string root,string stateRoot,string operationId,ManualUtilityUpdate.Manifest release,IUtilityUpdateOperationHost host,CancellationToken ct=default)
 {
  ManualUtilityUpdate.Validate(release,release.Utility);
  // Operation ids must start with "ETCC-" or "LOCAL-" and be at most 256 characters.
  if(release.SchemaVersion!=2||string.IsNullOrWhiteSpace(release.ReleaseId)||(!operationId.StartsWith("ETCC-",StringComparison.Ordinal)&&!operationId.StartsWith("LOCAL-",StringComparison.Ordinal)||operationId.Length>256))throw new InvalidDataException("update-v2-operation-required");
  // The prefix must agree with the host: "ETCC-" for central, "LOCAL-" for local-user.
  if(host.AuthorityKind is not ("central" or "local-user")||(host.AuthorityKind=="central"&&!operationId.StartsWith("ETCC-",StringComparison.Ordinal)||host.AuthorityKind=="local-user"&&!operationId.StartsWith("LOCAL-",StringComparison.Ordinal)))throw new UnauthorizedAccessException("update-authority-operation-conflict");
  // The separator is appended before the prefix test so that a sibling such as C:\App2 is not
  // mistaken for lying inside C:\App.
  root=SuiteEngine.ValidateTargetRoot(root);ManualUtilityUpdate.CheckPath(stateRoot);string targetRoot=root,fullState=Path.GetFullPath(stateRoot);if(fullState.StartsWith(Path.TrimEndingDirectorySeparator(targetRoot)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("update-state-must-be-outside-target");
  host.Protect(stateRoot);var directory=Path.Combine(stateRoot,Key(operationId));host.Protect(directory);var path=Path.Combine(directory,"operation.json");
  // New operations are refused once more than 1024 records exist, and nothing is pruned.
  if(Directory.EnumerateDirectories(stateRoot).Take(1025).Count()>1024)throw new IOException("update-operation-retention-hold; no records deleted");
  // The lock file is opened with FileShare.None and held until the method returns, so a second
  // run, recovery or drain of the same operation fails to open it.
  using var gate=new FileStream(Path.Combine(directory,"operation.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  var releaseSha=ReleaseDigest(release);OperationState? current=null;
  if(File.Exists(path))
  {
   // A record found under this id must carry the same authority, release, utility, channel and
   // root, otherwise the id is treated as reused for different work.
   var existing=Read(path);if(existing.AuthorityKind!=host.AuthorityKind||existing.Binding.OperationId!=operationId||existing.Binding.ReleaseSha256!=releaseSha||existing.Binding.Utility!=release.Utility||existing.Binding.Channel!=release.Channel||!existing.TargetRoot.Equals(targetRoot,StringComparison.OrdinalIgnoreCase)||ReleaseDigest(existing.Release)!=releaseSha)throw new IOException("update-operation-id-conflict");
   // A finished record is not run again. Its receipt is verified and re-reported.
   if(existing.Receipt!=null){if(existing.Receipt.ReceiptSha256!=ReceiptDigest(existing.Receipt))throw new IOException("update-receipt-corrupt-preserved");return Result(path,await Report(path,existing,host,ct));}
   // A record stopped in "applying" may have touched the target, so it is left for RecoverAsync
   // instead of being resumed.
   if(existing.Phase!="prepared")throw new IOException("update-operation-incomplete-explicit-recovery-required");
   current=existing;
  }
  // A file counts as changed when its observed hash differs, it is missing, or its size differs.
  // The plan digest binds the uppercased root, release, inventory and that changed list.
  host.DemandNoManualStop();DemandNoDowngrade(targetRoot,release);var before=Observe(targetRoot,release);var inventory=Digest(before);var changed=release.Files.Where((f,i)=>before[i].Sha256!=f.Sha256||before[i].Size is not{} size||size!=f.Size).Select(f=>f.Name).ToArray();var plan=Digest(new{root=targetRoot.ToUpperInvariant(),release.Utility,release=releaseSha,inventory,changed});
  // On resume, the binding recomputed from the current disk must equal the stored one (record
  // equality), so a baseline that moved since preparation stops the run.
  var binding=new UtilityUpdateAdmission(2,operationId,release.Utility,release.ReleaseId,release.Channel,releaseSha,inventory,plan,"prepare",DeviceIdentityV2Store.RootHash(root));if(current!=null&&current.Binding!=binding)throw new IOException("update-prepared-baseline-changed; original intent preserved");var state=current??new OperationState(binding,targetRoot,release,"prepared",null,null,AuthorityKind:host.AuthorityKind,Before:before);Write(path,state);
  var stage=Path.Combine(directory,"payload");host.Protect(stage);host.Protect(Path.Combine(stage,release.Utility));
  try
  {var required=checked(release.Files.Sum(f=>f.Size)*3+16*1024*1024);if(AgentUpdateReceipts.AvailableBytes(directory)<required||AgentUpdateReceipts.AvailableBytes(targetRoot)<required)throw new IOException("update-stage-backup-space-insufficient");
   // The prepare grant is checked for freshness and its id persisted before any file is staged.
   var prepared=await host.AdmitAsync(binding,ct);Fresh(binding,prepared,host.Now);state=state with{GrantId=prepared.GrantId};Write(path,state);
   // Counters continue from an earlier prepared attempt of the same operation.
   int received=state.ReceivedFiles,reused=state.ReusedFiles;
   foreach(var file in release.Files){ct.ThrowIfCancellationRequested();var staged=Path.Combine(stage,release.Utility,file.Name);
    Directory.CreateDirectory(Path.GetDirectoryName(staged)!);ManualUtilityUpdate.CheckPath(staged);
    // Files staged by an earlier attempt are kept if they still verify and are not counted again.
    // A mismatching one stops the run without being overwritten.
    if(File.Exists(staged)){if(!ManualUtilityUpdate.Matches(staged,file))throw new IOException("update-existing-stage-corrupt-preserved");continue;}
    // Unchanged files are copied from the installed tree instead of fetched, and only changed
    // files go through the host.
    if(!changed.Contains(file.Name,StringComparer.Ordinal)){File.Copy(Path.Combine(targetRoot,release.Utility,file.Name),staged,false);reused++;}else{await host.ReceiveAsync(release,file,staged,ct);received++;}
    if(!ManualUtilityUpdate.Matches(staged,file))throw new IOException("update-staged-file-invalid");
    // Progress is persisted after each file so an interrupted prepare resumes with accurate
    // counts.
    state=state with{ReceivedFiles=received,ReusedFiles=reused};Write(path,state);
   }
   state=state with{ReceivedFiles=received,ReusedFiles=reused};Write(path,state);
   // The target inventory is re-observed after staging, because staging takes time and the
   // baseline must still be the one the plan was bound to.
   SuiteEngine.Plan(Suite(release),stage,targetRoot,new[]{release.Utility});if(Digest(Observe(targetRoot,release))!=inventory)throw new IOException("update-inventory-changed-before-apply");
   // Apply admission comes only after the manual-stop and quiescence checks, under a second grant
   // whose phase is "apply".
   host.DemandNoManualStop();host.DemandQuiescent(targetRoot,release);var applying=binding with{Phase="apply"};var freshGrant=await host.AdmitAsync(applying,ct);var grant=freshGrant;Fresh(applying,grant,host.Now);
   // The inventory is checked once more after admission, since AdmitAsync awaits the host.
   host.DemandNoManualStop();host.DemandQuiescent(targetRoot,release);var currentBefore=Observe(targetRoot,release);if(Digest(currentBefore)!=inventory)throw new IOException("update-inventory-changed-after-admission");
   // "applying" is persisted before install begins, which is what makes a later rerun defer to
   // RecoverAsync.
   state=state with{Phase="applying",GrantId=grant.GrantId};Write(path,state);
   // The callback given to Install repeats the stop, quiescence, downgrade and apply-grant
   // freshness checks. It returns whether the target still matches the bound inventory.
   var applied=SuiteEngine.Install(Suite(release,ApprovedBefore(targetRoot,release,state,grant)),stage,targetRoot,new[]{release.Utility},null,()=>{host.DemandNoManualStop();host.DemandQuiescent(targetRoot,release);DemandNoDowngrade(targetRoot,release);Fresh(applying,grant,host.Now);return Digest(Observe(targetRoot,release))==inventory;});
   // Success is judged by re-verifying every manifest file in the target, not only by Install's
   // status.
   var verified=release.Files.All(f=>ManualUtilityUpdate.Matches(Path.Combine(targetRoot,release.Utility,f.Name),f));
   // Launch observation runs only after verification, and any exception from it is recorded as
   // "failed".
   var observation="not-requested";if(verified){try{observation=await host.ObserveLaunchAsync(targetRoot,release,ct);}catch{observation="failed";}}
   var status=applied.Status;
   // Install's status maps as follows: "failed-rolled-back" becomes "rolled-back" with verified
   // recovery, and "recovery-required" keeps its name with recovery required.
   var recovery=status=="failed-rolled-back"?"verified":status=="recovery-required"?"required":"not-required";
   // A status starting with "completed" counts as "installed" only if verification passed,
   // otherwise it becomes "failed", and any other status passes through unchanged.
   status=status=="failed-rolled-back"?"rolled-back":status.StartsWith("completed",StringComparison.Ordinal)?(verified?"installed":"failed"):status;
   if(status=="failed")recovery="required";
   var receipt=new UtilityUpdateReceipt(2,Guid.NewGuid().ToString("N"),operationId,grant.GrantId,release.Utility,release.ReleaseId,release.Channel,releaseSha,inventory,plan,status,verified,observation,recovery,host.Now,"",null,null);receipt=receipt with{ReceiptSha256=ReceiptDigest(receipt)};
   state=state with{Phase="finished",Receipt=receipt};Write(path,state);
   return Result(path,await Report(path,state,host,ct));
  }catch(Exception error)
  {
   // While still prepared, a network error or cancellation leaves no receipt. Rerunning the same
   // id resumes from the retained staging.
   if(state.Phase=="prepared"&&(error is HttpRequestException||error is OperationCanceledException))
   {Write(path,state);throw new IOException("update-preparation-unconfirmed; same operation retained for query/resume",error);}
   // Only an applying-phase failure can have changed the target. It is judged so if SuiteEngine
   // reports pending recovery or the inventory no longer matches.
   bool maybeChanged=state.Phase=="applying"&&(SuiteEngine.Inspect(targetRoot).Status=="recovery-required"||Digest(Observe(targetRoot,release))!=inventory);
   string result=maybeChanged?"recovery-required":"failed";
   // A failure before any grant records "not-admitted", which Report never sends. The sealed
   // failure receipt is persisted before the original error is rethrown with the record path.
   var receipt=new UtilityUpdateReceipt(2,Guid.NewGuid().ToString("N"),operationId,state.GrantId??"not-admitted",release.Utility,release.ReleaseId,release.Channel,releaseSha,inventory,plan,result,false,"not-requested",maybeChanged?"required":"unmodified",host.Now,"",null,null);receipt=receipt with{ReceiptSha256=ReceiptDigest(receipt)};state=state with{Phase="finished",Receipt=receipt};Write(path,state);await Report(path,state,host,ct);throw new IOException(result+"; durable result: "+path,error);
  }
 }
 public static async Task<int> DrainAsync(string stateRoot,IUtilityUpdateOperationHost host,CancellationToken ct=default,Action<string>? notice=null)
 {
  // All reporting shares one 20-second budget linked to the caller's token.
  if(!Directory.Exists(stateRoot))return 0;ManualUtilityUpdate.CheckPath(stateRoot);int acknowledged=0,attempts=0;using var budget=CancellationTokenSource.CreateLinkedTokenSource(ct);budget.CancelAfter(TimeSpan.FromSeconds(20));
  // A lock file for the whole state root keeps two drains from running at once.
  using var pumpGate=new FileStream(Path.Combine(stateRoot,".drain.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  // Ordinal sorting gives a stable order, so the persisted cursor indexes the same list between
  // runs while the set of directories is unchanged.
  var directories=Directory.EnumerateDirectories(stateRoot).OrderBy(p=>p,StringComparer.Ordinal).Take(1025).ToArray();if(directories.Length>1024)throw new IOException("update-outbox-retention-hold");if(directories.Length==0)return 0;
  var cursorPath=Path.Combine(stateRoot,".drain.cursor");ManualUtilityUpdate.CheckPath(cursorPath);int cursor=0;
  if(File.Exists(cursorPath))
  {
   // A cursor file longer than 32 bytes, or one holding unparseable or negative text, is moved
   // aside as evidence and the scan starts at zero.
   if(new FileInfo(cursorPath).Length>32){File.Move(cursorPath,cursorPath+".corrupt-"+Guid.NewGuid().ToString("N"));notice?.Invoke("update-outbox-cursor-held-evidence");}
   else{var raw=File.ReadAllBytes(cursorPath);if(!int.TryParse(Encoding.ASCII.GetString(raw),out cursor)||cursor<0){File.Move(cursorPath,cursorPath+".corrupt-"+Guid.NewGuid().ToString("N"));notice?.Invoke("update-outbox-cursor-held-evidence");cursor=0;}}
  }
  // The cursor wraps onto the current count. Example: cursor 7 with 5 directories starts at index
  // 2.
  int start=cursor%directories.Length;int scanned=0;
  // One pass visits at most 128 directories, and stops early on budget expiry or after 8 report
  // attempts.
  while(scanned<Math.Min(128,directories.Length))
  {
   if(budget.IsCancellationRequested)break;
   int index=(start+scanned)%directories.Length;var directory=directories[index];
   // The cursor advances to the next index before the directory is processed. A record that
   // crashes or hangs the drain is passed over on the next run instead of blocking it.
   using(var next=new FileStream(cursorPath,FileMode.Create,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){var raw=Encoding.ASCII.GetBytes(((index+1)%directories.Length).ToString(CultureInfo.InvariantCulture));next.Write(raw);next.Flush(true);}
   var path=Path.Combine(directory,"operation.json");
   if(File.Exists(path))
   {
    // Each record is handled under its own operation lock. Only sealed, unreported, admitted
    // receipts with intact digests are attempted, and only acknowledged ones are counted.
    try{ManualUtilityUpdate.CheckPath(directory);using var gate=new FileStream(Path.Combine(directory,"operation.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);var record=Read(path);if(record.Receipt!=null&&!record.Reported&&record.Receipt.GrantId!="not-admitted"){if(record.Receipt.ReceiptSha256!=ReceiptDigest(record.Receipt)||ReleaseDigest(record.Release)!=record.Binding.ReleaseSha256)throw new IOException("update-outbox-binding-conflict");attempts++;if((await Report(path,record,host,budget.Token)).Reported)acknowledged++;}}
    catch(Exception error)when(error is not OutOfMemoryException){notice?.Invoke("update-outbox-held:"+error.GetType().Name);}
    if(attempts>=8)break;
   }
   scanned++;
  }
  return acknowledged;
 }
 public static async Task<UtilityUpdateOperationResult> RecoverAsync(string root,string stateRoot,string operationId,IUtilityUpdateOperationHost host,CancellationToken ct=default)
 {
  // Recovery takes the same per-operation lock as RunAsync, so it cannot overlap a live run.
  root=SuiteEngine.ValidateTargetRoot(root);var path=Path.Combine(stateRoot,Key(operationId),"operation.json");ManualUtilityUpdate.CheckPath(path);using var gate=new FileStream(Path.Combine(Path.GetDirectoryName(path)!,"operation.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  // Recovery needs the same binding checks as Inspect plus matching host authority and a release
  // digest that still verifies.
  var state=Read(path);if(state.Binding.OperationId!=operationId||!state.TargetRoot.Equals(root,StringComparison.OrdinalIgnoreCase)||state.AuthorityKind!=host.AuthorityKind||ReleaseDigest(state.Release)!=state.Binding.ReleaseSha256||(state.Receipt!=null&&ReceiptDigest(state.Receipt)!=state.Receipt.ReceiptSha256))throw new IOException("update-recovery-binding-conflict");
  // Only records without a receipt, or whose receipt says recovery is required, are recovered.
  // Others are just re-reported.
  if(state.Receipt!=null&&state.Receipt.RecoveryState!="required")return Result(path,await Report(path,state,host,ct));
  // SuiteEngine's own recovery is attempted only when it reports pending recovery. If it still
  // reports pending afterwards, the operation is left as is.
  host.DemandQuiescent(root,state.Release);if(SuiteEngine.Inspect(root).Status=="recovery-required"&&SuiteEngine.Recover(root).Status=="recovery-required")throw new IOException("update-local-recovery-unconfirmed");
  // The target is accepted in exactly two states: the bound original inventory (baseline) or every
  // manifest file verifying (goal).
  var inventory=Digest(Observe(root,state.Release));var baseline=inventory==state.Binding.InventorySha256;var goal=state.Release.Files.All(f=>ManualUtilityUpdate.Matches(Path.Combine(root,state.Release.Utility,f.Name),f));
  // If the target is in neither state, nothing is written, so the record and files remain for
  // manual inspection.
  if(!baseline&&!goal)throw new IOException("update-recovery-neither-baseline-nor-goal; evidence preserved");
  // Goal means "installed" and baseline alone means "rolled-back". The receipt keeps the bound
  // digests and links any prior receipt by its digest, marked "recovery".
  var receipt=new UtilityUpdateReceipt(2,Guid.NewGuid().ToString("N"),operationId,state.GrantId??"not-admitted",state.Release.Utility,state.Release.ReleaseId,state.Release.Channel,state.Binding.ReleaseSha256,state.Binding.InventorySha256,state.Binding.PlanSha256,goal?"installed":"rolled-back",goal,"not-requested",goal?"not-required":"verified",host.Now,"",state.Receipt?.ReceiptSha256,state.Receipt==null?null:"recovery");
  receipt=receipt with{ReceiptSha256=ReceiptDigest(receipt)};
  // The superseded receipt is saved once in canonical form beside the record before it is
  // replaced, and an existing copy is not overwritten.
  if(state.Receipt!=null){var prior=Path.Combine(Path.GetDirectoryName(path)!,"prior-"+state.Receipt.ReceiptId+".json");if(!File.Exists(prior))File.WriteAllBytes(prior,Canonical(state.Receipt));}
  // Reported is reset so the new receipt is sent even if the one it replaces was already
  // acknowledged.
  state=state with{Phase="finished",Receipt=receipt,Reported=false};Write(path,state);
  return Result(path,await Report(path,state,host,ct));
 }
 sealed record FileObservation(string Name,long? Size,string? Sha256);
 sealed record OperationState(UtilityUpdateAdmission Binding,string TargetRoot,ManualUtilityUpdate.Manifest Release,string Phase,string? GrantId,UtilityUpdateReceipt? Receipt,int ReceivedFiles=0,int ReusedFiles=0,bool Reported=false,string AuthorityKind="central",FileObservation[]? Before=null);
}
