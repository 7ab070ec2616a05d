/*
 * Phases a transfer log records, declared from Started through ResourcesReleased.
 */
using System.Text.Json;
using VELVEVIO.Shared.Updates.Blocks;

namespace VELVEVIO.Shared.Updates.Telemetry;

public enum TransferLogPhase { Started, Received, Verified, DurableStored, Relayed, Reused, Resumed,
    RouteChanged, ReceiveComplete, Deferred, Cancelled, Failed, ResourcesReleased }
