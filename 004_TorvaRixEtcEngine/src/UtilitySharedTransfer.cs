/*
 * Downloads an approved update file in blocks and moves it onto the destination only after the
 * identity, the offer's size limits, the signed approval, the origin, the per-block routes and the
 * final hash all match what the caller expects. AcquireAsync calls the legacy delegate only when
 * no offer is supplied. Once an offer is present, the local Approval function re-verifies the
 * signature each time it runs, and EnsureCurrentAuthorityAsync pairs it with the caller's
 * confirmation at every later step. Work is staged in a folder named by Scope and guarded by two
 * lock files opened without sharing, so a resumed attempt reuses its earlier partial data.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Blocks = VELVEVIO.Shared.Updates.Blocks;
using Telemetry = VELVEVIO.Shared.Updates.Telemetry;

namespace TorvaRix.EtcEngine;

/// <summary>Utility-only shared transfer adapter.</summary>
public static class UtilitySharedTransfer
{
    /// <summary>
    /// Hashes a JSON array of operation id, attempt id and the upper-cased file name into 64 hex
    /// characters, so the same attempt maps to the same staging and log folder whatever the
    /// destination's directory or letter case.
    /// </summary>
    internal static string Scope(UtilityTransferIdentity identity, string destination) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new[] { identity.OperationId, identity.AttemptId, Path.GetFileName(destination).ToUpperInvariant() })));

    public static async Task<string> AcquireAsync(UtilitySharedTransferOffer? offer, UtilityTransferIdentity identity, string destination, string expectedSha256, long expectedSize, Uri origin, UtilityBlockTransport transport, Func<byte[], byte[], bool> existingAuthorityVerifier, Func<CancellationToken, Task<string>> legacy, string logRoot, Func<CancellationToken, Task<bool>>? confirmCurrentApproval = null, CancellationToken token = default, Func<Blocks.RelayApprovalPlan, Uri, bool>? confirmedRoute = null, Func<CancellationToken, Task<bool>>? verifiedLocalSource = null)
    {
        // Cancellation is checked before the legacy fallback as well.
        token.ThrowIfCancellationRequested();
        if (offer is null)
            return await legacy(token);
        // With an offer present, a missing verifier or confirmation callback is an error and never
        // falls back to legacy.
        if (identity is null || existingAuthorityVerifier is null || confirmCurrentApproval is null)
            throw new UnauthorizedAccessException("공통 전송 승인·취소 확인 계약이 제공되지 않았습니다. 기존 경로로 우회하지 않습니다.");
        // ExpectedApprovalReference is not in this list; it is checked at the approval comparison
        // below.
        foreach (var value in new[] { identity.OperationId, identity.AttemptId, identity.StoreId, identity.NodeId, identity.DeviceId })
            if (string.IsNullOrWhiteSpace(value) || value.Length > 256 || value.Any(char.IsControl))
                throw new InvalidDataException("transfer-identity-invalid");
        // Accepted ranges are 1 byte to 1 MiB for the manifest, 64 KiB for the approval and 8 KiB
        // for the signature; an empty array fails like a null one.
        if (offer.SchemaVersion != 1 || offer.ManifestBytes is null || offer.ManifestBytes.Length is <= 0 or > 1048576 || offer.ApprovalBytes is null || offer.ApprovalBytes.Length is <= 0 or > 65536 || offer.Signature is null || offer.Signature.Length is <= 0 or > 8192 || offer.BlockUrls is null)
            throw new InvalidDataException("shared-transfer-contract-invalid");
        // From here on the method reads only these local arrays, not the offer's properties.
        var manifestBytes = offer.ManifestBytes.ToArray();
        var approvalBytes = offer.ApprovalBytes.ToArray();
        var signature = offer.Signature.ToArray();
        var rawUrls = offer.BlockUrls.ToArray();

        // Web defaults match camelCase JSON names; a literal null document yields
        // block-manifest-missing.
        var manifest = JsonSerializer.Deserialize<Blocks.BlockManifest>(manifestBytes, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new InvalidDataException("block-manifest-missing");
        manifest.Validate();
        // The URL count must equal the block count because RouteAt indexes the URLs by
        // block.Index.
        if (!manifest.Sha256.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase) || expectedSize <= 0
            || manifest.Length != expectedSize || rawUrls.Length != manifest.Blocks.Count)
            throw new InvalidDataException("frozen-file-identity-conflict");
        // The approval is bound to the hash of the manifest bytes exactly as received.
        var manifestSha = Convert.ToHexString(SHA256.HashData(manifestBytes));
        // Each call passes the current time, so every later check is evaluated at the moment of
        // that check, not at start.
        Blocks.RelayApprovalPlan Approval() => Blocks.RelayApprovalVerifier.VerifyWithExistingSignature(approvalBytes, signature,
            existingAuthorityVerifier, "Utility", identity.StoreId, identity.NodeId, identity.DeviceId,
            expectedSha256, manifestSha, DateTimeOffset.UtcNow);
        var approval = Approval();
        if (approval.OperationId != identity.OperationId)
            throw new UnauthorizedAccessException("command-operation-conflict");
        if (string.IsNullOrWhiteSpace(identity.ExpectedApprovalReference) || !string.Equals(approval.ApprovalReference, identity.ExpectedApprovalReference, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("trusted-approval-reference-conflict");

        // A relative or malformed URL throws here, before any network use.
        var uris = rawUrls.Select(value => new Uri(value, UriKind.Absolute)).ToArray();
        // Every block URL must be https, carry no user info, and share the origin's host and port.
        if (origin.Scheme != "https" || uris.Any(uri => uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo) || uri.Host != origin.Host || uri.Port != origin.Port))
            throw new UnauthorizedAccessException("approved-origin-required");
        if (confirmedRoute is null || uris.Any(uri => !confirmedRoute(approval, uri)))
            throw new UnauthorizedAccessException("authenticated-network-route-required");
        // Order is cancellation, then approval re-verification, then the caller's confirmation; a
        // false confirmation throws.
        async Task EnsureCurrentAuthorityAsync(CancellationToken ct)
        { ct.ThrowIfCancellationRequested(); Approval(); if (!await confirmCurrentApproval(ct)) throw new UnauthorizedAccessException("current-approval-unconfirmed"); }
        await EnsureCurrentAuthorityAsync(token);
        // When the caller reports a verified local file, no download or staging happens, but the
        // existing destination must still match size and hash.
        if (verifiedLocalSource is not null && await verifiedLocalSource(token))
        {
            if (!File.Exists(destination) || new FileInfo(destination).Length != expectedSize || !AgentUpdateReceipts.HashMatches(destination, expectedSha256))
                throw new InvalidDataException("prefetch-adoption-file-conflict");
            await EnsureCurrentAuthorityAsync(token); return expectedSha256;
        }
        // Called by the receiver for each block, so a route that loses confirmation stops the
        // transfer mid-way; the null-forgiving use is covered by the null check above.
        Uri RouteAt(Blocks.BlockDescriptor block)
        {
            Blocks.RelayApprovalPlan current = Approval(); token.ThrowIfCancellationRequested();
            if (!confirmedRoute!(current, uris[block.Index]))
                throw new UnauthorizedAccessException("authenticated-network-route-lost");
            return uris[block.Index];
        }

        // Every ancestor up to the root is walked, so a link anywhere above the destination is
        // rejected.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        for (var cur = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(destination))!); cur is not null; cur = cur.Parent)
            if ((cur.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("shared-target-link-rejected");
        if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("shared-target-link-rejected");
        // Held open without sharing until the method returns, so a second acquirer of the same
        // destination fails to open it.
        var targetLockPath = destination + ".shared-writer.lock";
        if (File.Exists(targetLockPath) && (File.GetAttributes(targetLockPath) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("shared-writer-link-rejected");
        using FileStream singleWriter = new(targetLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var scope = Scope(identity, destination);
        // Staging lives in a shared-transfer folder beside the destination, one subfolder per
        // scope.
        var work = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(destination))!, "shared-transfer", scope);
        Directory.CreateDirectory(work);
        for (var cur = new DirectoryInfo(work); cur is not null; cur = cur.Parent)
            if ((cur.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("shared-staging-link-rejected");
        using FileStream workerWriter = new(Path.Combine(work, "writer.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        foreach (var existing in Directory.EnumerateFiles(work))
            if ((File.GetAttributes(existing) & FileAttributes.ReparsePoint) != 0) throw new IOException("shared-file-link-rejected");
        // The anonymous type fixes property order, so a resume must produce identical bytes; a
        // different network mode or origin authority causes a conflict.
        var expectedWork = JsonSerializer.SerializeToUtf8Bytes(new { Schema = "Utility", identity.OperationId, identity.AttemptId, identity.StoreId, identity.NodeId, identity.DeviceId, identity.ExpectedApprovalReference, Network = approval.NetworkMode, origin = origin.GetLeftPart(UriPartial.Authority) });
        var workBinding = Path.Combine(work, "work-identity.json");
        // Three cases: an existing binding must match; partial data without a binding is refused;
        // otherwise the binding is created with CreateNew and flushed to disk.
        if (File.Exists(workBinding))
        {
            if (!File.ReadAllBytes(workBinding).SequenceEqual(expectedWork)) throw new UnauthorizedAccessException("durable-work-scope-conflict");
        }
        else if (File.Exists(Path.Combine(work, "payload.part")) || File.Exists(Path.Combine(work, "manifest.json"))) throw new UnauthorizedAccessException("existing-unbound-work-recovery-required");
        else { using var bindingStream = new FileStream(workBinding, FileMode.CreateNew, FileAccess.Write, FileShare.None); bindingStream.Write(expectedWork); bindingStream.Flush(true); }
        var partialManifest = Path.Combine(work, "manifest.json");
        // A resume must present byte-identical manifest bytes, so partial blocks are never mixed
        // across manifests.
        if (File.Exists(partialManifest))
        {
            if (!File.ReadAllBytes(partialManifest).SequenceEqual(manifestBytes)) throw new InvalidDataException("manifest-replay-conflict");
        }
        else { using var manifestStream = new FileStream(partialManifest, FileMode.CreateNew, FileAccess.Write, FileShare.None); manifestStream.Write(manifestBytes); manifestStream.Flush(true); }
        var partial = Path.Combine(work, "payload.part");
        // Log segments and the failures folder both sit under logRoot in the scope's folder.
        var telemetry = new Telemetry.TransferLogSegments(Path.Combine(logRoot, scope), 1000, 64L * 1024 * 1024, 1024 * 1024);
        // StoreLan maps to the store LAN value, and every other mode maps to approved stores;
        // counters start at zero in the Started phase.
        var log = new Telemetry.TransferLogEvent(1, Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, "Utility", identity.StoreId, identity.NodeId, identity.OperationId, identity.AttemptId, Blocks.TransferUse.ProgramUpdate, approval.NetworkMode == Blocks.RelayNetworkMode.StoreLan ? Blocks.TransferNetwork.StoreLan : Blocks.TransferNetwork.ApprovedStores, expectedSha256, manifestSha, Telemetry.TransferLogPhase.Started, "approved-receive", 0, 0, null, null, null, null, null, null, null, null, MeasurementEnvironment: "actual-transfer", ResourceMeasurementScope: "not-measured");
        // The block file is disposed at the end of this statement, so payload.part is closed
        // before it is copied.
        using (var destinationBlocks = new Blocks.VerifiedBlockFile(partial, manifest))
            await UtilityObservedReceive.ReceiveAsync(transport, manifest, destinationBlocks, RouteAt, log, telemetry,
                new Blocks.TransferObservationContext("Utility", identity.StoreId, identity.NodeId, identity.OperationId, identity.ExpectedApprovalReference, identity.AttemptId, 1, expectedSha256, manifestSha, approval.NetworkMode == Blocks.RelayNetworkMode.StoreLan ? "store-lan" : "central-https"), Path.Combine(logRoot, scope, "failures"),
                (_, ct) => EnsureCurrentAuthorityAsync(ct), token);
        // Authority is re-confirmed after the last block, before any file is promoted.
        await EnsureCurrentAuthorityAsync(token);
        var expectedCandidate = Path.Combine(work, "verified.candidate");
        // Overwrite clears any candidate left by an interrupted run, and the hash is checked on
        // the copy that will be moved.
        File.Copy(partial, expectedCandidate, true);
        if (!AgentUpdateReceipts.HashMatches(expectedCandidate, expectedSha256)) throw new InvalidDataException("candidate-hash-conflict");
        // A final confirmation comes immediately before the destination is replaced.
        await EnsureCurrentAuthorityAsync(token);
        // The staging folder and payload.part stay in place after the move.
        File.Move(expectedCandidate, destination, true);
        return expectedSha256;
    }
}
