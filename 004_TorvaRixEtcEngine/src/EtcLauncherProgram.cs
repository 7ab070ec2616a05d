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
        if (args is ["--update-launcher"]) return UpdateLauncher(root, audit);
        if (args is not ["--console"]) return UsageError;
        StoreConsole.Open(root, audit: audit);
        return 0;
    }

    /// <summary>
    /// Launcher self-update from the registered API base: stages the ETCLauncher.exe the central
    /// manifest names and hands it to the updater's --apply-launcher, the staged finalizer when the
    /// manifest named one. That mode demands that no launcher runs, so it starts while this process
    /// holds settings-apply.lock, which the updater waits for, and goes on once this launcher exits.
    /// </summary>
    static int UpdateLauncher(string root, Action<string> log)
    {
        try
        {
            var api = InstallerOutcomeReporting.ExistingApiBase(Path.GetDirectoryName(InstallerOutcomeReporting.DirectoryPath)!);
            var staged = CoreUpdates.UpdateLauncherAsync(root, api, CancellationToken.None).GetAwaiter().GetResult();
            if (staged is null) { log("LAUNCHER_UPDATE_CURRENT"); return 0; }
            var finalizer = Path.Combine(Path.GetDirectoryName(staged)!, "ETCAgentUpdater.exe");
            var start = new System.Diagnostics.ProcessStartInfo(File.Exists(finalizer) ? finalizer : Path.Combine(root, "ETCAgentUpdater.exe")) { UseShellExecute = false, WorkingDirectory = root };
            foreach (var value in new[] { "--apply-launcher", staged, Path.Combine(root, "ETCLauncher.exe"), UtilitySuiteInstaller.Core.SuiteEngine.HashFile(staged) }) start.ArgumentList.Add(value);
            using var settingsLock = new FileStream(Path.Combine(root, "Settings", "Controller", "settings-apply.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            using (System.Diagnostics.Process.Start(start)) log("LAUNCHER_UPDATE_STAGED " + staged);
            return 0;
        }
        catch (Exception error) when (error is IOException or HttpRequestException or InvalidOperationException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            log("LAUNCHER_UPDATE_FAILED " + error.Message);
            Console.Error.WriteLine("Launcher 업데이트 실패: " + error.Message);
            return 1;
        }
    }
}
