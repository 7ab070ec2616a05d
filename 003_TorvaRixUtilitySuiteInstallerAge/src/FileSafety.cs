using TorvaRix.EtcAgentInstaller;
using TorvaRix.EtcEngine;

namespace TorvaRix.UtilitySuiteInstaller.AgentMaintenance;

/// <summary>
/// Refuses files reachable under another name, and opens the exclusive gate files that fence
/// Agent maintenance against the updater and the settings writer.
/// </summary>
public static class FileSafety
{
    /// <summary>Throws when the file is a reparse point or has more than one hard link.</summary>
    public static void RejectAlias(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        RejectAlias(stream);
    }

    private static void RejectAlias(FileStream stream)
    {
        if ((File.GetAttributes(stream.Name) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked file blocked");
        if (LinkCount(stream) != 1) throw new IOException("Hard-linked file blocked");
    }

    private static long LinkCount(FileStream stream)
    {
        if (!OperatingSystem.IsWindows()) return FileLinkCount.Of(stream.Name);
        return InstallPlanner.GetRetainedLogInformation(stream.SafeFileHandle, out var info) ? info.Links : throw new IOException("File link count unavailable");
    }

    /// <summary>
    /// Opens or creates the gate file with FileShare.None and no wait: a held gate throws. The
    /// core-update lock is taken the way the updater takes it.
    /// </summary>
    public static FileStream OpenGate(string path)
    {
        var full = AgentMaintenanceService.Safe(path); var directory = Path.GetDirectoryName(full)!;
        FileStream gate;
        if (Path.GetFileName(full).Equals("core-update.lock", StringComparison.OrdinalIgnoreCase)) gate = AgentUpdateReceipts.AcquireCoreGate(directory);
        else { Directory.CreateDirectory(directory); AgentMaintenanceService.Safe(full); gate = new FileStream(full, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        try { RejectAlias(gate); return gate; }
        catch { gate.Dispose(); throw; }
    }
}
