/*
 * Records hold one network inventory snapshot, with its interfaces, routes and route status, an
 * optional central link and collection error, plus a separate address recommendation.
 */
using System.Text.Json.Serialization;

namespace TorvaRix.EtcEngine;

public sealed record NetworkRoute(string? Destination, string? DestinationPrefix, int InterfaceIndex, string? NextHop, int RouteMetric, int InterfaceMetric, string? SourceAddress);

public sealed record CentralLink(string State, string? DeviceId = null, string? OrganizationId = null, string? ObservedRemoteIp = null);

public sealed record NetworkInventory(int SchemaVersion, string? ServerIdentityId, string? CertificateSha256, DateTimeOffset CapturedAt, List<NetworkNic> Interfaces, List<NetworkRoute> Routes, string RouteStatus, CentralLink? Central = null, string? CollectionError = null, bool Truncated = false);

/// <summary>
/// Eligible defaults to false unless the caller passes true.
/// </summary>
public sealed record NetworkRecommendation(string? Address, string Reason, bool Eligible = false);
