/*
 * Builds, signs and checks JSON payloads for streaming transfer grants and records. Signing
 * serializes a value, puts a prefix naming its family ("grant" or "record") in front of the bytes,
 * and passes the result to a signer supplied by the caller. Verification first copies the
 * envelope. It then checks the signature over the same prefixed bytes, rejects repeated property
 * names and unknown members, and deserializes. Grants are field-validated both before signing and
 * after verifying, and VerifyGrant also matches them against an expected identity, a payload
 * digest and the current time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VELVEVIO.Shared.Updates.Blocks;

public static class StreamingTransferRecords {
  /// <summary>
  /// Disallowing unmapped members makes deserialization throw on any property the target type
  /// lacks, so a signed payload cannot carry extra fields.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
  /// <summary>
  /// Convert.ToHexString yields uppercase hex, and VerifyGrant compares digests by plain string
  /// equality, so an expected digest must be uppercase to match.
  /// </summary>
  public static string Digest(ReadOnlySpan<byte> payload) => Convert.ToHexString(SHA256.HashData(payload));
  public static byte[] SignatureInput(string family, ReadOnlySpan<byte> payload) {
    // The smallest payload allowed is 2 bytes, the length of "{}", and the largest is 65536 bytes.
    if ((family is not "grant" and not "record") || payload.Length is < 2 or > 65536) throw new InvalidDataException("streaming-envelope-limit");
    // Naming the family in the signed bytes means a signature made over a grant payload does not
    // verify as a record over identical bytes.
    var prefix = Encoding.UTF8.GetBytes("VELVEVIO.Shared.Updates.Streaming/v1/" + family + "\n");
    var data = new byte[prefix.Length + payload.Length];
    prefix.CopyTo(data, 0);
    payload.CopyTo(data.AsSpan(prefix.Length));
    return data;
  }
  /// <summary>
  /// Grants are validated before signing, but SignRecord signs whatever record it is given.
  /// </summary>
  public static SignedStreamingRecord SignGrant(StreamingTransferGrant grant, Func<ReadOnlyMemory<byte>, byte[]> sign) {
    ValidateGrant(grant);
    return Sign("grant", grant, sign);
  }
  public static SignedStreamingRecord SignRecord(StreamingTransferRecord record, Func<ReadOnlyMemory<byte>, byte[]> sign) => Sign("record", record, sign);
  private static SignedStreamingRecord Sign<T>(string family, T value, Func<ReadOnlyMemory<byte>, byte[]> sign) {
    var payload = JsonSerializer.SerializeToUtf8Bytes(value, Json);
    var signature = sign(SignatureInput(family, payload));
    // The property pattern also rejects a null signature. The accepted bytes are then copied into
    // the envelope.
    if (signature is not { Length: > 0 and <= 16384 }) throw new InvalidDataException("streaming-signature-limit");
    return new(payload, [.. signature]);
  }
  /// <summary>
  /// A null envelope, a null or out-of-range payload, or a null or out-of-range signature throws.
  /// Otherwise both arrays are copied, so the bytes that are checked and parsed cannot be changed
  /// through the caller's references.
  /// </summary>
  internal static SignedStreamingRecord Snapshot(SignedStreamingRecord value) => value?.Payload is { Length: >= 2 and <= 65536 } && value.Signature is { Length: > 0 and <= 16384 } ? new([.. value.Payload], [.. value.Signature]) : throw new InvalidDataException("streaming-envelope-limit");
  /// <summary>
  /// The order matters: the signature is checked before any parsing, then the document is scanned
  /// for duplicate names, and only then is it deserialized.
  /// </summary>
  internal static T Verify<T>(string family, SignedStreamingRecord signed, Func<ReadOnlyMemory<byte>, ReadOnlyMemory<byte>, bool> verify) {
    if (!verify(SignatureInput(family, signed.Payload), signed.Signature)) throw new UnauthorizedAccessException("streaming-signature-rejected");
    using var document = JsonDocument.Parse(signed.Payload);
    RejectDuplicates(document.RootElement);
    return JsonSerializer.Deserialize<T>(signed.Payload, Json) ?? throw new InvalidDataException("streaming-record-required");
  }
  private static void RejectDuplicates(JsonElement value) {
    // Each object gets its own ordinal name set, so "id" and "Id" are distinct; nested objects and
    // arrays are scanned recursively.
    if (value.ValueKind == JsonValueKind.Object) { var names = new HashSet<string>(StringComparer.Ordinal); foreach (var p in value.EnumerateObject()) { if (!names.Add(p.Name)) throw new InvalidDataException("streaming-duplicate-field"); RejectDuplicates(p.Value); } }
    else if (value.ValueKind == JsonValueKind.Array) foreach (var p in value.EnumerateArray()) RejectDuplicates(p);
  }
  internal static void Identifier(string value) { if (string.IsNullOrWhiteSpace(value) || value.Length > 256 || value.Any(char.IsControl)) throw new InvalidDataException("streaming-identity-required"); }
  internal static void ValidateGrant(StreamingTransferGrant grant) {
    // The block count is a ceiling division. For example, Length 1,000,000 with BlockBytes 65536
    // gives 999,999 / 65536 = 15, plus 1, which is 16 blocks; at most 100,000 blocks are allowed.
    if (grant.SchemaVersion != 1 || grant.Length <= 0 || grant.BlockBytes is < 65536 or > 16777216 || (grant.Length - 1) / grant.BlockBytes + 1 > 100000 || grant.ExpiresAt == default || !Enum.IsDefined(grant.NetworkMode) || grant.Targets is null || grant.Targets.Count is < 1 or > 1000) throw new InvalidDataException("invalid-streaming-grant");
    foreach (var value in new[] { grant.ProductId, grant.OperationId, grant.ApprovalReference, grant.SourceGeneration, grant.SenderDeviceId }) Identifier(value);
    foreach (var target in grant.Targets) { if (target is null) throw new InvalidDataException("streaming-target-required"); Identifier(target.StoreId); Identifier(target.NodeId); Identifier(target.ExistingDeviceId); }
    // The return value of RelayScope.Nodes is not used here.
    RelayScope.Nodes(grant.NetworkMode, grant.Targets[0].StoreId, [.. grant.Targets.Select(target => new RelayTarget(target.StoreId, target.NodeId))]);
    // Every target must name a different existing device, compared ordinally.
    if (grant.Targets.Select(target => target.ExistingDeviceId).Distinct(StringComparer.Ordinal).Count() != grant.Targets.Count) throw new InvalidDataException("duplicate-streaming-device");
  }
  public static StreamingTransferGrant VerifyGrant(SignedStreamingRecord signed, StreamingExpectedIdentity expected, Func<ReadOnlyMemory<byte>, ReadOnlyMemory<byte>, bool> verify, DateTimeOffset now) {
    var copy = Snapshot(signed);
    var grant = Verify<StreamingTransferGrant>("grant", copy, verify);
    ValidateGrant(grant); BlockManifest.Hash(expected.GrantSha256);
    // Because the digest is taken over the copied payload bytes, the grant is bound to its exact
    // serialization. The expiry is exclusive: a grant is rejected when now equals ExpiresAt.
    if (Digest(copy.Payload) != expected.GrantSha256 || grant.ProductId != expected.ProductId || grant.OperationId != expected.OperationId || grant.ApprovalReference != expected.ApprovalReference || grant.SourceGeneration != expected.SourceGeneration || grant.SenderDeviceId != expected.SenderDeviceId || grant.NetworkMode != expected.NetworkMode || !grant.Targets.Contains(expected.Receiver) || now >= grant.ExpiresAt) throw new UnauthorizedAccessException("streaming-grant-scope-rejected");
    // The grant is returned with a fresh Targets collection.
    return grant with { Targets = [.. grant.Targets] };
  }
}
