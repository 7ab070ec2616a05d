namespace VELVEVIO.Shared.Updates.Blocks;

// Only an available node ahead of the receiver in the given order that holds the block can become an upstream source.
public sealed record RelaySelection(string? Upstream, string Reason);

public static class OrderedRelaySelection
{
    public static RelaySelection Select(IReadOnlyList<string> orderedNodes,string receiver,IReadOnlySet<string> unavailable,IReadOnlySet<string> blockHolders)
    {
        if(orderedNodes.Count==0||orderedNodes.Any(string.IsNullOrWhiteSpace)||orderedNodes.Distinct(StringComparer.Ordinal).Count()!=orderedNodes.Count)throw new ArgumentException("invalid-node-order");
        // The receiver is matched ordinally, and an unlisted receiver gets no upstream.
        int start=orderedNodes.ToList().FindIndex(x=>x==receiver);if(start<0)return new(null,"receiver-not-approved");
        // Searching back from the nearest earlier node, with order A,B,C and receiver C, picks A
        // if B is skipped.
        for(int i=start-1;i>=0;i--)if(!unavailable.Contains(orderedNodes[i])&&blockHolders.Contains(orderedNodes[i]))return new(orderedNodes[i],i==start-1?"ordered-upstream":"unavailable-upstream-skipped");
        return new(null,"origin-fallback-required");
    }
}
