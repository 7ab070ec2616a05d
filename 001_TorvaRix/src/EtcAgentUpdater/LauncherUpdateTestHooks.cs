/*
 * Callbacks that let tests stand in for stopping, restarting and rolling back.
 */
namespace TorvaRix.EtcAgentUpdater;

internal sealed record LauncherUpdateTestHooks(string LogPath, Func<string, bool> Stop,
    Action<string> Restart, Action? BeforeRollback = null);
