/*
 * Fixture inputs that replace the agent update's paths, free-space probe, stop, restart and copy
 * steps.
 */
namespace TorvaRix.EtcAgentUpdater;

internal sealed record AgentUpdateTestHooks(
    string AgentDirectory,
    string UpdatesDirectory,
    string LogPath,
    Func<string, long> AvailableBytes,
    Action Stop,
    Action<string> RestartAndVerify,
    Action BeforeBackup,
    Action<string, string>? CopyFile = null);
