namespace TorvaRix.EtcEngine;

/// <summary>
/// Shared transfer offer: manifest, approval, signature and block URLs.
/// </summary>
public sealed record UtilitySharedTransferOffer(int SchemaVersion, byte[] ManifestBytes,
    byte[] ApprovalBytes, byte[] Signature, string[] BlockUrls);

/// <summary>Identity of a transfer operation attempt on a store device.</summary>
public sealed record UtilityTransferIdentity(string OperationId, string AttemptId, string StoreId,
    string NodeId, string DeviceId, string? ExpectedApprovalReference = null);
