/*
 * Runs a test receive of one or more files through the block-transfer client, sending requests
 * aimed at an HTTPS API origin to a loopback HTTP server instead. RunAsync reads a JSON metadata
 * file, which must lie under a fixed artifact directory and carry fixtureOnly=true, and applies
 * command-line overrides. It then receives and verifies each listed file into a working directory
 * chosen per command. Progress records each phase in progress.json and on the console, and Forward
 * rewrites each outgoing request and can fail one chosen block request once. No install step runs:
 * a run ends either with a receipt file or with a "receive-held" phase.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorvaRix.EtcEngine;
namespace TorvaRix.EtcAgentUpdater;
internal static class CoreTransferFixture
{
 internal static async System.Threading.Tasks.Task<int> RunAsync(string[] args)
 {
  // args[0] is not read here; args[1] is the metadata path, and any further arguments are
  // option/value pairs.
  if (args.Length < 2) throw new ArgumentException("fixture metadata required");
  var metadataPath=Path.GetFullPath(args[1]);
  const string trustedArtifactRoot=@"D:\DEV\ProductOps\artifacts\";
  // GetFullPath resolves ".." segments first, so a path such as root\..\other fails this prefix
  // check.
  if(!metadataPath.StartsWith(trustedArtifactRoot,StringComparison.OrdinalIgnoreCase))throw new UnauthorizedAccessException("owned-fixture-metadata-required");
  using var metadataDocument=JsonDocument.Parse(File.ReadAllBytes(metadataPath));
  var value=metadataDocument.RootElement;
  if(!value.GetProperty("fixtureOnly").GetBoolean())throw new UnauthorizedAccessException("fixture-only-required");
  string Field(string field)=>value.GetProperty(field).GetString()!;
  string command=Field("commandId");
  var interrupt=-1;
  // Each option consumes the next argument, so a trailing option with no value throws
  // IndexOutOfRangeException, and an unknown token throws. For example, "--interrupt-block 3"
  // makes the handler fail the first request for block 3; -1 is used when the option is absent.
  for(var i=2;i<args.Length;i++)switch(args[i]){case"--command-id":command=args[++i];break;case"--interrupt-block":interrupt=int.Parse(args[++i]);break;default:throw new ArgumentException("fixture argument");}
  var api=new Uri(Field("api"));
  var loopback=new Uri(Field("loopback"));
  if(api.Scheme!="https"||loopback.Scheme!="http"||!loopback.IsLoopback||!command.StartsWith("ETCC-",StringComparison.Ordinal)||command.Length>256||command.Any(char.IsControl))throw new UnauthorizedAccessException("fixture-endpoint-invalid");
  var controllerStateRoot=Path.GetDirectoryName(metadataPath)!;
  // The directory name is the hex SHA-256 of the command id, so a rerun with the same id reuses
  // the same directory and its .attempt files, while different ids get different directories.
  var root=Path.Combine(controllerStateRoot,"updater-worker",Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(command))));
  Directory.CreateDirectory(root);
  void Progress(string phase,string? file=null,string? reason=null)
  {
   var evidence=new{schemaVersion=1,success=true,commandId=command,generatedAtUtc=DateTimeOffset.UtcNow,phase,file,reason,installRequested=false};
   var payload=JsonSerializer.SerializeToUtf8Bytes(evidence);
   // The payload goes to progress.pending first and is then moved over progress.json with
   // overwrite. A reader therefore sees a whole document rather than a partly written one.
   var pending=Path.Combine(root,"progress.pending");
   File.WriteAllBytes(pending,payload);
   File.Move(pending,Path.Combine(root,"progress.json"),true);
   Console.WriteLine(Encoding.UTF8.GetString(payload));
  }
  var trust=new UtilityTransferTrust(Field("issuerKeyId"),Field("publicKeyPem"),Field("publicKeySha256"),Field("trustConfigurationReference"));
  using var handler=new Forward(api,loopback,Field("credential"),interrupt,Progress);
  using var transport=UtilityBlockTransport.Fixture(handler);
  // A "files" array takes precedence. Without it, the single-file fields fileName,
  // expectedVersion, expectedSha256 and expectedSize form a one-element list.
  FixtureFile[] files=value.TryGetProperty("files",out var fileArray)?fileArray.EnumerateArray().Select(item=>new FixtureFile(item.GetProperty("name").GetString()!,item.GetProperty("version").GetString()!,item.GetProperty("sha256").GetString()!,item.GetProperty("size").GetInt64())).ToArray():new[]{new FixtureFile(Field("fileName"),Field("expectedVersion"),Field("expectedSha256"),value.GetProperty("expectedSize").GetInt64())};
  try
  {
   Progress("receive-started");
   foreach(var file in files)
   {
    // Only a bare file name passes, so a listed entry cannot place its output outside root.
    if(Path.GetFileName(file.Name)!=file.Name||file.Name is "."or".."||file.Name.Any(char.IsControl))throw new InvalidDataException("fixture-file-name");
    var destination=Path.Combine(root,file.Name);
    var attempt=destination+".attempt";
    string nodeId;
    // The .attempt file keeps the request id across runs, so a receive that was interrupted
    // resumes with the same id. On a first run, CreateNew plus a flushed write makes the new id
    // durable before any request is sent.
    if(File.Exists(attempt))nodeId=File.ReadAllText(attempt);
    else
    {
     nodeId=Guid.NewGuid().ToString("N");
     using var recoveryContent=new FileStream(attempt,FileMode.CreateNew,FileAccess.Write,FileShare.None);
     recoveryContent.Write(Encoding.ASCII.GetBytes(nodeId));
     recoveryContent.Flush(true);
    }
    Progress("receiving",file.Name);
    await UtilityTransferClient.ReceiveAsync(transport,api,command,new UtilityTransferPlanRequest(1,nodeId,file.Name,Field("nodeId"),file.Version,file.Sha256),Field("organizationId"),Field("deviceId"),trust,destination,Path.Combine(root,"transfer-logs"));
    // Verification runs only after the receive returns and checks the file against the hash and
    // size from the metadata.
    CoreInstaller.Verify(destination,new(file.Name,api.AbsoluteUri,file.Sha256,file.Size));
    Progress("file-verified",file.Name);
   }
   var result=JsonSerializer.SerializeToUtf8Bytes(new{schemaVersion=1,success=true,commandId=command,outcome="received-verified-install-not-run",fileCount=files.Length,files=files.Select(file=>new{file.Name,file.Sha256,file.Size}),installRequested=false,processExecutionRequested=false,generatedAtUtc=DateTimeOffset.UtcNow});
   // The receipt gets a unique name and is opened with CreateNew, so each successful run adds a
   // new receipt and never replaces an earlier one.
   using(var content=new FileStream(Path.Combine(root,"fixture-receipt-"+Guid.NewGuid().ToString("N")+".json"),FileMode.CreateNew,FileAccess.Write,FileShare.None))
   {
    content.Write(result);
    content.Flush(true);
   }
   Progress("received-verified-install-not-run");
   return 0;
  }
  catch(Exception exception)
  {
   // Failures inside the try, including a bad file name, become a "receive-held" phase and exit
   // code 1. Exceptions thrown before the try propagate to the caller instead.
   Progress("receive-held",null,UserOperationDisplay.SafeDetail(exception.GetType().Name+": "+exception.Message));
   return 1;
  }
 }
 private sealed record FixtureFile(string Name,string Version,string Sha256,long Size);
 private sealed class Forward(Uri origin,Uri loopback,string credential,int interrupt,Action<string,string,string?>status):HttpMessageHandler
 {
  /// <summary>
  /// With redirects disabled, a loopback response cannot send the forwarded request, along with its
  /// bearer header, to another address.
  /// </summary>
  private readonly HttpClient client=new(new HttpClientHandler{AllowAutoRedirect=false});
  private bool interrupted;
  protected override async System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,System.Threading.CancellationToken token)
  {
   // Scheme, host and port must match the API origin. This only checks the target: the request is
   // actually sent to loopback.
   if(request.RequestUri!.GetLeftPart(UriPartial.Authority)!=origin.GetLeftPart(UriPartial.Authority))throw new UnauthorizedAccessException("fixture-origin");
   if(request.RequestUri.AbsolutePath.Contains("/blocks/",StringComparison.Ordinal))
   {
    // The block number comes from the last path segment, so ".../blocks/7" gives 7; a segment that
    // is not a number throws FormatException.
    var blockNumber=int.Parse(request.RequestUri.Segments.Last());
    status("block-requested",blockNumber.ToString(),null);
    // The interrupted flag makes only the first request for that block fail, so a retry in the
    // same process goes through.
    if(blockNumber==interrupt&&!interrupted)
    {
     interrupted=true;
     throw new HttpRequestException("explicit-fixture-block-interruption");
    }
   }
   // Only the path and query carry over to the loopback base. The original headers are not copied,
   // the Authorization header is replaced, and of the content headers only the content type is
   // kept.
   using var forward=new HttpRequestMessage(request.Method,new Uri(loopback,request.RequestUri.PathAndQuery));
   forward.Headers.Authorization=new AuthenticationHeaderValue("Bearer",credential);
   if(request.Content!=null)
   {
    forward.Content=new ByteArrayContent(await request.Content.ReadAsByteArrayAsync(token));
    forward.Content.Headers.ContentType=request.Content.Headers.ContentType;
   }
   // ResponseHeadersRead returns as soon as the headers arrive and leaves the body to be streamed
   // by the caller.
   return await client.SendAsync(forward,HttpCompletionOption.ResponseHeadersRead,token);
  }
  protected override void Dispose(bool disposing)
  {
   if(disposing)client.Dispose();
   base.Dispose(disposing);
  }
 }
}
