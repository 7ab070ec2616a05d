/*
 * Exercises the relay layer. A slow middle hop reorders the approved relays, and that order is
 * kept in a checksummed journal. Upstream selection picks the nearest earlier available holder,
 * and connection paths are tried in order under a network mode. Every test starts from the fixed
 * approved order A, B, C, D and the shared policy, so expected positions and neighbours can be
 * read straight off that list.
 */
using VELVEVIO.Shared.Updates.Blocks;
using Xunit;

namespace SharedUpdates.Tests;

public class RelayTests : TempFolder
{
    static readonly TransferPolicy Policy = new(TransferUse.ProgramUpdate, TransferNetwork.StoreLan, 10, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
    static readonly string Binding = new('D', 64);
    static readonly string[] Approved = ["A", "B", "C", "D"];
    static readonly TimeSpan Second = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Set adapts HashSet to IReadOnlySet so comma-separated strings can be passed in; an empty
    /// string splits into one empty item, which matches no node name.
    /// </summary>
    sealed class Set(params string[] items) : HashSet<string>(items), IReadOnlySet<string>;

    [Fact]
    public async Task SlowRelayIsMovedToTheTailAndTheOrderSurvivesTheJournal()
    {
        var order = new AdaptiveRelayOrder(Approved, Policy);
        var journal = PathOf("relay-order.json");
        await RelayOrderJournal.SaveAsync(journal, order.Export(Binding, TimeSpan.Zero), -1);
        // B sends 125,000 bytes to C in one second, which is 1 Mbps; the proposal names B as slow,
        // with A before it and C after it.
        var proposal = order.Observe(new TransferRateSample("B", "C", 125_000, Second), Second)!;
        Assert.Equal(("B", "A", "C", "relay-below-threshold"), (proposal.SlowNode, proposal.Upstream, proposal.Downstream, proposal.Reason));
        // With both flags true the commit succeeds and B moves to the tail, giving A, C, D, B.
        Assert.True(order.Commit(proposal, authenticatedBypassReady: true, durableBlockBoundary: true, Second));
        Assert.Equal(["A", "C", "D", "B"], order.Snapshot());
        // The save before this one passed -1 as its last argument; this save passes 0 and
        // succeeds.
        await RelayOrderJournal.SaveAsync(journal, order.Export(Binding, Second), 0);
        // Repeating the save with the same last argument 0 must now be refused with
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => RelayOrderJournal.SaveAsync(journal, order.Export(Binding, Second), 0));
        var restored = AdaptiveRelayOrder.Restore(await RelayOrderJournal.ReadAsync(journal), Binding, Approved, Policy);
        Assert.Equal(order.Snapshot(), restored.Snapshot());
        // During the cooldown no further change is proposed.
        Assert.Null(restored.Observe(new TransferRateSample("C", "D", 0, Second), Second));
        // Prefixing a 0 to the stored Sha256 value makes the checksum disagree, so reading must
        // fail instead of restoring an altered order.
        File.WriteAllText(journal, File.ReadAllText(journal).Replace("\"Sha256\":\"", "\"Sha256\":\"0"));
        await Assert.ThrowsAsync<InvalidDataException>(() => RelayOrderJournal.ReadAsync(journal));
    }

    /// <summary>
    /// Only B to C at 125,000 bytes a second is proposed. At 12,500,000 bytes a second (100 Mbps)
    /// the same hop is fast enough. A hop that starts at the first relay A, or ends at the last
    /// relay D, is not proposed even at zero bytes.
    /// </summary>
    [Theory]
    [InlineData("B", "C", 125_000, true)]
    [InlineData("B", "C", 12_500_000, false)]
    [InlineData("A", "B", 0, false)]
    [InlineData("B", "D", 0, false)]
    public void OnlyASlowMiddleHopIsProposed(string sender, string receiver, long bytes, bool proposed)
    {
        var order = new AdaptiveRelayOrder(Approved, Policy);
        Assert.Equal(proposed, order.Observe(new TransferRateSample(sender, receiver, bytes, Second), Second) is not null);
    }

    /// <summary>
    /// D's earlier relays in order are A, B, C. With C holding and available, C is chosen. With C
    /// unavailable, the search steps back to B. When only D itself holds, nothing earlier qualifies
    /// and origin fallback is required. X is not in the approved list at all.
    /// </summary>
    [Theory]
    [InlineData("D", "", "A,B,C", "C", "ordered-upstream")]
    [InlineData("D", "C", "A,B,C", "B", "unavailable-upstream-skipped")]
    [InlineData("D", "", "D", null, "origin-fallback-required")]
    [InlineData("X", "", "A", null, "receiver-not-approved")]
    public void UpstreamIsTheNearestEarlierAvailableHolder(string receiver, string unavailable, string holders, string? upstream, string reason)
    {
        var selection = OrderedRelaySelection.Select(Approved, receiver, new Set(unavailable.Split(',')), new Set(holders.Split(',')));
        Assert.Equal((upstream, reason), (selection.Upstream, selection.Reason));
    }

    [Fact]
    public async Task PathsAreTriedInOrderUntilOneConnects()
    {
        var result = await ConnectionAttempts.TryAsync(RelayNetworkMode.ApprovedStores,
            [RelayConnectionPath.Lan, RelayConnectionPath.DirectHttps, RelayConnectionPath.Origin],
            async (path, token) => path == RelayConnectionPath.Lan ? await Task.Delay(-1, token).ContinueWith(_ => new RelayProbe(true, true, "late"))
                : new RelayProbe(true, true, "connected"),
            attemptTimeout: TimeSpan.FromMilliseconds(100));
        Assert.Equal(RelayConnectionPath.DirectHttps, result.Selected);
        Assert.Equal(["connection-timeout", "connected"], result.Attempts.Select(a => a.ReasonCode));
    }

    [Fact]
    public async Task LanModeExcludesOtherPathsAndAnUnauthenticatedPeerStopsTheSequence()
    {
        // In StoreLan mode Origin is skipped with lan-policy-path-excluded even though it is
        // listed first, and Lan is selected.
        var lan = await ConnectionAttempts.TryAsync(RelayNetworkMode.StoreLan, [RelayConnectionPath.Origin, RelayConnectionPath.Lan],
            (_, _) => Task.FromResult(new RelayProbe(true, true, "connected")));
        Assert.Equal((RelayConnectionPath.Lan, "lan-policy-path-excluded"), (lan.Selected!.Value, lan.Attempts[0].ReasonCode));
        // A probe whose second flag is false, the unauthenticated-peer case, raises
        // UnauthorizedAccessException instead of moving on to Origin.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ConnectionAttempts.TryAsync(RelayNetworkMode.ApprovedStores,
            [RelayConnectionPath.DirectHttps, RelayConnectionPath.Origin], (_, _) => Task.FromResult(new RelayProbe(true, false, "connected"))));
    }
}
