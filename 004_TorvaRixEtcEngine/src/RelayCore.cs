using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using System.IO.Compression;

namespace TorvaRix.EtcEngine;

#if false // Callers use the RelayNode of EtcEngineRelayNode.cs; this unused older shape stays out of the build.
/// <summary>
/// Nodes are equal only when all five strings match exactly, case included.
/// </summary>
public sealed record RelayNode(
    string InstallOrigin,
    string MachineIdHash,
    string Mac,
    string StrictIpv4,
    string DeviceInstanceId);
#endif

/// <summary>
/// Record equality compares DurableIndexes by array reference, not contents.
/// </summary>
public sealed record RelaySourceReport(
    int SchemaVersion,
    string TransferAttemptId,
    long Sequence,
    string ObservedAt,
    int[] DurableIndexes,
    bool WholeHashVerified);
