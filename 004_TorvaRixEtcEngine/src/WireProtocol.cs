/*
 * Defines the JSON frames that management peers exchange: a request names an Action and carries
 * optional payloads, and a response reports Success or an Error with optional results.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvaRix.EtcEngine;

/// <summary>JSON frame exchanged between management peers.</summary>
public sealed record WireRequest(
    string Action,
    string? Utility = null,
    ApplyRequest? Apply = null,
    string? Hash = null,
    string? TargetServerId = null,
    bool Continue = false,
    ManagementSecret? Authorization = null,
    NetworkSettings? Network = null,
    ManagementSecret? NewPassword = null)
{
    public PeerProof? Proof { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImageChunk? Image { get; init; }
    /// <summary>
    /// ImageProtocol is omitted when zero, its default, so a reader that finds no such property
    /// also gets 0.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int ImageProtocol { get; init; }
    public string? PackageVersion { get; init; }
    /// <summary>
    /// The offset is a long but the length an int, so one request can address any position yet at
    /// most int.MaxValue bytes.
    /// </summary>
    public long PackageOffset { get; init; }
    public int PackageLength { get; init; }
    public string? InstallJobId { get; init; }
    public string? PackageFile { get; init; }
    /// <summary>
    /// Never written or read as JSON, so this value exists only on in-process instances that set it
    /// through init.
    /// </summary>
    [JsonIgnore]
    public string? ExpectedCertificateSha256 { get; init; }
}

/// <summary>
/// System.Text.Json writes the Content byte array as a Base64 string.
/// </summary>
public sealed record PeerPackage(string Kind, string Version, string Sha256, long Size, long Offset, byte[] Content);

/// <summary>Result frame returned by a peer operation.</summary>
public sealed record WireResponse(
    bool Success,
    string? Error = null,
    Snapshot? Snapshot = null,
    ApplyResult? Result = null,
    string? Hash = null,
    PeerIdentity? Identity = null,
    NetworkSettings? Network = null,
    SyncReport? Sync = null,
    List<ServerResult>? Servers = null,
    PeerPackage? Package = null,
    ImageChunk? Image = null,
    UtilityInstallStatus? UtilityInstall = null,
    NetworkInventory? NetworkInventory = null);
