/*
 * Plain immutable records hold node-adoption evidence, per-product install safety flags, and a
 * store install verdict with a reason code; none holds logic or checks its values.
 */
namespace VELVEVIO.Shared.Updates.Blocks;

public sealed record NodeAdoptionEvidence(string StoreId,string NodeId,string ExistingDeviceId,string ProductId,string OperationId,
 string PackageSha256,string BlockManifestSha256,bool DurableSucceededReceipt,bool InstalledIdentityVerified,bool NormalHealth,DateTimeOffset ObservedAt);

public sealed record ProductInstallSafety(bool PayloadVerified,bool CentralStateFresh,bool Cancelled,bool AuthorityHeld,
 bool ExclusiveUpdaterHeld,bool RollbackReady);

public sealed record StoreInstallDecision(bool Eligible,string ReasonCode);
