namespace TorvaRix.EtcAgentUpdater;

/// <summary>
/// Argv contract for the updater's silent install mode.
/// </summary>
internal sealed record SilentInstallOptions(
    string Root,
    bool StartAgent,
    bool Helper,
    string LogDirectory,
    int ParentPid = 0,
    long ParentStartTicks = 0,
    string? OperationId = null,
    string? TransferCommandId = null);
