/*
 * Checks a signed relay approval plan, keeps relay order state in a hash-checked journal file, and
 * validates relay target scopes. Verification checks the signature over a domain-prefixed copy of
 * the raw JSON before parsing it. It then rejects duplicate or unknown fields, bad values, and any
 * plan whose targets do not include the caller's store, node and device. RelayScope.Nodes enforces
 * the per-store rule for the plan's targets. The journal handles each write under a sibling lock
 * file, requires revisions to rise by exactly one, and swaps in each new version from a temporary
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace VELVEVIO.Shared.Updates.Blocks;

/// <summary>Human-approved, closed-scope relay plan.  LAN never crosses a StoreId.</summary>
public sealed record RelayApprovalPlan(int SchemaVersion, string ProductId,string OperationId,string ApprovalReference,string WholeSha256,
    string BlockManifestSha256,DateTimeOffset IssuedAt,DateTimeOffset ExpiresAt,RelayNetworkMode NetworkMode,
    IReadOnlyList<RelayApprovedDevice> Targets);
public static class RelayApprovalVerifier
{
    /// <summary>
    /// The fixed prefix, ending in a newline, is placed before the JSON bytes when a signature is
    /// checked, so a signature is only valid for relay plans of this version.
    /// </summary>
    static readonly byte[] Domain=Encoding.UTF8.GetBytes("VELVEVIO.Shared.Updates.RelayPlan/v1\n");
    public static RelayApprovalPlan RequireOperationBinding(RelayApprovalPlan verifiedPlan,string expectedOperationId,string expectedApprovalReference)
    {
        ArgumentNullException.ThrowIfNull(verifiedPlan);
        if(string.IsNullOrWhiteSpace(expectedOperationId)||string.IsNullOrWhiteSpace(expectedApprovalReference))
            throw new ArgumentException("expected-operation-binding-required");
        // Ordinal comparison means a difference in letter case alone is rejected.
        if(!string.Equals(verifiedPlan.OperationId,expectedOperationId,StringComparison.Ordinal)||
            !string.Equals(verifiedPlan.ApprovalReference,expectedApprovalReference,StringComparison.Ordinal))
            throw new UnauthorizedAccessException("relay-operation-binding-rejected");
        return verifiedPlan;
    }
    /// <summary>Versioned, domain-prefixed message over the original approval bytes.</summary>
    public static byte[] SignatureInput(ReadOnlySpan<byte> originalJson)
    {
        // Two bytes is the smallest JSON object. The bounds are checked before the buffer is
        // allocated. For example, 100 JSON bytes give a message of Domain.Length plus 100 bytes.
        if(originalJson.Length<2||originalJson.Length>65536)throw new InvalidDataException("approval-size-limit");
        var message=new byte[Domain.Length+originalJson.Length];Domain.CopyTo(message,0);
        originalJson.CopyTo(message.AsSpan(Domain.Length));return message;
    }
    /// <summary>Verify with a trusted RSA-PSS authority key of 2048 bits or more.</summary>
    public static RelayApprovalPlan Verify(ReadOnlySpan<byte> originalJson,ReadOnlySpan<byte> signature,RSA existingTrustedAuthorityKey,
        string productId,string storeId,string nodeId,string existingDeviceId,string wholeSha256,string blockManifestSha256,DateTimeOffset now)
    {
        // The key size is checked before any verification, so a smaller key fails even if its
        // signature would match.
        if(existingTrustedAuthorityKey.KeySize<2048)throw new ArgumentException("trusted-authority-key-too-small");
        return VerifyWithExistingSignature(originalJson.ToArray(),signature.ToArray(),
            (message,proof)=>existingTrustedAuthorityKey.VerifyData(message,proof,HashAlgorithmName.SHA256,RSASignaturePadding.Pss),
            productId,storeId,nodeId,existingDeviceId,wholeSha256,blockManifestSha256,now);
    }
    /// <summary>Seam for an existing platform/enterprise signing component without adding a new key type.</summary>
    public static RelayApprovalPlan VerifyWithExistingSignature(byte[] originalJson,byte[] signature,
        Func<byte[],byte[],bool> existingTrustedVerifier,string productId,string storeId,
        string nodeId,string existingDeviceId,string wholeSha256,string blockManifestSha256,DateTimeOffset now)
    {
        // Working on fresh copies means the bytes whose signature is checked are the same bytes
        // parsed below, even if the caller changes its arrays.
        ArgumentNullException.ThrowIfNull(existingTrustedVerifier);originalJson=originalJson.ToArray();signature=signature.ToArray();
        // The signature is checked first, so unsigned input never reaches the JSON parser or
        // deserializer.
        if(!existingTrustedVerifier(SignatureInput(originalJson),signature))throw new UnauthorizedAccessException("relay-approval-signature-rejected");
        // Duplicate names are rejected on the parsed tree before deserialization, so each signed
        // field has only one possible reading.
        using var document=JsonDocument.Parse(originalJson);RejectDuplicates(document.RootElement);
        // Web defaults bind property names case-insensitively, and Disallow makes any unknown
        // member fail deserialization.
        var options=new JsonSerializerOptions(JsonSerializerDefaults.Web){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
        var approval=JsonSerializer.Deserialize<RelayApprovalPlan>(document.RootElement,options)??throw new InvalidDataException("approval-missing");
        // The plan is valid only when IssuedAt <= now < ExpiresAt. For example, if it was issued
        // at 10:00 and expires at 11:00, a check at 11:00 is rejected. A plan also needs between 1
        // and 1000 targets.
        if(approval.SchemaVersion!=1||string.IsNullOrWhiteSpace(approval.ProductId)||string.IsNullOrWhiteSpace(approval.OperationId)||
            string.IsNullOrWhiteSpace(approval.ApprovalReference)||approval.Targets==null||approval.Targets.Count is <1 or>1000||
            approval.Targets.Any(x=>x==null)||!Enum.IsDefined(approval.NetworkMode)||approval.IssuedAt>now||approval.ExpiresAt<=now||
            approval.ExpiresAt<=approval.IssuedAt)throw new InvalidDataException("invalid-relay-approval");
        BlockManifest.Hash(approval.WholeSha256);BlockManifest.Hash(approval.BlockManifestSha256);
        // This enforces non-blank, unique store/node pairs and the StoreLan same-store rule
        // against the caller's storeId. The returned keys are not used.
        RelayScope.Nodes(approval.NetworkMode,storeId,approval.Targets.Select(x=>new RelayTarget(x.StoreId,x.NodeId)).ToArray());
        if(approval.Targets.Any(x=>string.IsNullOrWhiteSpace(x.ExistingDeviceId))||
            approval.Targets.Select(x=>x.ExistingDeviceId).Distinct(StringComparer.Ordinal).Count()!=approval.Targets.Count)
            throw new InvalidDataException("invalid-approved-device-set");
        // The product id must match exactly, while the hashes match in either hex case. At least
        // one target must carry the caller's exact store, node and device triple.
        if(approval.ProductId!=productId||!string.Equals(approval.WholeSha256,wholeSha256,StringComparison.OrdinalIgnoreCase)||
            !string.Equals(approval.BlockManifestSha256,blockManifestSha256,StringComparison.OrdinalIgnoreCase)||
            !approval.Targets.Any(x=>x.StoreId==storeId&&x.NodeId==nodeId&&x.ExistingDeviceId==existingDeviceId))
            throw new UnauthorizedAccessException("relay-approval-scope-rejected");
        // Targets is replaced with a read-only wrapper over a new array, so the returned plan does
        // not expose the deserialized list.
        return approval with{Targets=Array.AsReadOnly(approval.Targets.ToArray())};
    }
    static void RejectDuplicates(JsonElement value)
    {
        if(value.ValueKind==JsonValueKind.Object)
        {
            // Case-insensitive names match the case-insensitive binding above, so "productId" and
            // "ProductId" count as the same field.
            var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(var p in value.EnumerateObject()){if(!names.Add(p.Name))throw new InvalidDataException("duplicate-approval-field");RejectDuplicates(p.Value);}
        }
        else if(value.ValueKind==JsonValueKind.Array)foreach(var item in value.EnumerateArray())RejectDuplicates(item);
    }
}

/// <summary>Atomic, hash-protected relay order journal.  ApprovedOrder is immutable input, never regenerated.</summary>
public static class RelayOrderJournal
{
    sealed record Envelope(string Sha256,string PayloadBase64);
    public static async Task SaveAsync(string path,RelayOrderState state,long expectedPreviousRevision,CancellationToken token=default)
    {
        // FileShare.None makes a second writer fail to open the lock file while one is held. The
        // full path puts the lock and temporary files beside the journal.
        path=Path.GetFullPath(path);using(new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
        {
            AdaptiveRelayOrder.Restore(state,state.OperationBindingSha256,state.ApprovedOrder,state.Policy);
            // Revision conflict detection is inside the same OS lock as read-modify-write.
            if(File.Exists(path)){
                var previous=await ReadAsync(path,token);
                // When a journal exists, the binding, policy and approved order must be unchanged,
                // and revisions must chain. For example, stored 4, expected 4 and new 5 is
                // accepted. The first write requires expected -1 and revision 0.
                if(previous.OperationBindingSha256!=state.OperationBindingSha256||previous.Policy!=state.Policy||
                    !previous.ApprovedOrder.SequenceEqual(state.ApprovedOrder)||previous.Revision!=expectedPreviousRevision||
                    state.Revision!=previous.Revision+1)throw new InvalidDataException("relay-journal-revision-conflict");
            } else if(expectedPreviousRevision!=-1||state.Revision!=0)throw new InvalidDataException("relay-journal-initial-revision-required");
            // 2097152 bytes is 2 MiB, the same payload limit ReadAsync enforces.
            var payload=JsonSerializer.SerializeToUtf8Bytes(state);if(payload.Length>2097152)throw new InvalidDataException("relay-journal-size-limit");
            // Convert.ToHexString yields uppercase hex, and ReadAsync compares against it with a
            // case-sensitive check.
            var envelope=new Envelope(Convert.ToHexString(SHA256.HashData(payload)),Convert.ToBase64String(payload));
            var bytes=JsonSerializer.SerializeToUtf8Bytes(envelope);
            var temporary=path+"."+Guid.NewGuid().ToString("N")+".pending";
            // CreateNew with a random name never reuses an existing file. Flush(true) pushes the
            // bytes to disk before the move.
            using(var file=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){await file.WriteAsync(bytes,token);file.Flush(true);}
            // The overwrite flag replaces the previous journal with the fully written temporary
            // file.
            File.Move(temporary,path,true);
        }
    }
    /// <summary>
    /// Reading takes no lock of its own. SaveAsync calls it while holding the lock.
    /// </summary>
    public static async Task<RelayOrderState> ReadAsync(string path,CancellationToken token=default)
    {
        // 2 MiB encoded payload + base64 + JSON envelope overhead.
        if(new FileInfo(path).Length>3*1024*1024)throw new InvalidDataException("relay-journal-size-limit");
        // The envelope is read with default, case-sensitive options, matching the property names
        // SaveAsync writes.
        var envelope=JsonSerializer.Deserialize<Envelope>(await File.ReadAllBytesAsync(path,token))??throw new InvalidDataException("relay-journal-corrupt");
        // Malformed base64 raises FormatException, which is reported as the same corrupt-journal
        // error as a hash mismatch.
        try {
            var payload=Convert.FromBase64String(envelope.PayloadBase64);
            if(payload.Length>2097152 || Convert.ToHexString(SHA256.HashData(payload))!=envelope.Sha256)throw new InvalidDataException("relay-journal-corrupt");
            return JsonSerializer.Deserialize<RelayOrderState>(payload)??throw new InvalidDataException("relay-journal-corrupt");
        }catch(FormatException x){throw new InvalidDataException("relay-journal-corrupt",x);}
    }
}

/// <summary>Closed network partition. LAN scope is derived from one StoreId and rejects cross-store targets.</summary>
public sealed record RelayTarget(string StoreId,string NodeId);
public static class RelayScope
{
    public static IReadOnlyList<string> Nodes(RelayNetworkMode mode,string localStore,IReadOnlyList<RelayTarget> targets)
    {
        // Targets must number between 1 and 10000, with non-blank ids and no repeated store/node
        // key.
        if(!Enum.IsDefined(mode)||string.IsNullOrWhiteSpace(localStore)||targets.Count is <1 or>10000||
            targets.Any(x=>string.IsNullOrWhiteSpace(x.StoreId)||string.IsNullOrWhiteSpace(x.NodeId))||
            targets.Select(x=>TargetKey(x.StoreId,x.NodeId)).Distinct(StringComparer.Ordinal).Count()!=targets.Count)
            throw new ArgumentException("invalid-relay-scope");
        // In StoreLan mode every target must name localStore exactly. Other defined modes allow
        // any store.
        if(mode==RelayNetworkMode.StoreLan&&targets.Any(x=>x.StoreId!=localStore))throw new InvalidOperationException("lan-cross-store-target-rejected");
        return targets.Select(x=>TargetKey(x.StoreId,x.NodeId)).ToArray();
    }
    /// <summary>
    /// Length prefixes keep keys distinct. Store "ab" with node "c" gives "2:ab1:c", while store
    /// "a" with node "bc" gives "1:a2:bc".
    /// </summary>
    public static string TargetKey(string storeId,string nodeId)=>$"{storeId.Length}:{storeId}{nodeId.Length}:{nodeId}";
}
