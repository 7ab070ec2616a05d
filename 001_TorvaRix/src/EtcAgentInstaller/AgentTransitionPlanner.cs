/*
 * Chooses one install path for the Agent from a snapshot of the machine (AgentMachineState) and a
 * target payload stream. Plan runs a fixed sequence of refusals over paths, the payload hash,
 * images, processes, the startup task, Run entries and the firewall rule, throwing IOException on
 * the first unclear state. If nothing fails it returns an AgentTransitionPlan in Fresh, Update,
 * Migrate or AlreadyCurrent mode. DataRoot works out which ETC data folder an existing Agent
 * directory serves. StartupCommand splits a command line into executable and argument, and both
 * ProcessRole and the Run-entry check in Plan depend on it.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using TorvaRix.EtcEngine;
namespace TorvaRix.EtcAgentInstaller;
/// <summary>기존 설치의 사전 검증으로 데이터 손실 없는 단일 설치 경로를 선택 — Select a data-safe installation path from existing-state preflight.</summary>
public static class AgentTransitionPlanner
{
    /// <summary>ETC가 출시한 것으로 확인된 Agent 바이너리별 버전 — Release-verified Agent digest to version map.</summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, string> KnownImages => new ReadOnlyDictionary<string, string>(new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
        ["F4F2856E2829A208B1F6677F9EF7B97721C77A0C2D922603D8A7123284B7CA58"] = "2.6.5.5",
        ["7D6F114111B4EABDBC2D135BF201AB20742043F1030759A808494B5182FF3E94"] = "2.6.5.5",
        ["9DF8E68C76BC3A2A2989269908F957023CDA77B09E55676A0762C728DFF07686"] = "2.6.5.6",
        ["670E03ADC32A72323861F06480EA5633B67E3C3A30A73095C308123FEBC81270"] = "2.6.5.7",
        ["9016809605C693DB84F631E5C704BD502F87F0AA93B49874D080154FF0FD55DA"] = "2.6.5.8", ["1558247C4161D6D263A6E29F3B83A33D2E3A96AAE6DDD21648A246EAE38D3034"] = "2.6.6.1",
        ["CEB57827EE35902FDBE7A43B6B1286F22FE695C533DD48C3CF00B63398B6318E"] = "2.6.6.2", ["F0E3DABC3EACC34D17061417733804E3B8937ABCA80AB65EC6F7AD9AF4E8A62B"] = "2.6.6.3",
        ["2902951A845958EFD5F8EA667EC91933AC4CDD0FB0B4B2667505A576895698EE"] = "2.6.6.4", ["0346605B077059CD7BADFA3F0E6B7E97178F95F4D1AF2739AA3A7223B96B28E6"] = "2.6.6.5",
        ["A2F2E8616A42A215EA59D7F56C020E6BC7898EFD7DE7E7DA7A847F318D277574"] = "2.6.6.6", ["58FE1F6245A823F639F3C42050A998277B1A98ED583F4E976271BB956AE36BF2"] = "2.6.6.8",
        ["E907F6326CAB705A5F28A42C25D9162DC6DEE4952B24CC2A63A257CBB775A3EE"] = "2.6.6.9", [InstallPlanner.AgentSha256] = InstallPlanner.AgentVersion,
    });
    /// <summary>
    /// Ordinal, case-insensitive comparison with no path normalisation. "D:\X" and "D:\X\"
    /// therefore count as different.
    /// </summary>
    public static bool Same(string a, string b) => string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only these exact paths, together with the canonical directory, fall back to G:\ETC in
    /// DataRoot when they have no marker file.
    /// </summary>
    public static readonly string[] PreviousDirectories = { @"D:\SysLink\ETCAgent", @"D:\Etc\SysLink", @"D:\Etc\SysLink\ETCAgent", @"D:\Etc\SysLink\TorvaRix" };
    /// <summary>
    /// Resolution order: the marker file's content wins. Next, a folder named Controller maps to
    /// its parent, for example D:\ETC\Controller gives D:\ETC. Next, the canonical or historical
    /// directories map to G:\ETC. Any other directory is its own data root.
    /// </summary>
    public static string DataRoot(string directory, string canonicalDirectory)
    {
        directory = InstallPlanner.SafePath(directory, "기존 Agent 폴더");
        var marker = System.IO.Path.Combine(directory, AgentInstallation.RootMarker);
        // Both the marker path and its trimmed content go through SafePath before the content is
        // returned.
        if (System.IO.File.Exists(marker)) { InstallPlanner.SafePath(marker, "기존 데이터 경로 표식 파일"); return InstallPlanner.SafePath(System.IO.File.ReadAllText(marker).Trim(), "기존 데이터 경로 표식 내용"); }
        var info = new System.IO.DirectoryInfo(directory);
        if (info.Name.Equals("Controller", System.StringComparison.OrdinalIgnoreCase) && info.Parent is not null) return InstallPlanner.SafePath(info.Parent.FullName);
        // The canonical directory and the exact historical standalone parents
        // use the historical ETC data location.
        if (Same(directory, canonicalDirectory) || System.Linq.Enumerable.Any(PreviousDirectories, x => Same(x, directory))) return @"G:\ETC";
        return directory;
    }
    /// <summary>
    /// knownImages and expectedHash override the built-in digest map and target hash.
    /// executableOnly relaxes the version and digest checks on existing images, but adds the
    /// stricter single-image conditions further down.
    /// </summary>
    public static AgentTransitionPlan Plan(string dataRoot, string canonicalDirectory, AgentMachineState state, System.Func<System.IO.Stream> payload, System.Collections.Generic.IReadOnlyDictionary<string, string> knownImages = null, string expectedHash = null, bool executableOnly = false)
    {
        var data = InstallPlanner.SafePath(dataRoot, "ETC 데이터 폴더");
        var directory = InstallPlanner.SafePath(canonicalDirectory, "Agent 설치 폴더");
        // The drive of the install directory must already exist.
        if (!System.IO.Directory.Exists(System.IO.Path.GetPathRoot(directory))) throw new System.IO.IOException("기본 Agent 설치 드라이브를 확인하세요.");
        var protectedFolders = new[] { System.Environment.SpecialFolder.Windows, System.Environment.SpecialFolder.ProgramFiles, System.Environment.SpecialFolder.ProgramFilesX86, System.Environment.SpecialFolder.CommonApplicationData };
        foreach (var special in protectedFolders)
        {
            var folder = System.Environment.GetFolderPath(special);
            // The separator is appended before the prefix test so that C:\Windows2 is not read as
            // lying inside C:\Windows. Data equal to or under Windows, Program Files (both) or
            // ProgramData is refused.
            if (!string.IsNullOrEmpty(folder) && (Same(data, folder) || data.StartsWith(System.IO.Path.TrimEndingDirectorySeparator(folder) + System.IO.Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase))) throw new System.IO.IOException("보호된 시스템 폴더를 ETC 데이터 경로로 사용할 수 없습니다.");
        }
        var expected = expectedHash ?? InstallPlanner.AgentSha256;
        // The payload stream is disposed after hashing. The comparison uses != and is therefore
        // exact and case-sensitive, unlike Same.
        using (var image = payload()) if (InstallPlanner.Hash(image) != expected) throw new System.IO.IOException("목표 Agent 파일 해시가 다릅니다.");
        if (state.HasPendingHandoff) throw new System.IO.IOException("진행 중·미확정 업데이트 인계가 있습니다. 기존 작업을 정리한 뒤 확인하세요.");
        // This applies only when the data folder exists. It refuses data and install directories
        // that are equal or nested in either direction.
        if (System.IO.Directory.Exists(data) && (Same(data, directory) || directory.StartsWith(data + System.IO.Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase) || data.StartsWith(directory + System.IO.Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase))) throw new System.IO.IOException("데이터 폴더와 기본 Agent 설치 위치를 확인하세요.");
        var images = knownImages ?? KnownImages;
        var target = System.IO.Path.Combine(directory, "ETCAgent.exe");
        var marker = System.IO.Path.Combine(directory, AgentInstallation.RootMarker);
        // A pre-existing directory at either retained-file location means a third,
        // possibly user-created contract. Refuse before any content operations.
        if (System.IO.Directory.Exists(marker) || System.IO.Directory.Exists(target)) throw new System.IO.IOException("대상 파일 위치에 다른 폴더가 있습니다.");
        // If no inventoried image sits at the canonical executable path, an existing canonical
        // folder may only hold what HasOnlySafeRetainedAgentLogs accepts.
        if (!System.Linq.Enumerable.Any(state.Images, x => Same(x.Path, target)) && System.IO.Directory.Exists(directory) && !InstallPlanner.HasOnlySafeRetainedAgentLogs(directory)) throw new System.IO.IOException("기본 설치 폴더의 기존 내용을 임의로 사용하지 않습니다.");
        // Because the marker exists, DataRoot returns its content, and that must equal the
        // requested data root.
        if (System.IO.File.Exists(marker) && !Same(DataRoot(directory, directory), data)) throw new System.IO.IOException("기본 설치 위치가 다른 ETC 데이터에 연결되어 있습니다.");
        foreach (var image in state.Images)
        {
            InstallPlanner.SafePath(image.Path);
            // A parseable existing version above AgentVersion is refused. An unparseable version
            // is refused unless executableOnly is set.
            if ((!System.Version.TryParse(image.Version, out var existing) && !executableOnly) || (existing is not null && existing > System.Version.Parse(InstallPlanner.AgentVersion))) throw new System.IO.IOException("기존 Agent보다 낮은 버전으로 교체하지 않습니다.");
            // In normal mode the digest must appear in the map with exactly the same version
            // string. In every mode the image's data root must equal the requested one.
            if ((!executableOnly && (!images.TryGetValue(image.Sha256, out var releaseVersion) || releaseVersion != image.Version)) || !Same(image.DataRoot, data)) throw new System.IO.IOException("기존 파일·버전·ETC 데이터 소유권을 확인하지 못했습니다.");
        }
        // An explicit executable-only update is valid from historical Agent
        // versions. Still require the exact canonical file, enrollment marker,
        // and stopped/consistent process and task state by allowing it only
        // for one canonical image and the inventory matching that condition.
        if (executableOnly && (state.Images.Count != 1 || !Same(state.Images[0].Path, target) || !System.IO.File.Exists(marker) || (state.Processes.Count > 0 && state.Task is null))) throw new System.IO.IOException("실행파일 전용 교체는 기존 canonical Agent·데이터 표식·소유 시작 작업이 필요합니다.");
        // If processes are present but none is a server, only a tray is running, and it is left
        // alone.
        if (executableOnly && !state.Processes.Any(p => p.Role == "server") && state.Processes.Any()) throw new System.IO.IOException("트레이만 실행되고 서버가 정지된 상태는 임의 기동하지 않습니다. 기존 수동 정지 의도를 확인하세요.");
        // Images listed in CertifiedArchives are ignored. At most one active image may remain, and
        // it becomes current, or null if none remains.
        var active = state.Images.Where(x => !state.CertifiedArchives.Any(p => Same(p, x.Path))).ToArray();
        if (active.Length > 1) throw new System.IO.IOException("설치 후보가 여러 개입니다. 임의로 이전하거나 종료하지 않습니다.");
        var current = active.SingleOrDefault();
        // Every process must run from the current image path, have a positive Id and StartTicks,
        // and have role server or tray. Any process at all is refused when there is no current
        // image.
        foreach (var process in state.Processes)
            if (current is null || !Same(process.Path, current.Path) || process.Id <= 0 || process.StartTicks <= 0 ||
                process.Role is not ("server" or "tray"))
                throw new System.IO.IOException("다른 경로·알 수 없는 Agent 프로세스를 종료하지 않습니다.");
        // At most one server and one tray are allowed. The tray must belong to the operator's SID
        // and session.
        if (state.Processes.Count(x => x.Role == "server") > 1 || (state.Processes.Count(x => x.Role == "tray") > 1 || state.Processes.Where(x => x.Role == "tray").Any(x => x.UserSid != state.OperatorSid || x.SessionId != state.OperatorSession)))
            throw new System.IO.IOException("다중 실행·다른 사용자 세션의 소유권이 불명확합니다.");
        // The task must launch the current image. A disabled task is accepted only for
        // executable-only updates with no running processes. A running task requires a server
        // process.
        if (state.Task is not null && (current is null || !Same(state.Task.Executable, current.Path) || (!state.Task.Enabled && (!executableOnly || state.Processes.Count > 0)) || (state.Task.Running && !state.Processes.Any(x => x.Role == "server")))) throw new System.IO.IOException("기존 자동 시작 작업의 실행 경로·상태가 일치하지 않습니다.");
        // Both Run forms are allowed; any foreign command is refused.
        foreach (var run in state.Runs.Where(x => x.Value is not null))
        {
            if (current is null) throw new System.IO.IOException("기존 트레이 자동 시작 등록을 확인하지 못했습니다.");
            // Only Run kinds 1 and 2 with the exact argument "--tray" pass. A null-valued Run
            // entry is skipped by the filter above.
            var (executable, argument) = StartupCommand(run.Value);
            if (!Same(executable, current.Path) || argument != "--tray" || run.Kind is not (1 or 2)) throw new System.IO.IOException("기존 트레이 자동 시작 등록을 확인하지 못했습니다.");
        }
        // An existing firewall rule must belong to the current image's executable.
        if (state.Firewall is not null && (current is null || !Same(state.Firewall.Application, current.Path))) throw new System.IO.IOException("다른 프로그램의 방화벽 규칙을 변경하지 않습니다.");
        // A SYSTEM-elevated server with no startup task is unowned launch intent. Refuse automatic replace instead of weakening it into a per-user process.
        foreach (var proc in state.Processes.Where(x => x.Role == "server")) if ((proc.UserSid == "S-1-5-18" ? state.Task is null : (proc.UserSid != state.OperatorSid || proc.SessionId != state.OperatorSession))) throw new System.IO.IOException("기존 프로세스의 원래 실행 권한을 복구할 수 없습니다.");
        if (state.HasPendingBootstrap) throw new System.IO.IOException("기존 중앙 등록 승인이 진행 중입니다. 원 Agent에서 같은 요청의 등록 완료를 확인한 뒤 설치 전환을 다시 시도하세요. 대기 인증을 초기화하지 않았습니다.");
        // No current Agent image means a fresh installation.
        if (current is null) { InstallPlanner.Preflight(data, directory, payload, expected, state.Task is not null || state.Runs.Any(x => x.Value is not null) || state.Processes.Count > 0, true); return new AgentTransitionPlan(AgentInstallMode.Fresh, data, directory, System.IO.Path.Combine(directory, "ETCAgent.exe"), System.IO.Path.Combine(directory, AgentInstallation.RootMarker), null, state, expected); }
        // Ordinary replaceable Agent transitions require a real binding, otherwise
        // credentials could be overwritten during an unknown state.
        if (!state.HasCredentialBinding) throw new System.IO.IOException("기존 매장 등록 또는 등록 대기 상태를 보존할 근거가 없습니다. 초기화하지 않고 중단합니다.");
        // The current image at the canonical path means an in-place update. Anywhere else means
        // moving it.
        var mode = Same(current.Path, target) ? AgentInstallMode.Update : AgentInstallMode.Migrate;
        // An update becomes AlreadyCurrent only when the digest equals the target exactly,
        // CanonicalReady holds, a task exists and an HKLM Run value is present.
        if (mode == AgentInstallMode.Update && current.Sha256 == expected && state.CanonicalReady && state.Task is not null && (state.Runs.Any(x => x.Hive == "HKLM" && x.Value is not null))) mode = AgentInstallMode.AlreadyCurrent;
        // ExecutableOnly is carried only on these three modes; the Fresh plan above does not set
        // it.
        return new AgentTransitionPlan(mode, data, directory, target, marker, current, state, expected) { ExecutableOnly = executableOnly };
    }
    /// <summary>
    /// Classifies a running Agent by its command line, whose executable must equal the given path.
    /// An empty argument counts as a server only for D:\SYSLINK\TorvaRix\ETCAgent\ETCAgent.exe. Any
    /// other argument throws.
    /// </summary>
    public static string ProcessRole(string path, string commandLine)
    {
        var (executable, argument) = StartupCommand(commandLine, "기존 Agent 프로세스 명령의 실행 경로");
        if (!Same(path, executable)) throw new System.IO.IOException("프로세스 실행 경로가 일치하지 않습니다.");
        if (argument == "--server") return "server";
        if (argument == "--tray") return "tray";
        // Only the canonical executable may start the server without an argument.
        if (argument.Length == 0 && Same(path, System.IO.Path.Combine(AgentInstallation.DirectoryPath, "ETCAgent.exe"))) return "server";
        throw new System.IO.IOException("알 수 없는 Agent 실행 모드가 있습니다.");
    }
    /// <summary>
    /// Environment variables are expanded first. A quoted value such as "\"C:\A B\ETCAgent.exe\"
    /// --tray" yields C:\A B\ETCAgent.exe and --tray. An unquoted value is split at its first
    /// space.
    /// </summary>
    public static (string Executable, string Argument) StartupCommand(string value, string context = "시작 등록 실행 경로")
    {
        value = System.Environment.ExpandEnvironmentVariables(value).Trim();
        string executable, argument;
        // A leading quote with no closing quote is refused.
        if (value.StartsWith('"')) { var second = value.IndexOf('"', 1); if (second < 0) throw new System.IO.IOException("시작 등록 인수가 잘못되었습니다.");
            executable = value[1..second]; argument = value[(second + 1)..].Trim(); }
        else { var space = value.IndexOf(' '); executable = space < 0 ? value : value[..space]; argument = space < 0 ? "" : value[(space + 1)..].Trim(); }
        return (InstallPlanner.SafePath(executable, context), argument);
    }
}
