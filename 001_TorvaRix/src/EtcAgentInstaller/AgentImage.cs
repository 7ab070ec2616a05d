/*
 * Declares sealed positional records that only hold data, with no methods or checks; each compares
 * by value, so instances with equal fields are equal and work as set or dictionary keys.
 */
namespace TorvaRix.EtcAgentInstaller;

public sealed record AgentImage(string Path, string Sha256, string Version, string DataRoot);

/// <summary>
/// Equality covers every field, so two entries with the same Id but different StartTicks are
/// unequal.
/// </summary>
public sealed record OwnedAgentProcess(int Id, long StartTicks, string Path, string Role, int SessionId, string UserSid);

public sealed record StartupRun(string Hive, string Value, int Kind);

public sealed record StartupTask(string Xml, string SecurityDescriptor, string Executable, bool Enabled, bool Running);

public sealed record FirewallRuleState(
    string Name,
    string Application,
    string Description,
    string Grouping,
    int Direction,
    int Action,
    bool Enabled,
    int Protocol,
    string LocalPorts,
    string RemotePorts,
    string LocalAddresses,
    string RemoteAddresses,
    int Profiles,
    string InterfaceTypes,
    bool EdgeTraversal);
