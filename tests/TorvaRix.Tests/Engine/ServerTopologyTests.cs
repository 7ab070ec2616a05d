using TorvaRix.EtcEngine;
using Xunit;

namespace TorvaRix.Tests.Engine;

public class ServerTopologyTests
{
    [Fact]
    public void CandidatesOrderAddressesNumericallyWithHostNamesAndIpv6Last()
    {
        var node = new ServerNode("srv-1", "Main", [new("store-server"), new("10.0.0.10"), new("fe80::1"), new("10.0.0.9")]);
        Assert.Equal(["10.0.0.9", "10.0.0.10", "store-server", "fe80::1"], ServerTopology.Candidates(node, []).Select(a => a.Host));
    }
}
