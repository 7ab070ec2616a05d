/*
 * Immutable records describe a network interface and its IP addresses; the optional nullable
 * fields default to null when they are not given.
 */
using System.Net.NetworkInformation;
using System.Text.Json;

namespace TorvaRix.EtcEngine;

public sealed record NetworkIp(string Address, int PrefixLength, string State, bool? SkipAsSource = null);
public sealed record NetworkNic(
    string InterfaceId, int InterfaceIndex, string Name, string Mac, string Type,
    bool Up, bool? Dhcp, int InterfaceMetric, List<NetworkIp> Addresses, List<string> Gateways,
    bool? HardwareInterface = null);
