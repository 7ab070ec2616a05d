namespace TorvaRix.UtilitySuiteInstaller.AgentMaintenance;

/// <summary>One Agent file with its expected hash.</summary>
/// <param name="Path">The file path.</param>
/// <param name="Sha256">The SHA-256 digest.</param>
public sealed record AgentFile(string Path, string Sha256);

/// <summary>One registration expected for the Agent.</summary>
/// <param name="Kind">Registration mechanism name.</param>
/// <param name="Key">Registration name, key, or value key.</param>
/// <param name="Value">Expected registration value.</param>
public sealed record AgentRegistration(string Kind, string Key, string Value);

/// <summary>One Agent-related process visible to maintenance.</summary>
/// <param name="Pid">The process ID.</param>
/// <param name="StartTicks">The process start-time ticks.</param>
/// <param name="Path">The executable path.</param>
/// <param name="Sha256">The SHA-256 digest of the executable.</param>
/// <param name="Role">The role of the process.</param>
/// <param name="OwnerSid">The process owner SID, or empty.</param>
/// <param name="SessionId">The Windows session ID, or negative when unavailable.</param>
public sealed record AgentProcess(int Pid, long StartTicks, string Path, string Sha256, string Role, string OwnerSid = "", int SessionId = -1);

/// <summary>The Agent state inventory read by maintenance.</summary>
/// <param name="CanonicalDirectory">The Agent installation directory.</param>
/// <param name="DataRoot">The host data root.</param>
/// <param name="Files">The Agent files and expected hashes.</param>
/// <param name="Registrations">The expected registrations.</param>
/// <param name="Processes">The Agent-related processes.</param>
/// <param name="ManualStop">Whether the Agent stop flag is set.</param>
/// <param name="LocalReady">Whether the Agent reports local readiness.</param>
/// <param name="Blockers">Conditions that block maintenance.</param>
public sealed record AgentState(
    string CanonicalDirectory,
    string DataRoot,
    AgentFile[] Files,
    AgentRegistration[] Registrations,
    AgentProcess[] Processes,
    bool ManualStop,
    bool LocalReady,
    string[] Blockers,
    AgentFile[]? ProtectedFiles = null,
    string? DeviceBindingSha256 = null,
    bool StartupVerified = false,
    string Readiness = "unknown",
    string? RegistrationState = null,
    string? ReasonCode = null);
