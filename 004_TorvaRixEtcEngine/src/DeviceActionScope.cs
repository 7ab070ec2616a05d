/*
 * Carries an action's purpose, operation ID, hashes, phase and audience.
 */
namespace TorvaRix.EtcEngine;
public sealed record DeviceActionScope(
    string Purpose,
    string OperationId,
    string ReleaseSha256,
    string InventorySha256,
    string PlanSha256,
    string Phase,
    string Audience);
