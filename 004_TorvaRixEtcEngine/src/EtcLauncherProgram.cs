namespace TorvaRix.EtcEngine;

/// <summary>
/// EtcLauncher.exe. The desktop shortcut "EtcLauncher 콘솔.lnk" starts it as
/// <c>EtcLauncher.exe --console</c> with the ETC root as working directory.
/// </summary>
static class EtcLauncherProgram
{
    /// <summary>Exit code for arguments this launcher does not know (EX_USAGE).</summary>
    internal const int UsageError = 64;

    [STAThread]
    internal static int Main(string[] args)
    {
        if (args is not ["--console"]) return UsageError;
        var root = Environment.CurrentDirectory;
        // Audit lines go to the launcher's own log beside the executable.
        var log = UtilityExecutionLog.FilePath(typeof(EtcLauncherProgram).Assembly.Location);
        StoreConsole.Open(root, audit: line => UtilityExecutionLog.WriteTo(log, line));
        return 0;
    }
}
