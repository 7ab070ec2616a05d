/*
 * Keeps a relay chain of nodes in an approved order and moves a middle node to the tail when its
 * measured throughput to the next node falls below a policy threshold. Observe adds up contiguous
 * transfer samples per sender until a full observation window is reached, then may return a
 * pending proposal. Commit applies only that pending proposal, and only while its neighbours,
 * revision and cooldown still match. Export and Restore carry the order, the deferred nodes and
 * the remaining cooldown across a restart whose clock starts again at zero.
 */
namespace VELVEVIO.Shared.Updates.Blocks;

public sealed record TransferRateSample(string Sender, string Receiver, long Bytes, TimeSpan Duration, double? SenderLinkMbps = null, double? ReceiverLinkMbps = null);
public sealed record RelayOrderProposal(long Revision, string SlowNode, string Upstream, string Downstream, double MeasuredMbps, double ThresholdMbps, string Reason);
/// <summary>
/// CooldownRemaining is relative to the export time, so it survives a clock reset; Revision equals
/// the number of deferred nodes.
/// </summary>
public sealed record RelayOrderState(int SchemaVersion, string OperationBindingSha256, TransferPolicy Policy, IReadOnlyList<string> ApprovedOrder, IReadOnlyList<string> CurrentOrder, long Revision, IReadOnlyList<string> DeferredNodes, TimeSpan CooldownRemaining);

public sealed class AdaptiveRelayOrder
{
    private readonly TransferPolicy policy;
    private readonly List<string> order;
    private readonly string[] approved;
    private readonly HashSet<string> deferred = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-sender running totals of contiguous samples, reset when a gap appears, a window
    /// completes, or a commit occurs.
    /// </summary>
    private readonly Dictionary<string, (long Bytes, TimeSpan Time)> windows = new(StringComparer.Ordinal);
    /// <summary>
    /// Elapsed time of each sender's latest sample; zero for a sender not yet seen.
    /// </summary>
    private readonly Dictionary<string, TimeSpan> observedAt = new(StringComparer.Ordinal);
    private RelayOrderProposal? pending;
    private TimeSpan proposedAt;
    private TimeSpan lastChange;
    /// <summary>
    /// Latest elapsed value accepted; calls passing an earlier value are rejected.
    /// </summary>
    private TimeSpan lastObservation;
    private bool changed;
    private long revision;

    public long Revision => revision;

    public AdaptiveRelayOrder(IEnumerable<string> approvedOrder, TransferPolicy policy)
    {
        this.policy = policy.Validate();
        order = approvedOrder.ToList();
        approved = order.ToArray();
        if (order.Count < 1 || order.Count > 10000 || order.Any(string.IsNullOrWhiteSpace) || order.Distinct(StringComparer.Ordinal).Count() != order.Count)
            throw new ArgumentException("invalid-node-order");
    }

    public IReadOnlyList<string> Snapshot() => order.ToArray();
    public RelayOrderState Export(string operationBindingSha256, TimeSpan elapsed)
    {
        BlockManifest.Hash(operationBindingSha256);
        if (elapsed < lastObservation) throw new ArgumentException("relay-clock-regressed");
        // Example: cooldown 60s, last change at 100s, elapsed 130s gives 30s remaining; before any
        // change it is zero.
        var remaining = changed ? policy.ChangeCooldown - (elapsed - lastChange) : TimeSpan.Zero;
        return new(1, operationBindingSha256, policy, approved.ToArray(), Snapshot(), revision,
            deferred.OrderBy(static x => x, StringComparer.Ordinal).ToArray(),
            remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
    }
    public static AdaptiveRelayOrder Restore(RelayOrderState state, string expectedOperationBindingSha256, IReadOnlyList<string> expectedApprovedOrder, TransferPolicy expectedPolicy)
    {
        BlockManifest.Hash(expectedOperationBindingSha256);
        // Each commit defers exactly one node and none is ever restored, so Revision must equal
        // the deferred count; revision 0 cannot carry a cooldown.
        if (state.SchemaVersion != 1 || state.OperationBindingSha256 != expectedOperationBindingSha256 ||
            state.Policy != expectedPolicy || state.ApprovedOrder == null || state.CurrentOrder == null || state.DeferredNodes == null ||
            !state.ApprovedOrder.SequenceEqual(expectedApprovedOrder) || state.Revision < 0 || state.Revision != state.DeferredNodes.Count || state.CooldownRemaining < TimeSpan.Zero ||
            state.CooldownRemaining > expectedPolicy.ChangeCooldown ||
            (state.Revision == 0 && state.CooldownRemaining != TimeSpan.Zero))
            throw new InvalidDataException("relay-restore-scope-conflict");
        var result = new AdaptiveRelayOrder(expectedApprovedOrder, expectedPolicy);
        // The current order must be a permutation of the approved order with the same first node,
        // and deferred nodes must be distinct members other than that first node.
        if (state.CurrentOrder.Count != result.order.Count || state.CurrentOrder.Distinct(StringComparer.Ordinal).Count() != result.order.Count || !state.CurrentOrder.ToHashSet(StringComparer.Ordinal).SetEquals(result.order) || state.CurrentOrder[0] != result.order[0] ||
            state.DeferredNodes.Distinct(StringComparer.Ordinal).Count() != state.DeferredNodes.Count || state.DeferredNodes.Any(x => x == result.order[0] || !result.order.Contains(x)))
            throw new InvalidDataException("relay-restore-order-conflict");
        var deferredSet = state.DeferredNodes.ToHashSet(StringComparer.Ordinal);
        var active = expectedApprovedOrder.Where(x => !deferredSet.Contains(x));
        // Expected layout: the non-deferred nodes in approved order, followed by the deferred
        // nodes in any order.
        if (!state.CurrentOrder.Take(result.order.Count - deferredSet.Count).SequenceEqual(active) || !state.CurrentOrder.Skip(result.order.Count - deferredSet.Count).ToHashSet(StringComparer.Ordinal).SetEquals(deferredSet))
            throw new InvalidDataException("relay-restore-deferral-conflict");
        result.order.Clear(); result.order.AddRange(state.CurrentOrder);
        result.deferred.UnionWith(state.DeferredNodes);
        result.revision = state.Revision;
        result.changed = state.Revision > 0;
        // Places the last change in the past of the new zero-based clock: cooldown 60s with 20s
        // remaining gives -40s, so the cooldown ends at elapsed 20s.
        result.lastChange = state.CooldownRemaining - expectedPolicy.ChangeCooldown;
        return result;
    }

    public RelayOrderProposal? Observe(TransferRateSample sample, TimeSpan elapsed)
    {
        // Samples naming unknown nodes are ignored before validation and do not advance any clock.
        if (!order.Contains(sample.Sender) || !order.Contains(sample.Receiver)) return null;
        var previousObservation = observedAt.GetValueOrDefault(sample.Sender);
        // A sample may not be longer than the time since this sender's previous sample, so samples
        // from one sender never overlap.
        if (elapsed < lastObservation || sample.Bytes < 0 || sample.Duration <= TimeSpan.Zero || sample.Duration > policy.ObservationWindow || sample.Duration > elapsed - previousObservation) throw new ArgumentException("invalid-transfer-sample");
        lastObservation = elapsed;
        observedAt[sample.Sender] = elapsed;
        var i = order.IndexOf(sample.Sender);
        // The first node and the last node are never proposed, and only traffic to the next hop
        // counts; such samples still advance the clocks above.
        if (i <= 0 || i + 1 >= order.Count || order[i + 1] != sample.Receiver) return null;
        // A gap before this sample means it is not contiguous with the stored total, which is
        // discarded.
        if (elapsed - previousObservation > sample.Duration) windows.Remove(sample.Sender);
        var accumulated = windows.GetValueOrDefault(sample.Sender);
        var bytes = checked(accumulated.Bytes + sample.Bytes);
        var duration = accumulated.Time + sample.Duration;
        windows[sample.Sender] = (bytes, duration);
        if (duration < policy.ObservationWindow) return null;
        windows.Remove(sample.Sender);
        // A completed window replaces any earlier proposal for this sender, so a stale measurement
        // cannot be committed.
        if (pending?.SlowNode == sample.Sender) pending = null;
        // Bytes to megabits per second: 12,500,000 bytes over 10s gives 10 Mbps.
        var measured = bytes * 8d / duration.TotalSeconds / 1_000_000;
        var threshold = policy.ThresholdMbps(sample.SenderLinkMbps, sample.ReceiverLinkMbps);
        // Deferred nodes are not proposed again, and nothing is proposed during the cooldown after
        // a change.
        if (measured >= threshold || deferred.Contains(sample.Sender) || (changed && elapsed - lastChange < policy.ChangeCooldown)) return null;
        pending = new(revision, sample.Sender, order[i - 1], sample.Receiver, measured, threshold, bytes == 0 ? "relay-no-progress" : "relay-below-threshold");
        proposedAt = elapsed;
        return pending;
    }

    public bool Commit(RelayOrderProposal proposal, bool authenticatedBypassReady, bool durableBlockBoundary, TimeSpan elapsed)
    {
        var i = order.IndexOf(proposal.SlowNode);
        // Returns false instead of throwing; the proposal must equal the pending one by record
        // value and must be committed within one observation window of being proposed.
        if (pending != proposal || !authenticatedBypassReady || !durableBlockBoundary || elapsed < lastObservation || elapsed - proposedAt > policy.ObservationWindow || proposal.Revision != revision || i <= 0 || i + 1 >= order.Count ||
            order[i - 1] != proposal.Upstream || order[i + 1] != proposal.Downstream || deferred.Contains(proposal.SlowNode) || (changed && elapsed - lastChange < policy.ChangeCooldown)) return false;
        order.RemoveAt(i);
        order.Add(proposal.SlowNode);
        deferred.Add(proposal.SlowNode);
        // All windows were measured against the old order, so they are discarded.
        windows.Clear();
        pending = null;
        revision++;
        changed = true;
        lastChange = elapsed;
        // Later samples and commits may not use a time before this change.
        lastObservation = elapsed;
        return true;
    }
}
