/*
 * Holds result and transfer records plus a static catalog of known utilities. The catalog maps
 * fixed names to executable paths relative to a root folder. It also builds a default published
 * configuration as JSON, checks whether each utility is installed, reads version info and
 * assembles inventory entries. DefaultExecutionSettings and Inventory both index Executables with
 * every entry of Names, so the two collections must stay in step. ValidateUtility gates the scope
 * that the configuration builder accepts.
 */
using System.Diagnostics;
using System.Text.Json;

namespace TorvaRix.EtcEngine
{
    /// <summary>
    /// Only Server, Success and Message are required; the snapshot, node and connected address
    /// default to null when a caller leaves them out.
    /// </summary>
    public sealed record ServerResult(
        string Server,
        bool Success,
        string Message,
        Snapshot? Snapshot = null,
        ServerNode? Node = null,
        string? ConnectedAddress = null);
    public static class UtilityCatalog
    {
        /// <summary>
        /// Order matters here: Inventory returns entries in this order, and
        /// DefaultExecutionSettings derives each utility's order value from its index in the
        /// selection.
        /// </summary>
        public static readonly string[] Names = [
            "PopUpV2",
            "AudioModeSwitcher",
            "Chrome",
            "LogiGHUB",
            "PotPlayer",
            "DeskTop",
            "BrowserManager",
            "IconArrange",
            "FireChanger"
        ];
        /// <summary>
        /// Lookups ignore case, and every name in Names needs a key here, or the indexer throws
        /// KeyNotFoundException in DefaultExecutionSettings and Inventory.
        /// </summary>
        public static readonly Dictionary<string, string> Executables = new(StringComparer.OrdinalIgnoreCase)
        {
            ["PopUpV2"] = @"PopUpV2\PopUpV2.exe",
            ["AudioModeSwitcher"] = @"AudioModeSwitcher\AudioModeSwitcher.exe",
            ["Chrome"] = @"Chrome\ChromeLauncher.exe",
            ["LogiGHUB"] = @"LogiGHUB\LogiGHUBLauncher.exe",
            ["PotPlayer"] = @"PotPlayer\PotPlayerLauncher.exe"
            ,
            ["DeskTop"] = @"DeskTop\DeskTop.exe",
            ["BrowserManager"] = @"BrowserManager\BrowserManager.exe",
            ["IconArrange"] = @"IconArrange\IconArrange.exe",
            ["FireChanger"] = @"FireChanger\FireChanger.exe"
        };
        /// <summary>
        /// Serializes one anonymous object graph with EngineJson.Options into UTF-8 bytes. It
        /// returns them as Base64 content, together with a hash of those same bytes, under a fixed
        /// Controller-relative path, with 0 as the last argument.
        /// </summary>
        public static SettingFile DefaultExecutionSettings(string scope)
        {
            ValidateUtility(scope);
            // "all" and "Controller" select every utility; any other accepted scope keeps only the
            // case-insensitive match, so "chrome" yields just "Chrome".
            var selected = scope is "all" or "Controller" ? Names : Names.Where(n => n.Equals(scope, StringComparison.OrdinalIgnoreCase)).ToArray();
            // This pipeline is used twice: whole under wpf.pipeline, and its steps array again as
            // suClientFinalization.taskPlan.tasks, so both places carry the same step list.
            var defaultArguments = new
            {
                schemaVersion = 2,
                steps = new object[]
                {
                    new { id = "service.ea.ensure", enabled = true, required = true, timeoutSeconds = 120, failurePolicy = "Stop", updatePolicy = "All", args = new[] { new { marker = "SuPatchDat", version = "10714.dat" } } },
                    new { id = "service.eac.ensure", enabled = true, required = true, timeoutSeconds = 180, failurePolicy = "Stop", updatePolicy = "All", args = Array.Empty<object>() },
                    new { id = "game.install-adjustments.apply", enabled = true, required = true, timeoutSeconds = 120, failurePolicy = "Stop", updatePolicy = "All", args = Array.Empty<object>() },
                    new { id = "game.bncc.apply", enabled = false, required = false, timeoutSeconds = 60, failurePolicy = "Continue", updatePolicy = "All", args = Array.Empty<object>() },
                    new { id = "game.overwatch.apply", enabled = false, required = false, timeoutSeconds = 60, failurePolicy = "Continue", updatePolicy = "All", args = Array.Empty<object>() },
                    new { id = "shortcuts.apply", enabled = true, required = true, timeoutSeconds = 30, failurePolicy = "Stop", updatePolicy = "All", args = Array.Empty<object>() },
                    new { id = "ott.apply", enabled = true, required = true, timeoutSeconds = 60, failurePolicy = "Stop", updatePolicy = "All", args = Array.Empty<object>() },
                    new { id = "finalization.commit", enabled = true, required = true, timeoutSeconds = 5, failurePolicy = "Stop", updatePolicy = "All", args = Array.Empty<object>() }
                },
                externalPrograms = new object[]
                {
                    new { key = "genshin", path = "SU-Client/Link/온라인/원신(PC방).lnk", fileName = "원신(PC방).lnk", runOnUpdate = true, updatePolicy = "All", args = Array.Empty<object>() },
                    new { key = "baram-classic", path = "SU-Client/Link/온라인/바람의나라(클래식).lnk", fileName = "바람의나라(클래식).lnk", runOnUpdate = true, updatePolicy = "All", args = Array.Empty<object>() }
                }
            };
            // The pipeline is wrapped here with enabled, requireEwf and rebootOnComplete all
            // false.
            object wpfArguments = new
            {
                enabled = false,
                requireEwf = false,
                rebootOnComplete = false,
                deviceErrorMarkerPath = @"C:\Windows\Temp\_SuClient.txt",
                deviceErrorMaxLinesDelta = 2,
                allowedDeviceErrorLineKeywords = Array.Empty<string>(),
                pipeline = defaultArguments
            };
            var options = EngineJson.Options;
            // In the interpolated paths, {{ and }} emit literal braces, so Chrome gets the text
            // ${ETC_ROOT}\Chrome\ChromeLauncher.exe with the placeholder left unexpanded.
            // BrowserManager's order is forced to 0 and the others get index + 1. With scope
            // "all", PopUpV2 gets 1 and Chrome 3, while BrowserManager gets 0 instead of 7; a
            // single-utility scope gets 1 unless it is BrowserManager.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new
            {
                schema_version = 2,
                update_policy = "Sequential",
                settings_root = @"${ETC_ROOT}\Settings",
                wpf = wpfArguments,
                suClientFinalization = new { enabled = false, executeFinalizer = false, logPath = @"C:\Windows\Temp\_SuClient.txt", pollSeconds = 2, allowedExecutablePaths = Array.Empty<string>(),
                    taskPlan = new { schemaVersion = 2, tasks = defaultArguments.steps, shortcutRules = Array.Empty<object>() } },
                utilities = selected.Select((name, index) => new
                {
                    name,
                    display = name,
                    path = $@"${{ETC_ROOT}}\{Executables[name]}",
                    settingsDir = $@"${{ETC_ROOT}}\{name}",
                    preservePathOnUpdate = false,
                    terminateBeforeRun = false,
                    terminateAfterRun = false,
                    order = name == "BrowserManager" ? 0 : index + 1,
                    retries = 1,
                    updatePolicy = "Sequential",
                    args = name switch
                    {
                        "AudioModeSwitcher" => new[] { "--switcher" },
                        "BrowserManager" => new[] { "--apply" },
                        "FireChanger" => new[] { "--managed", "--settings-dir", "${SERVER_SETTINGS}\\FireChanger" },
                        _ => Array.Empty<string>()
                    },
                    environment = name == "AudioModeSwitcher"
                        ? new Dictionary<string, string> { ["AUDIOMODESWITCHER_SETTINGS_DIR"] = @"${SERVER_SETTINGS}\AudioModeSwitcher" }
                        : name == "PopUpV2"
                            ? new Dictionary<string, string> { ["POPUPV2_SERVER_SETTINGS_DIR"] = @"${SERVER_SETTINGS}\PopUpV2" }
                            : new Dictionary<string, string>()
                })
            }, options);
            return new(@"Controller/published-config.json", Convert.ToBase64String(bytes), EngineJson.Hash(bytes), 0);
        }
        /// <summary>
        /// "all" and "Controller" are compared case-sensitively while utility names ignore case, so
        /// "ALL" throws InvalidOperationException but "chrome" passes.
        /// </summary>
        public static void ValidateUtility(string utility) { if (utility != "all" && utility != "Controller" && !Names.Contains(utility, StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("지원하지 않는 유틸리티입니다."); }
        /// <summary>
        /// A utility counts as installed when its executable exists. DeskTop also needs the file to
        /// be named DeskTop.exe and DeskTopSettings.exe to sit in the same folder.
        /// </summary>
        public static bool IsInstalled(string name, string executable)
        {
            if (!File.Exists(executable)) return false;
            return !name.Equals("DeskTop", StringComparison.OrdinalIgnoreCase) ||
                (Path.GetFileName(executable).Equals("DeskTop.exe", StringComparison.OrdinalIgnoreCase) &&
                 File.Exists(Path.Combine(Path.GetDirectoryName(executable)!, "DeskTopSettings.exe")));
        }
        /// <summary>
        /// Builds one UtilityInfo per catalog name, in catalog order, with paths resolved under
        /// root.
        /// </summary>
        public static List<UtilityInfo> Inventory(string root) => Names.Select(name =>
        {
            var executable = Path.Combine(root, Executables[name]); var installed = IsInstalled(name, executable);
            // For Chrome, LogiGHUB and PotPlayer the version comes from the real application
            // binary beside the launcher; the others read their own executable.
            var versionExecutable = name switch { "Chrome" => Path.Combine(root, "Chrome", "chrome.exe"), "LogiGHUB" => Path.Combine(root, "LogiGHUB", "lghub.exe"), "PotPlayer" => Path.Combine(root, "PotPlayer", "PotPlayerMini64.exe"), _ => executable };
            string? version = null;
            // Any failure reading version info is swallowed and leaves version null; DeskTop is
            // only read when fully installed.
            try { if ((name != "DeskTop" || installed) && File.Exists(versionExecutable)) { var info = FileVersionInfo.GetVersionInfo(versionExecutable); version = ReportedVersion(name, info.FileVersion, info.ProductVersion); } } catch { }
            // PopUpV2 has a separate editor executable, the five other listed utilities edit
            // through their own executable, and the rest get null.
            var editor = name switch { "PopUpV2" => Path.Combine(root, "PopUpV2", "PopUpV2_Editor.exe"), "AudioModeSwitcher" or "DeskTop" or "BrowserManager" or "IconArrange" or "FireChanger" => executable, _ => null };
            // The editor is reported as null when DeskTop is not installed or the editor file is
            // missing; File.Exists returns false for a null path. Chrome and LogiGHUB get a
            // different scope description from the rest.
            return new UtilityInfo(name, name == "AudioModeSwitcher" ? "오디오 모드 전환" : name == "LogiGHUB" ? "Logitech G HUB" : name == "BrowserManager" ? "웹브라우저 관리" : name == "IconArrange" ? "아이콘 정렬" : name == "FireChanger" ? "관리프로그램 배경 변경" : name, installed, version, executable,
                name == "DeskTop" && !installed || !File.Exists(editor) ? null : editor, name is "Chrome" or "LogiGHUB" ? "공통 실행 설정 · 개인 프로필 제외" : "공통 실행 설정 및 유틸리티 설정");
        }).ToList();
        /// <summary>
        /// Must list the same six names that get a non-null editor candidate in Inventory.
        /// </summary>
        public static bool HasEditor(string name) => name is "PopUpV2" or "AudioModeSwitcher" or "DeskTop" or "BrowserManager" or "IconArrange" or "FireChanger";
        public static string? ReportedVersion(string name, string? fileVersion, string? productVersion)
        {
            // Names outside the six with editors prefer the product version and fall back to the
            // file version.
            if (name != "AudioModeSwitcher" && name != "PopUpV2" && name != "DeskTop" && name != "BrowserManager" && name != "IconArrange" && name != "FireChanger") return productVersion ?? fileVersion;
            // For the six, a null or unparseable file version gives null.
            if (!Version.TryParse(fileVersion, out var version)) return null;
            return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}.{Math.Max(0, version.Revision)}";
        }
    }

    public sealed record CoreTransferRecipient(string OrganizationId, string DeviceId, string NodeId);
    public sealed record LocalCandidateReference(string SourceKind, string SourceFreezeSha256, string ReleaseSha256);
    /// <summary>
    /// Size is a long, so byte counts beyond the int range fit; no field is checked when the record
    /// is built.
    /// </summary>
    public sealed record CoreTransferFile(string Name, string Url, string Sha256, long Size, string Version);
}
