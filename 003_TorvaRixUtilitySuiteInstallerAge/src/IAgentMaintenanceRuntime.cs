namespace TorvaRix.UtilitySuiteInstaller.AgentMaintenance;

/// <summary>
/// The host side of Agent maintenance: state capture, directory protection, the setup child,
/// process stop and registration restore. WindowsAgentMaintenanceRuntime is the Windows host.
/// </summary>
public interface IAgentMaintenanceRuntime
{
    /// <summary>Whether only ETCAgent.exe is replaced, keeping the original lifecycle.</summary>
    bool ExecutableOnly { get; }
    /// <summary>The proof of the last setup transaction, or null before one.</summary>
    string? TransactionProof { get; }
    AgentState Capture(string etcRoot);
    /// <summary>A capture that tolerates this process running as the updater.</summary>
    AgentState CaptureForAuthorizedUpdate(string etcRoot);
    AgentOwnerBinding[] StartupOwnerBindings(AgentState state);
    void Protect(string directory);
    void VerifyProtected(string directory);
    int InvokeSetup(string path, string sha, string etcRoot, AgentState expectedBefore);
    IDisposable FenceUninstall(string etcRoot);
    void StopExact(AgentProcess p);
    void RestoreRegistration(AgentRegistration expected, AgentRegistration original);
    void RestartOriginal(AgentState original);
}
