using System.Diagnostics;
using System.Text;
using TorvaRix.EtcEngine;

namespace TorvaRix.UtilitySuiteInstaller.AgentMaintenance;

/// <summary>
/// The setup child is still running (Exited false), or it exited but its output did not drain in
/// time (Exited true). ReadOnly marks the --check-only child.
/// </summary>
public sealed class AgentSetupChildPendingException : IOException
{
    public AgentSetupChildPendingException(string message, int pid, long started, string path, string sha, bool readOnly, bool exited) : base(message)
    {
        Pid = pid; Started = started; Path = path; Sha = sha; ReadOnly = readOnly; Exited = exited;
    }

    public int Pid { get; }
    public long Started { get; }
    public string Path { get; }
    public string Sha { get; }
    public bool ReadOnly { get; }
    public bool Exited { get; }
}

/// <summary>
/// Starts the AgentSetup child, proves it is the verified image, relays the progress lines it
/// writes into its observation file, and waits for its exit or reports it pending.
/// </summary>
public static class AgentSetupChildMonitor
{
    /// <summary>The child finds its observation file (one UTF-8 progress line per write) here.</summary>
    public const string ObservationVariable = "TORVARIX_AGENT_SETUP_OBSERVATION";
    // The child waits up to 60 s for the Agent start (--wait-seconds 60); two more minutes cover the
    // file work around it.
    private static readonly TimeSpan ChildLimit = TimeSpan.FromSeconds(180);
    private const int MaxObservationBytes = 1024 * 1024;

    public static bool Drain(Task<string> stdout, Task<string> stderr, TimeSpan timeout, Action onTimeout)
    {
        // WaitAny does not throw for a faulted read; the caller sees the fault when it reads the result.
        if (Task.WaitAny(new Task[] { Task.WhenAll(stdout, stderr) }, timeout) == 0) return true;
        try { onTimeout(); } catch { }
        return false;
    }

    public static Process StartWriting(ProcessStartInfo start, string path, string sha, string observationDirectory, out string observationFile, out AgentProcess exactChild, Action<string>? started)
    {
        var image = AgentMaintenanceService.Safe(path); var expected = sha.ToUpperInvariant();
        if (!string.Equals(AgentMaintenanceService.Safe(start.FileName), image, StringComparison.OrdinalIgnoreCase)) throw new IOException("Setup child image is not the verified setup");
        var directory = AgentMaintenanceService.Safe(observationDirectory);
        observationFile = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".progress");
        // CreateNew gives a fresh regular file, so nothing placed there before can be relayed.
        using (new FileStream(observationFile, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
        start.Environment[ObservationVariable] = observationFile;
        if (AgentMaintenanceService.Hash(image) != expected) throw new IOException("Setup changed before launch");
        var run = Process.Start(start) ?? throw new IOException("Setup child not started");
        try
        {
            var startTicks = run.StartTime.ToUniversalTime().Ticks;
            // The live process must run the verified image, and the image (locked while it runs)
            // must still hash to sha. An unproven child is left alone and reported pending.
            if ((!run.HasExited && !AgentUpdateReceipts.ProcessMatches(run.Id, startTicks, image)) || AgentMaintenanceService.Hash(image) != expected)
                throw new AgentSetupChildPendingException("setup-child-identity-unproven", run.Id, startTicks, image, expected, false, run.HasExited);
            exactChild = new AgentProcess(run.Id, startTicks, image, expected, "setup", "", run.SessionId);
            try { started?.Invoke(observationFile); } catch { }
            return run;
        }
        catch { run.Dispose(); throw; }
    }

    public static void ObserveWriting(Process run, string path, string sha, string observationDirectory, Action<string>? progress, string observationFile, AgentProcess exactChild)
    {
        var file = AgentMaintenanceService.Safe(observationFile);
        if (!string.Equals(Path.GetDirectoryName(file), AgentMaintenanceService.Safe(observationDirectory), StringComparison.OrdinalIgnoreCase)) throw new IOException("Setup observation outside its directory");
        if (run.Id != exactChild.Pid || run.StartTime.ToUniversalTime().Ticks != exactChild.StartTicks) throw new IOException("Setup child identity changed");
        var deadline = DateTime.UtcNow + ChildLimit; long offset = 0;
        while (true)
        {
            var exited = run.WaitForExit(250);
            // After the exit, a last line without a newline is relayed as well.
            offset = Relay(file, offset, progress, exited);
            if (exited) break;
            if (DateTime.UtcNow >= deadline) throw new AgentSetupChildPendingException("setup-child-still-running", exactChild.Pid, exactChild.StartTicks, path, sha, false, false);
        }
        File.Delete(file);
    }

    private static long Relay(string file, long offset, Action<string>? progress, bool final)
    {
        FileSafety.RejectAlias(file);
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length > MaxObservationBytes || stream.Length < offset) throw new IOException("Setup observation size invalid");
        var bytes = new byte[stream.Length - offset];
        stream.Position = offset; stream.ReadExactly(bytes);
        // Only whole lines are decoded, so a UTF-8 sequence cut by a pending write waits for the rest.
        var end = final ? bytes.Length : Array.LastIndexOf(bytes, (byte)'\n') + 1;
        foreach (var line in Encoding.UTF8.GetString(bytes, 0, end).Split('\n'))
        {
            var text = line.TrimEnd('\r');
            if (text.Length != 0) try { progress?.Invoke(text); } catch { }
        }
        return offset + end;
    }
}
