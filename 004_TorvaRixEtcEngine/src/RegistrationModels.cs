/*
 * Records holding registration data: NIC addresses reported by a host, a peer's identity,
 * connection endpoints with enable and external rules, and a server node.
 */
using System.Collections.Generic;

namespace TorvaRix.EtcEngine;

public sealed record NicAddress(
	string Address,
	int PrefixLength,
	string Adapter,
	string Mac
);


public sealed record PeerIdentity(
	string ServerId,
	string Name,
	List<NicAddress> Addresses,
	string? CertificateSha256 = null
);


public sealed record ConnectionAddress(
	string Host,
	int Port = 47831,
	bool Enabled = true,
	bool External = false,
	bool AllowExternal = false,
	int Priority = 100
)
{
	public string Key => $"{Host}:{Port}";
	/// <summary>
	/// An external address counts only when AllowExternal is set, so Enabled=true, External=true,
	/// AllowExternal=false gives false.
	/// </summary>
	public bool Allowed => Enabled && (!External || AllowExternal);
	public ServerAddress Address => new(Host, Port);
};


public sealed record ServerNode(
	string? ServerId,
	string? Name,
	List<ConnectionAddress> Addresses,
	List<NicAddress>? ReportedAddresses = null,
	string? CertificateSha256 = null
)
{
	public string Key => ServerId is not null ? "server:" + ServerId : Addresses[0].Key;
	public NetworkInventory? NetworkInventory { get; init; }
	public List<EndpointCheck>? EndpointChecks { get; init; }
	public string? PreferredRegistrationAddress { get; init; }
};
