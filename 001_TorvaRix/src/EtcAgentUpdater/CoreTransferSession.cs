/*
 * Builds an authenticated transfer session for one command from the agent's local registration
 * files. The session receives core files and reports stage and outcome results back to the API.
 * Open checks the command id and loads the pinned transfer trust. It reads the agent and
 * server-identity JSON with size and link checks, requires an HTTPS host from a fixed list, and
 * decrypts the machine-protected device credential into a bearer header. ReceiveAsync,
 * ConfirmCoreStageAsync and ConfirmOriginalOutcomeAsync then share that transport and the
 * recipient triple of organization, device and server ids. VerifyLocalRecoveryRecipient checks a
 * saved receipt against the same registration without opening a session.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorvaRix.EtcEngine;
namespace TorvaRix.EtcAgentUpdater;
internal sealed class CoreTransferSession:IDisposable
{
 /// <summary>
 /// The command and device ids are joined by a newline before hashing, so the same command on
 /// another device gives a different key. Open rejects control characters in the command id, which
 /// keeps a split point such as ("a","bc") apart from ("ab","c").
 /// </summary>
 internal string StageKey=>"shared-core-"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(command+"\n"+device)));
 private readonly UtilityBlockTransport transport;private readonly UtilityTransferTrust trust;private readonly Uri api;private readonly string command,device,store,node;
 private CoreTransferSession(UtilityBlockTransport transport,UtilityTransferTrust trust,Uri api,string command,string device,string store,string node)
 {this.transport=transport;this.trust=trust;this.api=api;this.command=command;this.device=device;this.store=store;this.node=node;}
 /// <summary>
 /// Rejects the file if it or any existing ancestor directory is a reparse point, and caps the size
 /// before any bytes are read.
 /// </summary>
 private static JsonDocument Read(string path)
 {
  var full=Path.GetFullPath(path);
  for(var directory=new DirectoryInfo(Path.GetDirectoryName(full)!);directory!=null;directory=directory.Parent)
   if(directory.Exists&&(directory.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("transfer-registration-linked-path");
  if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("transfer-registration-linked-file");
  using var content=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
  if(content.Length>64*1024)throw new InvalidDataException("transfer-registration-limit");
  var bytes=new byte[content.Length];
  content.ReadExactly(bytes);
  return JsonDocument.Parse(bytes);
 }
 private static string Field(JsonElement value,string name)
 {
  // Names match case-insensitively and exactly one match is required, so a document holding both
  // "DeviceId" and "deviceid" is rejected. Missing, non-string or blank values are rejected too.
  var matches=value.EnumerateObject().Where(p=>p.Name.Equals(name,StringComparison.OrdinalIgnoreCase)).ToArray();
  if(matches.Length!=1||matches[0].Value.ValueKind!=JsonValueKind.String||string.IsNullOrWhiteSpace(matches[0].Value.GetString()))throw new InvalidDataException("transfer-registration-field");
  return matches[0].Value.GetString()!;
 }
 internal static CoreTransferSession Open(string commandId,string? stateRoot=null)
 {
  if(!commandId.StartsWith("ETCC-",StringComparison.Ordinal)||commandId.Length>256||commandId.Any(char.IsControl))throw new InvalidDataException("transfer-command-id-invalid");
  stateRoot??=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"TorvaRix","ETCAgent");
  // A missing pin configuration comes back as null and stops the session; no trust is derived from
  // the server.
  var trust=UtilityTransferClient.LoadConfiguredTrust(Path.Combine(stateRoot,"transfer-authority-pin.json"))??throw new UnauthorizedAccessException("transfer-independent-pin-required");
  using var agent=Read(Path.Combine(stateRoot,"central-agent.json"));
  using var serverIdentity=Read(Path.Combine(stateRoot,"management-security","server-identity.json"));
  var api=new Uri(Field(agent.RootElement,"ApiBaseUrl"));
  // Any port is accepted here, whereas VerifyLocalRecoveryRecipient also requires the default
  // port.
  if(api.Scheme!="https"||!string.IsNullOrEmpty(api.UserInfo)||new[]{"www.agent-portal.example","agent-portal.example","api.agent-portal.example"}.Contains(api.Host,StringComparer.OrdinalIgnoreCase)==false)throw new UnauthorizedAccessException("transfer-official-origin-required");
  // DPAPI with LocalMachine scope and no extra entropy, so the credential decrypts only on this
  // machine.
  var deviceBytes=ProtectedData.Unprotect(Convert.FromBase64String(Field(agent.RootElement,"ProtectedDeviceCredential")),null,DataProtectionScope.LocalMachine);
  string credential;
  // The finally clears the decrypted byte buffer even if decoding throws; the resulting string is
  // not cleared.
  try{credential=Encoding.UTF8.GetString(deviceBytes);}
  finally{CryptographicOperations.ZeroMemory(deviceBytes);}
  // The absolute path "/api/v1/etc-agent/" replaces any path given in ApiBaseUrl. The fields map
  // as store = OrganizationId, device = DeviceId and node = ServerId.
  return new CoreTransferSession(UtilityBlockTransport.FromExistingCredential(new AuthenticationHeaderValue("Bearer",credential)),trust,new Uri(api,"/api/v1/etc-agent/"),commandId,Field(agent.RootElement,"DeviceId"),Field(agent.RootElement,"OrganizationId"),Field(serverIdentity.RootElement,"ServerId"));
 }
 internal static void VerifyLocalRecoveryRecipient(AgentUpdateReceipt receipt,string? stateRoot=null)
 {
  stateRoot??=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"TorvaRix","ETCAgent");
  using var agent=Read(Path.Combine(stateRoot,"central-agent.json"));
  var api=new Uri(Field(agent.RootElement,"ApiBaseUrl"));
  // Requires HTTPS, the default port, no user info, a listed host and a DeviceId equal to the
  // receipt's.
  if(api.Scheme!="https"||!api.IsDefaultPort||api.UserInfo!=""||!new[]{"www.agent-portal.example","agent-portal.example","api.agent-portal.example"}.Contains(api.Host,StringComparer.OrdinalIgnoreCase)||Field(agent.RootElement,"DeviceId")!=receipt.DeviceId)throw new UnauthorizedAccessException("복구 기록과 현재 PC 등록 신원이 다릅니다.");
  var deviceBytes=ProtectedData.Unprotect(Convert.FromBase64String(Field(agent.RootElement,"ProtectedDeviceCredential")),null,DataProtectionScope.LocalMachine);
  // The credential is decrypted only to confirm that it is non-empty, then cleared.
  try{if(deviceBytes.Length==0)throw new UnauthorizedAccessException("기존 등록 인증정보 확인 실패");}finally{CryptographicOperations.ZeroMemory(deviceBytes);}
  // The recipient is checked only when the receipt carries a core stage. It is compared as
  // (organization, device, server), in the same order Open uses.
  if(receipt.CoreStage is{} stage)
  {
   using var serverIdentity=Read(Path.Combine(stateRoot,"management-security","server-identity.json"));
   if(stage.Release.Recipient!=new CoreTransferRecipient(Field(agent.RootElement,"OrganizationId"),receipt.DeviceId,Field(serverIdentity.RootElement,"ServerId")))throw new UnauthorizedAccessException("복구 기록의 매장·서버 신원이 다릅니다.");
  }
 }
 internal async System.Threading.Tasks.Task ReceiveAsync(CoreInstaller.Item item,string destination,string version)
 {
  var attempt=destination+".transfer-attempt";
  string requestId;
  // An existing attempt file must not be a link and must be exactly 32 bytes, the length of a Guid
  // in "N" format. Anything else stops the receive rather than resuming with an altered id.
  if(File.Exists(attempt))
  {if((File.GetAttributes(attempt)&FileAttributes.ReparsePoint)!=0||new FileInfo(attempt).Length!=32)throw new InvalidDataException("transfer-attempt-invalid");requestId=File.ReadAllText(attempt);}
  else
  {
   requestId=Guid.NewGuid().ToString("N");
   using var recoveryContent=new FileStream(attempt,FileMode.CreateNew,FileAccess.Write,FileShare.None);
   recoveryContent.Write(Encoding.ASCII.GetBytes(requestId));
   recoveryContent.Flush(true);
  }
  // Transfer logs go beside the destination, and the plan pairs the stored request id with the
  // server node id, the version and the expected hash.
  await UtilityTransferClient.ReceiveAsync(transport,api,command,new UtilityTransferPlanRequest(1,requestId,item.Name,node,version,item.Sha256),store,device,trust,destination,Path.Combine(Path.GetDirectoryName(destination)!,"transfer-logs"));
 }
 public void Dispose()=>transport.Dispose();
 internal async System.Threading.Tasks.Task ConfirmCoreStageAsync(CoreUpdateStage stage)
 {
  // The stage must belong to this session's command and to its exact (store, device, node)
  // recipient.
  if(stage.Release.OperationId!=command||stage.Release.Recipient!=new CoreTransferRecipient(store,device,node))throw new UnauthorizedAccessException("core-stage-current-registration-conflict");
  // BaseAddress is reset to the API host root, replacing the etc-agent path used by ReceiveAsync.
  transport.Client.BaseAddress=new Uri(api,"/");
  await CoreTransferContract.ConfirmCurrentAsync(transport.Client,stage,trust,System.Threading.CancellationToken.None);
 }
 internal async System.Threading.Tasks.Task ConfirmOriginalOutcomeAsync(AgentUpdateReceipt receipt)
 {
  // Rejects a receipt for another command or device, one whose Result is still the default value,
  // or one without a registered handoff.
  if(receipt.CommandId!=command||receipt.DeviceId!=device||receipt.Result==default||!receipt.HandoffRegistered)throw new UnauthorizedAccessException("original-outcome-registration-conflict");
  transport.Client.BaseAddress=new Uri(api,"/");
  // The report gets a fixed 15-second budget, after which the token cancels the call.
  using var budget=new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
  await AgentUpdateReceipts.ReportAsync(transport.Client,receipt,budget.Token);
 }
}
