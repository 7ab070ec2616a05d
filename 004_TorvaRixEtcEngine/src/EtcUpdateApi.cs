/*
 * Verifies signed relay envelopes for ordered package transfers between store nodes, and sends
 * publish requests to the primary store server. Each verify entry point first checks the RSA-PSS
 * signature against the pinned trust key in VerifySignature, and only then parses the signed bytes
 * with Parse. Parse rejects duplicate keys, unknown members and any field the target type has that
 * the input omits. Each entry point then checks scope, time windows, node rules through
 * ValidateNode and the embedded manifest hash before returning a verified record. PublishClient
 * sends every call to the node chosen by Primary, which validates the network settings and takes
 * the first registered target.
 */
namespace TorvaRix.EtcEngine;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Blocks = VELVEVIO.Shared.Updates.Blocks;

public static class OrderedRelayContract {
 public const string Protocol="su-ordered-relay-v1";
 /// <summary>
 /// Web defaults give camelCase names, but case-insensitive matching is turned off and unmapped
 /// members are an error, so the property set and spelling are fixed by the record types.
 /// </summary>
 public static readonly System.Text.Json.JsonSerializerOptions Json=new(System.Text.Json.JsonSerializerDefaults.Web){UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,PropertyNameCaseInsensitive=false,MaxDepth=12};
  /// <summary>
  /// Produces uppercase hex, and pinned or embedded hashes are compared with ordinal string
  /// equality, so they must also be uppercase hex to match.
  /// </summary>
  public static string Hash(System.ReadOnlySpan<byte> bytes)=>Convert.ToHexString(SHA256.HashData(bytes));
  /// <summary>
  /// The path goes through CheckPath before opening, and the stream length is checked against the
  /// limit before anything is read, so an oversized file is never loaded.
  /// </summary>
  public static T ReadFile<T>(string path,int limit=65536){ManualUtilityUpdate.CheckPath(path);using FileStream stream=new(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(stream.Length>limit)throw new InvalidDataException("relay-file-limit");var bytes=new byte[checked((int)stream.Length)];stream.ReadExactly(bytes);return Parse<T>(bytes,limit);}
  /// <summary>
  /// Works in three passes: a JsonDocument parse with depth 12 plus a duplicate-key scan, typed
  /// deserialization, then Complete, which compares the input tree with the value re-serialized
  /// under the same options. Example: input {"a":1} for a record with members a and b serializes
  /// back with two properties, so the count check fails with relay-missing-field.
  /// </summary>
  public static T Parse<T>(byte[] bytes,int limit=65536){
    if(bytes.Length>limit)throw new InvalidDataException("relay-size-limit");
    // Duplicate names are rejected before deserialization, so the typed value cannot silently
    // reflect only one of two conflicting entries.
    using var doc=System.Text.Json.JsonDocument.Parse(bytes,new System.Text.Json.JsonDocumentOptions{MaxDepth=12});Unique(doc.RootElement);
    var value=System.Text.Json.JsonSerializer.Deserialize<T>(doc.RootElement,Json)??throw new InvalidDataException("relay-empty");
    Complete(doc.RootElement,System.Text.Json.JsonSerializer.SerializeToElement(value,Json));return value;
  }
  /// <summary>
  /// Names are compared case-insensitively, so "id" and "Id" in one object count as duplicates even
  /// though deserialization is case-sensitive. Recurses into every property value and array item.
  /// </summary>
  static void Unique(System.Text.Json.JsonElement e){if(e.ValueKind==System.Text.Json.JsonValueKind.Object){var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var p in e.EnumerateObject()){if(!names.Add(p.Name))throw new InvalidDataException("relay-duplicate-field");Unique(p.Value);}}else if(e.ValueKind==System.Text.Json.JsonValueKind.Array)foreach(var item in e.EnumerateArray())Unique(item);}
  /// <summary>
  /// Only shape is compared, not primitive values: objects need equal property counts and every
  /// normalized name present in the input (case-sensitive lookup), and arrays need equal lengths
  /// with items compared pairwise.
  /// </summary>
  static void Complete(System.Text.Json.JsonElement e,System.Text.Json.JsonElement normalized){
   if(normalized.ValueKind==System.Text.Json.JsonValueKind.Object){if(e.ValueKind!=System.Text.Json.JsonValueKind.Object||e.EnumerateObject().Count()!=normalized.EnumerateObject().Count())throw new InvalidDataException("relay-missing-field");
    foreach(var p in normalized.EnumerateObject()){if(!e.TryGetProperty(p.Name,out var child))throw new InvalidDataException("relay-missing-field");Complete(child,p.Value);}return;}
   if(normalized.ValueKind==System.Text.Json.JsonValueKind.Array){if(e.ValueKind!=System.Text.Json.JsonValueKind.Array||e.GetArrayLength()!=normalized.GetArrayLength())throw new InvalidDataException("relay-array-invalid");
    for(int i=0;i<normalized.GetArrayLength();i++)Complete(e[i],normalized[i]);}
  }
  /// <summary>
  /// Parsing happens only on bytes the pinned key signed, and the result carries the hash of those
  /// exact signed bytes.
  /// </summary>
  public static VerifiedRelay Verify(RelaySignedEnvelope signed,UtilityTransferTrust trust,DateTimeOffset now){
   var bytes=VerifySignature(signed,trust);var envelope=Parse<RelayEnvelope>(bytes,65536);return Validate(signed,envelope,trust,now,bytes);
  }
  static byte[] VerifySignature(RelaySignedEnvelope signed,UtilityTransferTrust trust){
   // All four pins must hold. Example: key id k1 requires the configuration reference
   // etc-transfer-authority/k1.
   if(signed.Algorithm!="RSA-PSS-SHA256"||signed.IssuerKeyId!=trust.KeyId||signed.PublicKeySha256!=trust.PublicKeySha256||trust.ConfigurationReference!="etc-transfer-authority/"+trust.KeyId)throw new System.UnauthorizedAccessException("relay-issuer-pin");
   // Limits apply to the decoded byte lengths; text that is not valid base64 throws from Convert
   // before any limit check.
   var bytes=Convert.FromBase64String(signed.EnvelopeBytesBase64);var signature=Convert.FromBase64String(signed.SignatureBase64);if(bytes.Length>65536||signature.Length>8192)throw new InvalidDataException("relay-envelope-limit");
   using RSA rsa=RSA.Create();rsa.ImportFromPem(trust.PublicKeyPem);
   // The imported key must have at least 2048 bits and its SubjectPublicKeyInfo hash must equal
   // the pinned hash, so a PEM holding another key fails even if the signature checks out. The
   // signature covers SignatureInput(bytes), not the raw bytes.
   if(rsa.KeySize<2048||Hash(rsa.ExportSubjectPublicKeyInfo())!=trust.PublicKeySha256||!rsa.VerifyData(Blocks.RelayApprovalVerifier.SignatureInput(bytes),signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw new System.UnauthorizedAccessException("relay-signature");
   return bytes;
  }
  static VerifiedRelay Validate(RelaySignedEnvelope signed,RelayEnvelope e,UtilityTransferTrust trust,DateTimeOffset now,byte[] bytes){
   // The node list must hold 2 to 32 entries, and the session id must be a 32-digit hex GUID
   // (format N).
   if(e.SchemaVersion!=1||e.Protocol!=Protocol||e.Product!="Utility"||e.ApprovedOrderRevision!=1||!Guid.TryParseExact(e.RelaySessionId,"N",out _)||e.IssuerKeyId!=trust.KeyId||(e.Scope!="store-lan"&&e.Scope!="approved-stores")||e.SelectionPolicy!="nearest-preceding-ready-with-catch-up"||e.StateRevision<1||e.OrderedNodes is null||e.OrderedNodes.Length<2||e.OrderedNodes.Length>32)throw new UnauthorizedAccessException("relay-scope");
   // Issued may be up to 5 s ahead of now and at most 20 s old, and the lifetime is capped at 15
   // s. Example: now 12:00:00 and issued 11:59:50 allow an expiry up to 12:00:05, so 12:00:04
   // passes and 12:00:06 fails.
   if(!DateTimeOffset.TryParse(e.IssuedAt,out var issued)||!DateTimeOffset.TryParse(e.ExpiresAt,out var expires)||issued>now.AddSeconds(5)||issued<now.AddSeconds(-20)||expires<=now||expires>issued.AddSeconds(15))throw new UnauthorizedAccessException("relay-expired");
   // Under store-lan every node must belong to the source's organization.
   foreach(var n in e.OrderedNodes){ValidateNode(n);if(e.Scope=="store-lan"&&n.OrganizationId!=e.Source.OrganizationId)throw new UnauthorizedAccessException("relay-store-scope");}
   // Each of the four identifiers must be unique across the ordered nodes, compared ordinally.
   foreach(var values in new[]{e.OrderedNodes.Select(n=>n.DeviceId),e.OrderedNodes.Select(n=>n.ServerId),e.OrderedNodes.Select(n=>n.CommandId),e.OrderedNodes.Select(n=>n.TransferAttemptId)})if(values.Distinct(StringComparer.Ordinal).Count()!=e.OrderedNodes.Length)throw new UnauthorizedAccessException("relay-duplicate-node");
   // Positions are found by RelayNode equality; -1 means the node is not in the list.
   int source=Array.IndexOf(e.OrderedNodes,e.Source),recipient=Array.IndexOf(e.OrderedNodes,e.Recipient);
   // The recipient must come after the source, and SkippedOrderIndexes must list exactly the
   // indexes between them in descending order. Example: source 1 and recipient 4 give Range(2,2)
   // reversed, [3,2]; adjacent nodes require an empty list.
   if(source<0||recipient<=source||e.OperationId!=e.Recipient.CommandId||e.TransferAttemptId!=e.Recipient.TransferAttemptId||string.IsNullOrEmpty(e.SourceGrantId)||string.IsNullOrEmpty(e.ApprovalReference)||!e.SkippedOrderIndexes.SequenceEqual(Enumerable.Range(source+1,recipient-source-1).Reverse()))throw new UnauthorizedAccessException("relay-order-binding");
   // The manifest is capped at 1 MiB and must match its stated hash before it is deserialized.
   var manifestBytes=Convert.FromBase64String(e.ManifestBytesBase64);if(manifestBytes.Length>1048576||Hash(manifestBytes)!=e.ManifestSha256)throw new InvalidDataException("relay-manifest-hash");
   // The manifest is deserialized directly, not through Parse, so the duplicate and completeness
   // passes do not apply to it; manifest.Validate and the package-hash match do.
   var manifest=System.Text.Json.JsonSerializer.Deserialize<Blocks.BlockManifest>(manifestBytes,Json)??throw new InvalidDataException("relay-manifest");manifest.Validate();if(manifest.Sha256!=e.PackageSha256)throw new InvalidDataException("relay-package-hash");
   return new(signed,e,manifest,Hash(bytes));
  }
  public static VerifiedRelayBootstrap VerifyBootstrap(RelaySignedEnvelope signed,UtilityTransferTrust trust,Uri central,DateTimeOffset now){
   // Block routes are rebuilt from this URI later, so it must be https with no user info, query or
   // fragment.
   if(central.Scheme!="https"||central.UserInfo!=""||central.Query!=""||central.Fragment!="")throw new UnauthorizedAccessException("relay-bootstrap-central-origin");
   var bootstrap=Parse<RelaySourceBootstrap>(VerifySignature(signed,trust),65536);var origin=bootstrap.OriginTransferPlan;
   // The source must be the first node, and FileName must be a non-empty bare name with no
   // directory part.
   if(bootstrap.Purpose!="source-bootstrap-only"||bootstrap.SchemaVersion!=1||bootstrap.Protocol!=Protocol||bootstrap.Product!="Utility"||bootstrap.ApprovedOrderRevision!=1||bootstrap.StateRevision<1||!Guid.TryParseExact(bootstrap.RelaySessionId,"N",out _)||bootstrap.OrderedNodes is null||bootstrap.OrderedNodes.Length<2||bootstrap.OrderedNodes.Length>32||bootstrap.Source!=bootstrap.OrderedNodes[0]||bootstrap.IssuerKeyId!=trust.KeyId||(bootstrap.Scope!="store-lan"&&bootstrap.Scope!="approved-stores")||Path.GetFileName(bootstrap.FileName)!=bootstrap.FileName||bootstrap.FileName.Length==0)throw new UnauthorizedAccessException("relay-bootstrap-scope");
   foreach(var n in bootstrap.OrderedNodes){ValidateNode(n);if(bootstrap.Scope=="store-lan"&&n.OrganizationId!=bootstrap.Source.OrganizationId)throw new UnauthorizedAccessException("relay-bootstrap-store");}
   foreach(var values in new[]{bootstrap.OrderedNodes.Select(n=>n.DeviceId),bootstrap.OrderedNodes.Select(n=>n.ServerId),bootstrap.OrderedNodes.Select(n=>n.CommandId),bootstrap.OrderedNodes.Select(n=>n.TransferAttemptId)})if(values.Distinct().Count()!=bootstrap.OrderedNodes.Length)throw new UnauthorizedAccessException("relay-bootstrap-duplicate-node");
   // The window is wider than for relay envelopes: 5 s ahead, at most 35 s old, a lifetime of at
   // most 30 s, and the expiry may not pass the origin plan's own expiry.
   if(!DateTimeOffset.TryParse(bootstrap.IssuedAt,out var issued)||!DateTimeOffset.TryParse(bootstrap.ExpiresAt,out var expires)||issued>now.AddSeconds(5)||issued<now.AddSeconds(-35)||expires<=now||expires>issued.AddSeconds(30)||!DateTimeOffset.TryParse(origin.ExpiresAt,out var originExpires)||expires>originExpires)throw new UnauthorizedAccessException("relay-bootstrap-expired");
   // Falls back to the source node's attempt id when no origin attempt id is given.
   var sourceAttempt=bootstrap.OriginTransferAttemptId??bootstrap.Source.TransferAttemptId;
   // The origin plan must name the same command, attempt, grant and manifest bytes as the
   // bootstrap, and carry the same trust pins.
   if(!Guid.TryParseExact(sourceAttempt,"N",out _)||origin.SchemaVersion!=1||origin.OperationId!=bootstrap.Source.CommandId||origin.RegisteredAttemptId!=sourceAttempt||origin.ApprovalReference!=bootstrap.SourceGrantId||origin.ManifestBytesBase64!=bootstrap.ManifestBytesBase64||origin.IssuerKeyId!=trust.KeyId||origin.PublicKeySha256!=trust.PublicKeySha256||origin.Algorithm!="RSA-PSS-SHA256"||origin.TrustConfigurationReference!=trust.ConfigurationReference||origin.StateRevision<1)throw new UnauthorizedAccessException("relay-bootstrap-origin-binding");
   var manifestBytes=Convert.FromBase64String(bootstrap.ManifestBytesBase64);if(Hash(manifestBytes)!=bootstrap.ManifestSha256)throw new InvalidDataException("relay-bootstrap-manifest");
   var manifest=System.Text.Json.JsonSerializer.Deserialize<Blocks.BlockManifest>(manifestBytes,Json)??throw new InvalidDataException("relay-bootstrap-empty");manifest.Validate();
   // The origin plan needs one block URL per manifest block.
   if(manifest.Sha256!=bootstrap.PackageSha256||origin.BlockUrls.Length!=manifest.Blocks.Count)throw new InvalidDataException("relay-bootstrap-package");
   using RSA rsa=RSA.Create();rsa.ImportFromPem(trust.PublicKeyPem);
   // The approval is bound to the product, the source's organization, server and device, both
   // hashes, and the current time.
   var approval=Blocks.RelayApprovalVerifier.Verify(Convert.FromBase64String(origin.ApprovalBytesBase64),Convert.FromBase64String(origin.SignatureBase64),rsa,"Utility",bootstrap.Source.OrganizationId,bootstrap.Source.ServerId,bootstrap.Source.DeviceId,bootstrap.PackageSha256,bootstrap.ManifestSha256,now);
   if(approval.OperationId!=bootstrap.Source.CommandId||approval.ApprovalReference!=bootstrap.SourceGrantId)throw new UnauthorizedAccessException("relay-bootstrap-original-approval");
   // With a leading slash, the relative route replaces any path on central. Example: block 0 must
   // equal .../transfer-grants/{grant}/blocks/0 built from the escaped ids.
   for(int i=0;i<origin.BlockUrls.Length;i++){var u=new Uri(central,$"/api/v1/etc-agent/commands/{Uri.EscapeDataString(bootstrap.Source.CommandId)}/transfer-grants/{Uri.EscapeDataString(bootstrap.SourceGrantId)}/blocks/{i}");
    if(origin.BlockUrls[i]!=u.AbsoluteUri)throw new UnauthorizedAccessException("relay-bootstrap-origin-route");}
   return new(signed,bootstrap,manifest);
  }
  public static VerifiedRelayMember VerifyMember(RelaySignedEnvelope signed,UtilityTransferTrust trust,DateTimeOffset now){
   var d=Parse<RelayMemberDiscovery>(VerifySignature(signed,trust),65536);
   // OwnNode must sit at OrderIndex; index 0 requires role source and no prefetch, and any later
   // index requires role recipient with prefetch required.
   if(d.SchemaVersion!=1||d.Protocol!=Protocol||d.Purpose!="member-session-discovery-only"||d.Product!="Utility"||d.ApprovedOrderRevision!=1||d.OrderedNodes is null||d.OrderedNodes.Length<2||d.OrderedNodes.Length>32||d.OrderIndex<0||d.OrderIndex>=d.OrderedNodes.Length||d.OwnNode!=d.OrderedNodes[d.OrderIndex]||d.Role!=(d.OrderIndex==0?"source":"recipient")||d.PrefetchRequired!=(d.OrderIndex>0)||d.StateRevision<1||d.IssuerKeyId!=trust.KeyId||!Guid.TryParseExact(d.RelaySessionId,"N",out _)||(d.Scope!="store-lan"&&d.Scope!="approved-stores")||(d.ControlState!="active"&&d.ControlState!="paused"&&d.ControlState!="revoked")||string.IsNullOrWhiteSpace(d.OwnApprovalReference)||Path.GetFileName(d.FileName)!=d.FileName)throw new UnauthorizedAccessException("relay-member-scope");
   foreach(var n in d.OrderedNodes){ValidateNode(n);if(d.Scope=="store-lan"&&n.OrganizationId!=d.OwnNode.OrganizationId)throw new UnauthorizedAccessException("relay-member-store");}
   foreach(var values in new[]{d.OrderedNodes.Select(n=>n.DeviceId),d.OrderedNodes.Select(n=>n.ServerId),d.OrderedNodes.Select(n=>n.CommandId),d.OrderedNodes.Select(n=>n.TransferAttemptId)})if(values.Distinct().Count()!=d.OrderedNodes.Length)throw new UnauthorizedAccessException("relay-member-duplicate-node");
   // PrefetchSatisfied without a required prefetch is only accepted in the origin-source state.
   if(d.ReceiveState is not("held"or"origin-source"or"prefetch-required"or"prefetch-complete"or"prefetch-stale"or"receiving"or"paused"or"revoked")||(d.PrefetchSatisfied&&(!d.PrefetchRequired&&d.ReceiveState!="origin-source")))throw new UnauthorizedAccessException("relay-member-receive-state");
   // Uses the same 5/20/15 second windows as relay envelopes; the session expiry must parse and,
   // only while active, must still be in the future.
   if(!DateTimeOffset.TryParse(d.IssuedAt,out var issued)||!DateTimeOffset.TryParse(d.ExpiresAt,out var expires)||issued>now.AddSeconds(5)||issued<now.AddSeconds(-20)||expires<=now||expires>issued.AddSeconds(15)||!DateTimeOffset.TryParse(d.SessionExpiresAt,out var sessionExpires)||(d.ControlState=="active"&&sessionExpires<=now))throw new UnauthorizedAccessException("relay-member-expired");
   var bytes=Convert.FromBase64String(d.ManifestBytesBase64);if(Hash(bytes)!=d.ManifestSha256)throw new InvalidDataException("relay-member-manifest");
   var manifest=System.Text.Json.JsonSerializer.Deserialize<Blocks.BlockManifest>(bytes,Json)??throw new InvalidDataException("relay-member-empty");manifest.Validate();if(manifest.Sha256!=d.PackageSha256)throw new InvalidDataException("relay-member-package");
   if(d.OwnReport is { } r){
    // Durable indexes must be unique and within the block range, and WholeHashVerified requires
    // every block to be durable. Example: 4 blocks with [0,1,3] and WholeHashVerified fails.
    if(r.SchemaVersion!=1||r.TransferAttemptId!=d.OwnNode.TransferAttemptId||r.Sequence<1||r.DurableIndexes.Any(i=>i<0||i>=manifest.Blocks.Count)||r.DurableIndexes.Distinct().Count()!=r.DurableIndexes.Length||(r.WholeHashVerified&&r.DurableIndexes.Length!=manifest.Blocks.Count))throw new UnauthorizedAccessException("relay-member-report");
   }
   // A satisfied prefetch needs an active session. When prefetch is required it also needs
   // prefetch-complete, a whole-hash-verified report, and both report timestamps within 15 s of
   // now in either direction.
   if(d.PrefetchSatisfied&&(d.ControlState!="active"||(d.PrefetchRequired&&(d.ReceiveState!="prefetch-complete"||d.OwnReport?.WholeHashVerified!=true||!DateTimeOffset.TryParse(d.OwnReport!.ObservedAt,out var observed)||Math.Abs((now-observed).TotalSeconds)>15||!DateTimeOffset.TryParse(d.OwnReportReceivedAt,out var received)||Math.Abs((now-received).TotalSeconds)>15))))throw new UnauthorizedAccessException("relay-member-satisfied-binding");
   return new(signed,d,manifest);
  }
  /// <summary>
  /// Each id must be 1 to 96 characters of ASCII letters, digits, '-' or '_'.
  /// </summary>
  public static void ValidateNode(RelayNode n){foreach(var id in new[]{n.OrganizationId,n.ServerId,n.DeviceId,n.CommandId})if(id is null||id.Length==0||id.Length>96||!id.All(c=>char.IsAsciiLetterOrDigit(c)||c=='-'||c=='_'))throw new UnauthorizedAccessException("relay-node-id");
   // The source URL must be absolute, https, non-loopback, with path exactly /api/v1/etc-relay/
   // and already in canonical form, since Uri lowercases the host and drops a default port, which
   // makes AbsoluteUri differ.
   if(!Guid.TryParseExact(n.TransferAttemptId,"N",out _)||n.CertificateSha256 is null||n.CertificateSha256.Length!=64||!n.CertificateSha256.All(Uri.IsHexDigit)||!Uri.TryCreate(n.SourceUrl,UriKind.Absolute,out var uri)||uri.Scheme!="https"||uri.UserInfo!=""||uri.Query!=""||uri.Fragment!=""||uri.IsLoopback||uri.AbsolutePath!="/api/v1/etc-relay/"||uri.AbsoluteUri!=n.SourceUrl)throw new UnauthorizedAccessException("relay-node-route");}
}
public static class PublishClient{
  /// <summary>
  /// The first target is treated as the primary and needs a server id, a certificate hash and at
  /// least one allowed address.
  /// </summary>
  public static ServerNode Primary(NetworkSettings network){network.Validate();var m=network.Targets.FirstOrDefault()??throw new InvalidOperationException("매장 서버를 먼저 등록하세요.");if(m.ServerId is null||m.CertificateSha256 is null||!m.Addresses.Any(a=>a.Allowed))throw new InvalidOperationException("대표 서버 연결 정보를 확인하세요.");return m;}
 public static async Task<SyncReport?> StatusAsync(LocalClient client,NetworkSettings network,CancellationToken ct)=>(await client.SendNodeAsync(Primary(network),new("publish-status",null,null,null,null,false),ct)).Item1.Sync;
 public static async Task<SyncReport?> StatusAsync(LocalClient client,NetworkSettings network,string requestId,string utility,CancellationToken ct)=>(await client.SendNodeAsync(Primary(network),new("publish-status",utility,null,requestId,null,false),ct)).Item1.Sync;
  /// <summary>
  /// The publish request carries the roster hash of the network settings; a reply without a sync
  /// report throws IOException instead of returning null.
  /// </summary>
  public static async Task<SyncReport> SubmitAsync(LocalClient client,NetworkSettings network,ApplyRequest request,CancellationToken ct,Action<TransferProgress>? progress=null)=>(await client.SendNodeAsync(Primary(network),new("publish",null,request,ServerSync.RosterHash(network),null,false),ct,progress)).Item1.Sync??throw new IOException("대표 서버의 동기화 접수 응답이 없습니다. 코어를 함께 업데이트하세요.");
}
