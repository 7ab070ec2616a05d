/*
 * Checks and performs a first-time install of one agent executable into its own folder, kept apart
 * from a separate data folder. Preflight normalizes both paths through SafePath, keeps them
 * disjoint and out of Windows and program folders, checks the payload's SHA-256, and refuses any
 * earlier agent, marker or non-empty target folder. WriteFiles runs Preflight again, writes the
 * executable with create-new semantics, verifies it, and only then writes etc-root.txt containing
 * the data root. ValidateStaged later rechecks both files. The expected version and hash are
 * shared static state that the static constructor can replace from assembly metadata.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace TorvaRix.EtcAgentInstaller;

/// <summary>
/// DataRoot and AgentDirectory are full, trimmed paths from SafePath; Target and Marker lie inside
/// AgentDirectory; Sha256 is the hex hash both files are checked against.
/// </summary>
public sealed record InstallPlan(
    string DataRoot,
    string AgentDirectory,
    string Target,
    string Marker,
    string Sha256);

public static class InstallPlanner
{
    public const string CanonicalDirectory = """D:\ELVATRO\TorvaRix\ETCAgent""";
    public static string AgentVersion { get; private set; } = "2.6.5.9";
    public static string AgentSha256 { get; private set; } = "79AAE53CF96B0D3C580E20B9333D724125FF1071D00C847DB4AFCF6C4938E492";
    // A program built with programs/ReleaseAgent.targets carries this release's ETCAgent.exe version and SHA-256 as
    // assembly metadata: the setup's payload and the installed image the updater knows.
    static InstallPlanner()
    {
        var built = typeof(InstallPlanner).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToDictionary(x => x.Key, x => x.Value);
        // Only when the AgentSha256 metadata entry exists are both values replaced; otherwise the
        // defaults above stay in force.
        if (built.TryGetValue("AgentSha256", out var sha)) BindVerifiedTestPayload(built["AgentVersion"], sha);
    }

    /// <summary>
    /// Field order matches the structure GetFileInformationByHandle fills; of these fields only
    /// Links is read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct RetainedLogInfo
    {
        public uint Attributes;
        public FILETIME Created;
        public FILETIME Accessed;
        public FILETIME Written;
        public uint Volume;
        public uint SizeHigh;
        public uint SizeLow;
        public uint Links;
        public uint IndexHigh;
        public uint IndexLow;
    }
    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    internal static extern bool GetRetainedLogInformation(SafeFileHandle handle, out RetainedLogInfo info);

    /// <summary>
    /// Only the HResult is compared, so an exception of any type carrying that code counts.
    /// </summary>
    internal static bool IsMissingScheduledTask(Exception error)
        => error.HResult == unchecked((int)0x80070002);

    internal static void BindVerifiedTestPayload(string version, string sha256)
    {
        AgentVersion = version;
        AgentSha256 = sha256;
    }

    /// <summary>
    /// Convert.ToHexString yields 64 uppercase hex characters, and comparisons with it below are
    /// ordinal, so expected hashes must also be uppercase.
    /// </summary>
    public static string Hash(Stream stream)
        => Convert.ToHexString(SHA256.HashData(stream));

    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Hash(stream);
    }

    /// <summary>
    /// Only an IOException is wrapped, with the context prefixed and the original kept as inner
    /// exception; other exceptions pass unchanged.
    /// </summary>
    public static string SafePath(string path, string? context = null)
    {
        try { return SafePathCore(path); }
        catch (IOException error) when (context is not null)
        {
            throw new IOException(context + " · " + error.Message, error);
        }
    }

    private static string SafePathCore(string path)
    {
        // Catches a Won sign or fullwidth Won sign typed where the backslash belongs, e.g.
        // "D:₩ETC", and reports its code point.
        if (path is [_, ':', var separator, ..] && separator is '\u20A9' or '\uFFE6')
            throw new IOException($"드라이브 뒤 문자가 백슬래시가 아닙니다. 폴더 선택으로 경로를 지정해 주세요. (문자 U+{(int)separator:X4})");
        // Examples refused: "C:relative", "\\server\share", or any path holding a quote or line
        // break.
        if (string.IsNullOrWhiteSpace(path)
            || !Path.IsPathFullyQualified(path) // Rejects rooted-but-relative paths like C:relative.
            || path.StartsWith(@"\\", StringComparison.Ordinal)
            || path.IndexOfAny(['"', '\r', '\n']) >= 0)
            throw new IOException("로컬 절대 경로를 지정해 주세요.");
        // Made full twice: under Mono's MONO_IOMAP a relative path (D:\ELVATRO\… here) keeps its backslashes until it
        // is made full again, as every later GetFullPath of it does.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetFullPath(path)));
        // Input such as "D:\" or "D:\." resolves to the drive root itself and is refused.
        if (full.Equals(Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full)!), StringComparison.OrdinalIgnoreCase))
            throw new IOException("드라이브 전체를 대상으로 지정할 수 없습니다.");
        // Walks from the path up to the root, e.g. D:\ELVATRO\TorvaRix\ETCAgent checks ETCAgent,
        // TorvaRix, ELVATRO and D:\; GetDirectoryName of the root returns null and ends the loop.
        // Parts that do not exist yet are skipped, so a folder still to be created passes.
        for (string? item = full; item is not null; item = Path.GetDirectoryName(item))
            if ((File.Exists(item) || Directory.Exists(item))
                && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("링크된 경로는 설치 대상으로 사용할 수 없습니다.");
        return full;
    }

    /// <summary>
    /// Returns true for a missing folder, false when any entry has another name, and throws when a
    /// log is a directory, a reparse point, hard-linked, or cannot be checked.
    /// </summary>
    internal static bool HasOnlySafeRetainedAgentLogs(string directory)
    {
        SafePath(directory);
        if (!Directory.Exists(directory)) return true;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in Directory.EnumerateFileSystemEntries(directory))
        {
            var name = Path.GetFileName(item);
            // The name match is exact and ordinal, so "etcagent.log" makes the result false.
            if (name is not ("ETCAgent.log" or "ETCAgent.log.1") || !names.Add(name)) return false;
            SafePath(item);
            if ((File.GetAttributes(item) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("보존 로그가 일반 파일이 아닙니다.");
            if (!OperatingSystem.IsWindows()) throw new IOException("보존 로그의 Windows 파일 소유권을 확인할 수 없습니다.");
            // The share flags allow the open while other handles hold the file for writing or
            // deletion.
            using var stream = new FileStream(
                item, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // A link count other than 1 means the file has hard links elsewhere.
            if (!GetRetainedLogInformation(stream.SafeFileHandle, out var info) || info.Links != 1)
                throw new IOException("연결되거나 소유권이 미확인인 보존 로그는 사용하지 않습니다.");
        }
        return true;
    }

    /// <summary>
    /// The appended separator keeps "D:\Data" from containing "D:\DataX" while still matching
    /// "D:\Data\Sub".
    /// </summary>
    private static bool Contains(string parent, string child)
        => parent.Equals(child, StringComparison.OrdinalIgnoreCase)
           || child.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks run in a fixed order, so a path or hash problem is reported before the blocker flag
    /// and before existing-file checks.
    /// </summary>
    public static InstallPlan Preflight(
        string dataRoot,
        string agentDirectory,
        Func<Stream> payload,
        string expectedHash,
        bool hasBlocker,
        bool allowRetainedAgentLogs = false)
    {
        var data = SafePath(dataRoot, "ETC 데이터 폴더");
        var agent = SafePath(agentDirectory, "Agent 설치 폴더");
        if (Contains(data, agent) || Contains(agent, data))
            throw new IOException("Agent 설치 폴더와 ETC 데이터 폴더를 분리해 주세요.");
        foreach (var special in new[] {
            Environment.SpecialFolder.Windows,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData })
        {
            var protectedPath = Environment.GetFolderPath(special);
            // Only the data folder is checked against these; a folder that resolves to an empty
            // path on this platform is skipped.
            if (!string.IsNullOrEmpty(protectedPath)
                && Contains(Path.TrimEndingDirectorySeparator(protectedPath), data))
                throw new IOException("Windows와 보호된 프로그램 폴더를 ETC 데이터로 사용할 수 없습니다.");
        }
        if (!Directory.Exists(data))
            throw new IOException("선택한 ETC 데이터 폴더를 먼저 만들어 주세요.");
        if (!Directory.Exists(Path.GetPathRoot(agent)!)) throw new IOException("Agent 설치용 D: 드라이브를 확인해 주세요.");
        // payload is invoked once here and its stream disposed after hashing.
        using (var stream = payload()) if (Hash(stream) != expectedHash) throw new IOException("포함된 Agent 파일의 SHA-256이 일치하지 않습니다.");
        if (hasBlocker) throw new IOException("기존 Agent·Updater·시작 작업이 있습니다. 자동 정지하거나 덮어쓰지 않습니다.");
        foreach (var checkoutPath in new[] {
            Path.Combine(data, "ETCAgent.exe"),
            Path.Combine(data, "Controller", "ETCAgent.exe") })
            if (File.Exists(checkoutPath))
                throw new IOException("ETC 폴더에 기존 Agent가 있습니다. 기존 설치를 먼저 확인해 주세요.");
        var target = Path.Combine(agent, "ETCAgent.exe");
        var marker = Path.Combine(agent, "etc-root.txt");
        // The agent folder passes when it is absent or empty, or when retained logs are allowed
        // and it holds only safe retained logs.
        if (File.Exists(agent)
            || File.Exists(target) || File.Exists(marker)
            || (Directory.Exists(agent) && Directory.EnumerateFileSystemEntries(agent).Any()
                && (!allowRetainedAgentLogs || !HasOnlySafeRetainedAgentLogs(agent))))
            throw new IOException("기존 설치 파일·경로 표식·폴더 내용은 보호합니다. 이 도구는 새 서버 전용입니다.");
        return new InstallPlan(data, agent, target, marker, expectedHash);
    }

    /// <summary>
    /// payload is invoked twice, once by Preflight for hashing and once for the copy, so it must
    /// return a fresh stream positioned at the start each time.
    /// </summary>
    public static void WriteFiles(InstallPlan plan, Func<Stream> payload, Func<string, string>? fileHash = null)
    {
        // Recheck the entire target immediately before writing. A name collision
        // from a concurrently copied release must never be overwritten.
        var checkedPlan = Preflight(plan.DataRoot, plan.AgentDirectory, payload, plan.Sha256, false, allowRetainedAgentLogs: true);
        Directory.CreateDirectory(checkedPlan.AgentDirectory);
        // Checked after creation so the new folder itself passes the reparse-point walk before any
        // file goes in.
        SafePath(checkedPlan.AgentDirectory);
        using (var source = payload())
        using (var destination = new FileStream(
            checkedPlan.Target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough))
        {
            source.CopyTo(destination);
            destination.Flush(true);
        }
        // Verify the completed new executable before the marker is created, so
        // a failed read-back leaves no management marker behind.
        if ((fileHash ?? HashFile)(checkedPlan.Target) != checkedPlan.Sha256)
            throw new IOException("복사한 파일의 SHA-256이 다릅니다. 생성한 파일을 보존하고 설치를 중단합니다.");
        SafePath(checkedPlan.AgentDirectory);
        using var marker = new FileStream(
            checkedPlan.Marker, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        // Encoding.UTF8.GetBytes writes no byte-order mark, so the file holds exactly the data
        // root that ValidateStaged compares.
        marker.Write(Encoding.UTF8.GetBytes(checkedPlan.DataRoot));
        marker.Flush(true);
    }

    /// <summary>
    /// Both files are checked again before start; a changed executable or marker text throws
    /// instead of returning.
    /// </summary>
    public static void ValidateStaged(InstallPlan plan)
    {
        SafePath(plan.Target);
        SafePath(plan.Marker);
        if (HashFile(plan.Target) != plan.Sha256 || File.ReadAllText(plan.Marker) != plan.DataRoot)
            throw new IOException("설치 파일 또는 데이터 경로 표식이 변경되어 시작하지 않습니다.");
    }
}
