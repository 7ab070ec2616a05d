/*
 * Decides whether a product install may go ahead on the main device. It first runs the shared
 * transfer admission check, then checks the product safety flags, then requires every listed
 * standby node to have fresh, matching and healthy adoption evidence. The first failing check
 * returns a false decision with a reason string. Only when all checks pass does it return true,
 * with a reason that asks for a recheck before apply.
 */
namespace VELVEVIO.Shared.Updates.Blocks;

public static class StoreInstallGate
{
    public static StoreInstallDecision Evaluate(
        RelayApprovalPlan verifiedPlan,
        RelayApprovedDevice main,
        IReadOnlyList<RelayApprovedDevice> requiredStandby,
        IReadOnlyList<NodeAdoptionEvidence> evidence,
        ProductInstallSafety safety,
        DateTimeOffset now,
        TimeSpan? maximumHealthAge = null)
    {
        // The default bound is two minutes and the allowed range is above zero up to ten minutes,
        // so a zero, negative or longer value throws instead of disabling or widening the
        // staleness check.
        var healthBound = maximumHealthAge ?? TimeSpan.FromMinutes(2);
        if (healthBound <= TimeSpan.Zero || healthBound > TimeSpan.FromMinutes(10)) throw new ArgumentOutOfRangeException(nameof(maximumHealthAge));
        // verifiedApproval is always passed as true, so the plan is treated as verified on entry;
        // includedTarget requires main to be one of the plan's targets.
        var admission = TransferAdmissionPolicy.Evaluate(
            verifiedApproval: true,
            includedTarget: verifiedPlan.Targets.Contains(main),
            expiresAt: verifiedPlan.ExpiresAt,
            now: now,
            cancellationConfirmed: safety.Cancelled,
            centralStateFresh: safety.CentralStateFresh,
            completeFileVerified: safety.PayloadVerified);
        if (!admission.Install) return new(false, admission.Reason);
        if (!safety.AuthorityHeld || !safety.ExclusiveUpdaterHeld || !safety.RollbackReady) return new(false, "product-safety-unconfirmed");
        // Duplicate standby entries, judged by the device type's equality, fail here so that each
        // required node is counted only once.
        if (requiredStandby.Distinct().Count() != requiredStandby.Count) return new(false, "invalid-standby-set");

        foreach (var node in requiredStandby)
        {
            // Each standby must be a different device from main, belong to the same store and be a
            // target of the plan itself.
            if (node == main || node.StoreId != main.StoreId || !verifiedPlan.Targets.Contains(node)) return new(false, "standby-approval-scope-mismatch");
            // Only the newest evidence for this exact store, node and device triple is judged, so
            // an older good record cannot hide a newer bad one.
            var record = evidence.Where(x => x.StoreId == node.StoreId && x.NodeId == node.NodeId && x.ExistingDeviceId == node.ExistingDeviceId)
                .OrderByDescending(x => x.ObservedAt).FirstOrDefault();
            // Hashes are compared case-insensitively, while product and operation ids must match
            // exactly.
            if (record is null || record.ProductId != verifiedPlan.ProductId || record.OperationId != verifiedPlan.OperationId || !string.Equals(record.PackageSha256, verifiedPlan.WholeSha256, StringComparison.OrdinalIgnoreCase) || !string.Equals(record.BlockManifestSha256, verifiedPlan.BlockManifestSha256, StringComparison.OrdinalIgnoreCase)) return new(false, "standby-identity-unconfirmed");
            if (!record.DurableSucceededReceipt || !record.InstalledIdentityVerified || !record.NormalHealth) return new(false, "standby-adoption-health-unconfirmed");
            // Evidence stamped in the future fails. With the default bound, a record 90 seconds
            // old passes and one 3 minutes old fails.
            if (record.ObservedAt > now || now - record.ObservedAt > healthBound) return new(false, "standby-health-stale");
        }
        // An empty standby list skips the loop, so only the admission and safety checks decide the
        // result.
        return new(true, "eligible-recheck-before-product-apply");
    }
}
