/*
 * Merges per-server probe results into one node per server and ranks the addresses a client should
 * try. MergeConfirmed groups results by server ID and refuses to merge a group whose successful
 * results report different certificate hashes. It keeps the first successful node as the base and
 * adds NIC addresses that no server has claimed yet. Candidates orders a node's allowed addresses
 * using the local IPv4 interfaces from LocalAddresses and the mask test in SameSubnet.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TorvaRix.EtcEngine;

public static class ServerTopology
{
    public static List<ServerNode> MergeConfirmed(IEnumerable<ServerResult> results)
    {
        var successes = results.Where(r => r.Node != null).ToList();
        // Address keys from every server are collected up front, so a reported NIC address that
        // any server already lists is never added to a second server.
        var occupied = successes.SelectMany(r => r.Node!.Addresses).Select(a => a.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Nodes with no ServerId each form their own group, keyed by their first address, so each
        // node needs at least one address.
        return successes.GroupBy(r => r.Node!.ServerId ?? "unconfirmed:" + r.Node.Addresses[0].Key).Select(g =>
        {
            if (g.Where(r => r.Success && r.Node!.CertificateSha256 != null).Select(r => r.Node!.CertificateSha256)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
            {
                throw new InvalidOperationException("같은 서버 ID가 서로 다른 보안 키를 사용합니다. 자동으로 묶지 않습니다.");
            }
            // The base node is the first successful result, or the first result when none
            // succeeded.
            var best = g.FirstOrDefault(r => r.Success)?.Node ?? g.First().Node!;
            var addresses = g.SelectMany(r => r.Node!.Addresses).DistinctBy(a => a.Key, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var nic in best.ReportedAddresses ?? new List<NicAddress>())
            {
                // Link-local 169.254.x.x addresses and hosts already in the list are skipped.
                if (nic.Address.StartsWith("169.254.", StringComparison.Ordinal) || addresses.Any(a => a.Host == nic.Address)) continue;
                var discovered = new ConnectionAddress(nic.Address, addresses[0].Port, true, false, false, 100);
                // HashSet.Add both tests and reserves the key, so a later group cannot take the
                // same address. The new entry reuses the first address's port and gets priority
                // 100.
                if (occupied.Add(discovered.Key))
                {
                    addresses.Add(new ConnectionAddress(nic.Address, addresses[0].Port, false, false, false, 100));
                }
            }
            // The with-expression copies the base node, replacing only addresses, endpoint checks
            // (one per host) and the first non-null network inventory.
            return best with
            {
                Addresses = addresses,
                EndpointChecks = g.SelectMany(r => r.Node!.EndpointChecks ?? new List<EndpointCheck>()).DistinctBy(c => c.Host).ToList(),
                NetworkInventory = g.Select(r => r.Node!.NetworkInventory).FirstOrDefault(v => v != null) ?? best.NetworkInventory
            };
        }).ToList();
    }

    /// <summary>
    /// Only interfaces that are up and not loopback count, and only their IPv4 unicast addresses.
    /// </summary>
    public static List<NicAddress> LocalAddresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => new NicAddress(a.Address.ToString(), a.HostPrefixLength, n.Name, n.GetPhysicalAddress().ToString()))).ToList();

    public static bool SameSubnet(string address, NicAddress local)
    {
        // The 1..32 range matters because C# masks a 32-bit shift count to five bits, so a prefix
        // of 0 would shift by 32, act as a shift of 0 and match only identical addresses.
        if (!IPAddress.TryParse(address, out var parsed) || parsed.AddressFamily != AddressFamily.InterNetwork ||
            local.PrefixLength is < 1 or > 32) return false;
        // For prefix 24 the shift is 8, so the mask is 0xFFFFFF00 and only the first three octets
        // are compared.
        var mask = uint.MaxValue << (32 - local.PrefixLength);
        return (ArpDiscovery.AddressOrder(address) & mask) == (ArpDiscovery.AddressOrder(local.Address) & mask);
    }

    public static IEnumerable<ConnectionAddress> Candidates(ServerNode node, IEnumerable<NicAddress>? local = null)
    {
        // The local interfaces are read once and reused for every comparison.
        var own = (local ?? LocalAddresses()).ToList();
        // Allowed addresses are sorted by Priority first, then addresses on a local subnet come
        // first, then by AddressOrder.
        return node.Addresses.Where(a => a.Allowed)
            .OrderBy(a => a.Priority).ThenBy(a => own.Any(n => SameSubnet(a.Host, n)) ? 0 : 1)
            .ThenBy(a => ArpDiscovery.AddressOrder(a.Host));
    }
}
