/*
 * Holds an immutable snapshot of an agent machine: its images, owned processes, startup task and
 * runs, firewall state, protected file bytes and operator identity.
 */
namespace TorvaRix.EtcAgentInstaller;

using System.Collections.Generic;

/// <summary>
/// Callers that omit the last two parameters get a null device hash and a false bootstrap flag;
/// record equality compares the list and dictionary fields by reference, not by contents.
/// </summary>
public sealed record AgentMachineState(
    IReadOnlyList<AgentImage> Images,
    IReadOnlyList<OwnedAgentProcess> Processes,
    StartupTask Task,
    IReadOnlyList<StartupRun> Runs,
    FirewallRuleState Firewall,
    IReadOnlyDictionary<string, byte[]> ProtectedFiles,
    bool HasCredentialBinding,
    bool HasPendingHandoff,
    bool CanonicalReady,
    string OperatorSid,
    int OperatorSession,
    IReadOnlyList<string> CertifiedArchives,
    string? DeviceBindingSha256 = null,
    bool HasPendingBootstrap = false);
