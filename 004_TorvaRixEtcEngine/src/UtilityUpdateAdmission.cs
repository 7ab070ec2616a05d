namespace TorvaRix.EtcEngine;

/// <summary>
/// The binding an update operation asks its authority to admit. The grant must echo every field;
/// Phase is "prepare" and then "apply". TargetRootSha256 ties it to the ETC root
/// (DeviceIdentityV2Store.RootHash).
/// </summary>
public sealed record UtilityUpdateAdmission(int SchemaVersion, string OperationId, string Utility, string ReleaseId,
    string Channel, string ReleaseSha256, string InventorySha256, string PlanSha256, string Phase, string TargetRootSha256);
