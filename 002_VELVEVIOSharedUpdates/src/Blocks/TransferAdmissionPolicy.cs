/*
 * Decides receive and install permission from approval and transfer state; the checks run in a
 * fixed order, so the first failing one supplies the reason.
 */
namespace VELVEVIO.Shared.Updates.Blocks;

public sealed record TransferAdmission(bool Receive,bool Install,string Reason);

public static class TransferAdmissionPolicy {
 public static TransferAdmission Evaluate(bool verifiedApproval,bool includedTarget,DateTimeOffset expiresAt,DateTimeOffset now,
  bool cancellationConfirmed,bool centralStateFresh,bool completeFileVerified) {
  if(!verifiedApproval||!includedTarget) return new(false,false,"approval-scope-rejected");
  if(expiresAt<=now) return new(false,false,"approval-expired");
  if(cancellationConfirmed) return new(false,false,"operation-cancelled");
  // Stale central state still allows receiving but blocks installing.
  if(!centralStateFresh) return new(true,false,"central-unconfirmed-receive-only");
  if(!completeFileVerified) return new(true,false,"file-incomplete");
  return new(true,true,"eligible-product-install-gates-required"); }
}
