namespace TorvaRix.EtcEngine;

/// <summary>
/// EtcLauncher.exe. The desktop shortcut "EtcLauncher 콘솔.lnk" starts it as
/// <c>EtcLauncher.exe --console</c> with the ETC root as working directory. A utility's settings
/// editor starts <c>EtcLauncher.exe --editor-session &lt;utility&gt;</c> the same way and talks to it
/// over stdin and stdout (<see cref="EditorSession.Run"/>).
/// </summary>
static class EtcLauncherProgram
{
    /// <summary>Exit code for arguments this launcher does not know (EX_USAGE).</summary>
    internal const int UsageError = 64;

    [STAThread]
    internal static int Main(string[] args)
    {
        var root = Environment.CurrentDirectory;
        // Audit lines go to the launcher's own log beside the executable.
        var log = UtilityExecutionLog.FilePath(typeof(EtcLauncherProgram).Assembly.Location);
        Action<string> audit = line => UtilityExecutionLog.WriteTo(log, line);
        if (args is ["--editor-session", var utility]) return EditorSession.Run(root, utility, audit);
        if (args is not ["--console"]) return UsageError;
        StoreConsole.Open(root, audit: audit);
        return 0;
    }
}
