/*
 * Implements the Windows side of local recovery: it finds running processes tied to a recorded
 * agent update, decides which may be stopped, and stops them only after re-verifying them.
 * Processes walks every live process and hands each path, start time, name and lazily computed
 * hash to ReviewProcessIdentity, which uses Approved to decide whether a matching executable is
 * stoppable. Approved accepts a file that matches the verified release manifest, the built-in hash
 * table, or the agent transition table. A process whose details cannot be read is skipped only if
 * it is unrelated and either natively protected or one of the named kernel entries; otherwise the
 * scan throws.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using TorvaRix.EtcAgent;
using TorvaRix.EtcAgentInstaller;
using TorvaRix.EtcEngine;
namespace TorvaRix.EtcAgentUpdater;

internal sealed class WindowsLocalRecoveryHost : ILocalRecoveryHost
{
    /// <summary>
    /// Keys are hex SHA-256 strings, looked up without regard to case, and each maps to the file
    /// name and FileVersion it must also carry. The shortcut entry has an empty version, which
    /// matches what Version returns for .lnk files.
    /// </summary>
    private static readonly Dictionary<string, (string Name, string Version)> Images = new(StringComparer.OrdinalIgnoreCase)
    {
        ["2902951A845958EFD5F8EA667EC91933AC4CDD0FB0B4B2667505A576895698EE"] = ("EtcAgent.exe", "2.6.6.4"),
        ["0346605B077059CD7BADFA3F0E6B7E97178F95F4D1AF2739AA3A7223B96B28E6"] = ("EtcAgent.exe", "2.6.6.5"),
        ["24E59F971CC1F57395A1EB2EB6A08A46AD1C355A797B76341C3B6A4222624940"] = ("EtcLauncher.exe", "2.7.2.1"),
        ["942A475D2DB3CF69308B2D0A44105FD3E858C1EFF7D219F73E912D8C0A7DDDC1"] = ("EtcLauncher.exe", "2.7.2.2"),
        ["0540B049A8DF3FD284DAE15123E616A6015001C0C0EDE3AF10BBF7862D793098"] = ("EtcLauncher.exe", "2.7.2.4"),
        ["79F0995BEB7EFBE60F5DC942BD71E76D3BA21F46EE267ABB96D0ABF9FEBBBFE9"] = ("EtcLauncher.exe", "2.7.2.0"),
        ["004324E030644079B3BED15827978DAD9CFC8F7AEB804164DB6D64AC5B1101C6"] = ("EtcAgentUpdater.exe", "1.1.9.5"),
        ["04D12038300E9728A6FFC8A991A971854DAA98EBCD0306CA46E677C51EC7A65A"] = ("EtcAgentUpdater.exe", "1.1.9.6"),
        ["145245BB063821922F11E7276E0BED926AB56A52E098815B6616B8A1AB6D7E76"] = ("EtcAgentUpdater.exe", "1.1.9.7"),
        ["E508DB53E65B42E64E90201A469BDEE03CEC11059AC69C3EED3C358F3E368A85"] = ("EtcAgentUpdater.exe", "1.1.9.8"),
        ["7F82D7DE3133DE73A5998CB4C7E57CFB4242F9E5778ACF684710C92443EE28A6"] = ("EtcAgentUpdater.exe", "1.1.9.9"),
        ["57406405F35DE9E7F01AA19BA1DE293C0A059E48A7C400179CB239CE9ADF2840"] = ("EtcAgentUpdater.exe", "1.2.0.1"),
        ["B640C70BD3E3A20B9683AC4DDE3E7635A1BEBAEF294F8D5C6A25673ABDFA39EF"] = ("EtcLauncher 콘솔.lnk", "")
    };

    private readonly CoreInstaller.Manifest currentRelease;
    /// <summary>
    /// Validation happens once here, so a bad manifest fails at construction rather than mid-scan;
    /// null leaves only the built-in tables for approval.
    /// </summary>
    public WindowsLocalRecoveryHost(CoreInstaller.Manifest verifiedRelease = null) { currentRelease = Validated(verifiedRelease); }
    private static CoreInstaller.Manifest Validated(CoreInstaller.Manifest value)
    { if (value != null) CoreInstaller.Validate(value); return value; }
    /// <summary>
    /// All three counters are reset at the start of each Processes call, so they describe only the
    /// most recent scan.
    /// </summary>
    internal int LastScanned { get; private set; }
    internal int LastProtectedSkipped { get; private set; }
    internal int LastUnresolved { get; private set; }

    /// <summary>
    /// The administrator check runs first, so a non-elevated run fails before the receipt is passed
    /// to CoreTransferSession.VerifyLocalRecoveryRecipient.
    /// </summary>
    public void Authority(AgentUpdateReceipt receipt)
    { if (!SilentCoreInstall.IsAdministrator()) throw new UnauthorizedAccessException("관리자 권한으로 복구 검토를 실행하세요."); CoreTransferSession.VerifyLocalRecoveryRecipient(receipt, null); }

    /// <summary>
    /// Shortcuts have no version resource and get "", which is the version stored for the .lnk
    /// table entry; a missing FileVersion also yields "".
    /// </summary>
    public string Version(string path) => path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? "" : FileVersionInfo.GetVersionInfo(path).FileVersion ?? "";
    public bool Approved(string name, string hash, string version)
    {
        // The release manifest is checked first; a table hit counts only if name and version agree
        // as well.
        if (CurrentReleaseMatches(name, hash, version)) return true;
        // Example: a hash listed for EtcLauncher.exe but presented as EtcAgent.exe fails the table
        // check and then passes only if AgentTransitionPlanner.KnownImages maps that hash to
        // exactly this version; any other name returns false on a miss.
        if (!Images.TryGetValue(hash, out var image) || !image.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || image.Version != version)
            return name.Equals("EtcAgent.exe", StringComparison.OrdinalIgnoreCase)
                && AgentTransitionPlanner.KnownImages.TryGetValue(hash, out var wrapper) && wrapper == version;
        return true;
    }

    private bool CurrentReleaseMatches(string name, string hash, string version)
    {
        if (currentRelease == null) return false;
        // SingleOrDefault throws if the manifest lists the same name twice, ignoring case.
        var item = currentRelease.Files.SingleOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Names other than the three executables expect an empty version, so they match only a
        // manifest entry checked with "".
        var expectedVersion = name.Equals("EtcAgent.exe", StringComparison.OrdinalIgnoreCase) ? currentRelease.Version
            : name.Equals("EtcLauncher.exe", StringComparison.OrdinalIgnoreCase) ? currentRelease.LauncherVersion
            : name.Equals("EtcAgentUpdater.exe", StringComparison.OrdinalIgnoreCase) ? currentRelease.UpdaterVersion
            : "";
        return item != null && item.Sha256.Equals(hash, StringComparison.OrdinalIgnoreCase) && version == expectedVersion;
    }

    /// <summary>
    /// Mirrors the Toolhelp PROCESSENTRY32W layout field for field; Size must hold the marshaled
    /// size before every First/Next call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        internal uint Size, Usage, Id; internal nuint Heap; internal uint Module, Threads, ParentId; internal int Priority;
        internal uint Flags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] internal string Image;
    }
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(SafeFileHandle snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(SafeFileHandle snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessInformation(SafeProcessHandle process, int informationClass, out uint level, int size);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, uint flags, StringBuilder name, ref int size);

    public RecoveryProcess[] Processes(AgentUpdateReceipt receipt)
    {
        var result = new List<RecoveryProcess>();
        LastScanned = LastProtectedSkipped = LastUnresolved = 0;
        // Taken once before enumeration and consulted only when a process lookup fails.
        var kernelEntries = KernelProcessSnapshot();
        foreach (var process in Process.GetProcesses())
        using (process)
        {
            // PIDs 0 and 4 are the Windows idle and System processes, and the updater never
            // reviews itself.
            if (process.Id is 0 or 4 || process.Id == Environment.ProcessId) continue;
            ++LastScanned;
            string path = null;
            try
            {
                // Checking exit first keeps a process that just ended from being counted as
                // unresolved.
                if (DefinitelyExited(process)) continue;
                path = ProcessPath(process.Id);
                // UTC start ticks pair with the PID as the identity compared against the receipt
                // and rechecked in Stop.
                long ticks = process.StartTime.ToUniversalTime().Ticks;
                var version = FileVersionInfo.GetVersionInfo(path);
                // The hash is passed as a delegate so only processes found to be related have
                // their executable read.
                var item = ReviewProcessIdentity(receipt, process.Id, ticks, path, process.ProcessName,
                    version.OriginalFilename ?? "", () => CoreLocalRecovery.FileHash(path), Approved, version.FileVersion ?? "");
                if (item != null) result.Add(item);
            }
            // Error 5 is access denial, but ArgumentException also represents the normal benign
            // race for legacy processes whose HasExited getter races disposal. Only the positive
            // exited state may be ignored; an unknown exception must not bypass protected review.
            catch (InvalidOperationException) when (DefinitelyExited(process)) { continue; }
            catch (Exception exception)
            {
                if (DefinitelyExited(process)) continue;
                // A failure on an unrelated protected or kernel process is tolerated; any other
                // failure stops the whole scan with an IOException.
                if (UnrelatedProtectedProcess(process, receipt, path, kernelEntries.Contains(process.Id))) { ++LastProtectedSkipped; continue; }
                ++LastUnresolved;
                throw new IOException($"프로세스 PID {process.Id}의 경로·시작 시각 확인이 미완료입니다. 관리자 권한으로 다시 실행하고 자세히 보기에서 해당 실행본을 확인하세요.", exception);
            }
        }
        // Sorting by PID gives a stable order independent of enumeration order.
        return result.OrderBy(x => x.Id).ToArray();
    }
    /// <summary>
    /// ArgumentException counts as exited; any other exception, such as access denial, returns
    /// false so the caller keeps treating the process as live.
    /// </summary>
    private static bool DefinitelyExited(Process process)
    {
        try { return process.HasExited; }
        catch (ArgumentException) { return true; }
        catch { return false; }
    }

    // Handle/access failure may be skipped only when the live row is unrelated; recorded,
    // same-family, same-directory, or generic lookup failures remain unresolved.
    internal static bool MayIgnoreProtectedLookupFailure(bool recordedPid, bool familyName, bool relatedPath,
        bool nativeProtected, bool kernelWithoutImage)
        => !recordedPid && !familyName && !relatedPath && (nativeProtected || kernelWithoutImage);

    private static bool UnrelatedProtectedProcess(Process process, AgentUpdateReceipt receipt, string path, bool nativeKernelEntry)
    {
        try
        {
            // Receipt PIDs of zero or less mean the role was not recorded and never match.
            bool recordedPid = new[] { receipt.OriginalPid, receipt.UpdaterPid, receipt.ReporterPid }.Any(id => id > 0 && id == process.Id);
            bool familyName = new[] { "ETCAgent", "ETCAgentUpdater", "ETCAgentAutoInstall", "ETCLauncher" }
                .Any(name => process.ProcessName.StartsWith(name, StringComparison.OrdinalIgnoreCase));
            bool relatedPath = path != null && new[] { receipt.OriginalPath, receipt.CanonicalPath, receipt.UpdaterPath,
                receipt.ReporterPath, Path.Combine(receipt.EtcRoot, "EtcLauncher.exe") }.Contains(path, StringComparer.OrdinalIgnoreCase);
            // Related processes are rejected before any native call, so they can never be skipped
            // however the lookup failed.
            if (recordedPid || familyName || relatedPath) return false;
            using var handle = OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, process.Id);
            // An invalid handle leaves nativeProtected false, so access denial alone never
            // qualifies.
            bool nativeProtected = !handle.IsInvalid && GetProcessInformation(handle, 7 /* ProcessProtectionLevelInfo */,
                out var level, 4) && level <= 8;
            // Windows deliberately hides some device/kernel entries even from administrators.
            // This narrow exception requires a Toolhelp entry parented by PID 4 with a known
            // system image name, running in session 0; generic access denial, family names,
            // executable paths, or recorded receipt PIDs remain unresolved instead of being treated as safe.
            bool kernelWithoutImage = nativeKernelEntry && process.SessionId == 0;
            return MayIgnoreProtectedLookupFailure(recordedPid, familyName, relatedPath, nativeProtected, kernelWithoutImage);
        }
        catch { return false; }
    }
    /// <summary>
    /// Collects PIDs of the few named system processes whose parent is PID 4; an invalid snapshot
    /// or an empty first read yields an empty set.
    /// </summary>
    private static HashSet<int> KernelProcessSnapshot()
    {
        var result = new HashSet<int>();
        using var snapshot = CreateToolhelp32Snapshot(0x2 /* TH32CS_SNAPPROCESS */, 0);
        if (snapshot.IsInvalid) return result;
        var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
        if (!Process32FirstW(snapshot, ref entry)) return result;
        do
        {
            if (entry.ParentId == 4 && new[] { "Registry", "Memory Compression", "MemoryCompression", "MemCompression",
                "Secure System" }.Contains(entry.Image, StringComparer.OrdinalIgnoreCase)) result.Add((int)entry.Id);
            // Size is reset before each Process32NextW call because the API requires it on every
            // entry.
            entry.Size = (uint)Marshal.SizeOf<ProcessEntry>();
        } while (Process32NextW(snapshot, ref entry));
        return result;
    }

    /// <summary>
    /// A process counts as related if its path is one of the receipt paths, its process name starts
    /// with a family name, or its embedded original file name equals one. Unrelated processes
    /// return null and are never hashed.
    /// </summary>
    internal static RecoveryProcess ReviewProcessIdentity(AgentUpdateReceipt receipt, int id, long ticks, string path,
        string processName, string originalName, Func<string> readHash, Func<string, string, string, bool> approved, string version)
    {
        var allowed = new[] { receipt.OriginalPath, receipt.CanonicalPath, receipt.UpdaterPath, receipt.ReporterPath,
            Path.Combine(receipt.EtcRoot, "EtcLauncher.exe") }.Where(x => x != null).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string[] families = ["ETCAgent", "ETCAgentUpdater", "ETCAgentAutoInstall", "ETCLauncher"];
        bool related = allowed.Contains(path)
            || families.Any(n => processName.StartsWith(n, StringComparison.OrdinalIgnoreCase) || Path.GetFileNameWithoutExtension(originalName).Equals(n, StringComparison.OrdinalIgnoreCase));
        string hash = null;
        // Only receipt roles whose recorded PID equals this process are examined.
        foreach (var expected in new[] { (receipt.OriginalPid, receipt.OriginalStartTicks, receipt.OriginalPath, receipt.OriginalSha256),
            (receipt.UpdaterPid, receipt.UpdaterStartTicks, receipt.UpdaterPath, receipt.UpdaterSha256),
            (receipt.ReporterPid, receipt.ReporterStartTicks, receipt.ReporterPath, receipt.ReporterSha256) }
            .Where(x => x.Item1 > 0 && x.Item1 == id))
        {
            // Differing nonzero ticks mean the PID was reused, so that record is ignored. Example:
            // UpdaterPid 1200 with ticks T and a live process 1200 started at another time is
            // judged only by path and name.
            if (expected.Item2 == 0 || expected.Item2 == ticks)
            {
                related = true;
                // A matching PID with unrecorded ticks, a different path, a missing hash, or a
                // different hash all throw. The hash is read at most once through ??=.
                if (expected.Item2 == 0 || !string.Equals(expected.Item3, path, StringComparison.OrdinalIgnoreCase) || expected.Item4 == null ||
                    !string.Equals(hash ??= readHash(), expected.Item4, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("기록된 프로세스 신원·실행 파일이 일치하지 않습니다. 종료하지 않고 재검토합니다.");
            }
        }
        if (!related) return null;
        // Only related processes reach LocalUpdateRetirement.SafePath.
        LocalUpdateRetirement.SafePath(path);
        hash ??= readHash();
        // CanStop needs both a receipt path and a hash and version approved under one of the three
        // executable names; a family-named process elsewhere is reported but cannot be stopped.
        return new RecoveryProcess(id, ticks, path, hash,
            allowed.Contains(path) && new[] { "EtcAgent.exe", "EtcLauncher.exe", "EtcAgentUpdater.exe" }
                .Any(name => approved(name, hash, version)));
    }
    /// <summary>
    /// The size argument goes in as buffer capacity and comes back as the path length. Any failure
    /// throws Win32Exception with the last error, which Processes then handles as a lookup failure.
    /// </summary>
    private static string ProcessPath(int pid)
    {
        using var handle = OpenProcess(0x1000, false, pid);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        var value = new StringBuilder(32768);
        int size = value.Capacity;
        if (!QueryFullProcessImageNameW(handle, 0, value, ref size)) throw new Win32Exception(Marshal.GetLastWin32Error());
        return value.ToString();
    }
    public void Stop(RecoveryProcess expected)
    {
        // Processes reviewed as not stoppable are refused before any lookup.
        if (!expected.CanStop) throw new IOException("검증되지 않은 실행본은 종료하지 않습니다.");
        Process process;
        // ArgumentException from GetProcessById means the PID no longer exists, so there is
        // nothing to stop.
        try { process = Process.GetProcessById(expected.Id); } catch (ArgumentException) { return; }
        using (process)
        {
            if (process.HasExited) return;
            // Start time, path and file hash are all re-read so a reused PID or a replaced
            // executable since review is never killed.
            if (process.StartTime.ToUniversalTime().Ticks != expected.StartTicks || !string.Equals(ProcessPath(process.Id), expected.Path, StringComparison.OrdinalIgnoreCase)
                || CoreLocalRecovery.FileHash(expected.Path) != expected.Sha256)
                throw new IOException("종료 확인 후 프로세스 신원이 변경되었습니다. 다시 검토하세요.");
            process.Kill();
            // Waits up to 10 seconds; a process still running afterwards is reported rather than
            // assumed stopped.
            if (!process.WaitForExit(10000)) throw new IOException("기존 작업 종료가 미확정입니다. 잠시 후 다시 검토하세요.");
        }
    }
    /// <summary>
    /// The caller owns the returned gate and keeps the lease by not disposing it. If another holder
    /// already owns the global name, the gate is disposed here and the call throws.
    /// </summary>
    public IDisposable ServerLease()
    {
        var gate = ServerInstanceGate.Acquire(@"Global\TorvaRix.ETCAgent.Server");
        if (gate.Owned) return gate;
        gate.Dispose(); throw new IOException("기존 서버 작업이 아직 실행 중입니다. 종료 상태를 다시 검토하세요.");
    }
    public void Protect(string directory) => AgentUpdateReceipts.ProtectDirectory(directory);
}
