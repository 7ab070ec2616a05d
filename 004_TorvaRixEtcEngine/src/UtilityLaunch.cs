/*
 * Builds a ProcessStartInfo for a named utility found in the inventory under a selected root. It
 * picks either the utility's program or its editor, then adds per-utility arguments and
 * environment variables that point the utility at root\Settings\<name>. Before returning, it asks
 * ExecutionBlockReason whether the final argument list may run. If a reason comes back, it logs
 * that reason and refuses the launch. TryActivateExisting, by contrast, starts nothing: it only
 * restores and focuses an editor window that is already open through user32.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace TorvaRix.EtcEngine;

/// <summary>Launches utilities against an explicit selected test/production root.</summary>
public static class UtilityLaunch
{
    /// <summary>
    /// Win32 ShowWindow command that restores a minimized window to its normal size and position.
    /// </summary>
    private const int SW_RESTORE = 9;

    /// <summary>
    /// Binds the real file system and the WINDIR variable, falling back to C:\Windows when it is
    /// unset; the internal overload takes both as parameters so the checks can run against a
    /// substitute existence function.
    /// </summary>
    public static string? ExecutionBlockReason(string name, IEnumerable<string> arguments)
        => ExecutionBlockReason(name, arguments, File.Exists,
            Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows");

    internal static string? ExecutionBlockReason(
        string name,
        IEnumerable<string> arguments,
        Func<string, bool> exists,
        string windowsDirectory)
    {
        // Only FireChanger launched without --settings or --stop is checked; every other case
        // returns null. For example, "--managed --settings-dir X" is checked, while "--managed
        // --settings --settings-dir X" is not.
        if (!name.Equals("FireChanger", StringComparison.OrdinalIgnoreCase)
            || arguments.Any(a => a.Equals("--settings", StringComparison.OrdinalIgnoreCase)
                || a.Equals("--stop", StringComparison.OrdinalIgnoreCase)))
            return null;
        // Checks run in this order and the first hit wins, so the reported reason is always the
        // earliest failing condition.
        if (!exists(Path.Combine(windowsDirectory, "Apply.exe"))) return "ApplyMissing";
        if (exists(@"S:\SuperFlag.exe")) return "SuperFlag";
        // Blocks only when both hold: DsClient.exe exists and DsShot.bin does not; these two paths
        // are fixed literals.
        return exists(@"C:\Windows\DsClient.exe") && !exists(@"C:\$DsVolumeData\DsShot.bin")
            ? "DsClient+DsShotMissing" : null;
    }

    public static ProcessStartInfo Create(string root, string name, bool editing)
    {
        // The name must match exactly and case-sensitively; an unknown name throws before any file
        // is checked.
        var info = UtilityCatalog.Inventory(root).FirstOrDefault(i => i.Name == name)
            ?? throw new InvalidOperationException("유틸리티를 선택하세요.");
        if (name == "DeskTop" && !info.Installed) throw new FileNotFoundException(
            "우리 DeskTop이 설치되어 있지 않습니다. DeskTop.exe와 같은 폴더의 DeskTopSettings.exe가 모두 필요합니다.");
        // Editing a utility without an editor throws rather than opening its normal program.
        if (editing && !UtilityCatalog.HasEditor(name))
            throw new InvalidOperationException(info.Label + "에는 별도 설정창이 없습니다. 사용 여부·로그인 실행·순서는 매장 설정에서 변경하세요.");
        // No fallback: when editing, a missing editor throws below instead of starting the
        // executable.
        var path = editing ? info.Editor : info.Executable;
        if (path is null || !File.Exists(path)) throw new FileNotFoundException(editing
            ? info.Label + " 설정 편집기 파일이 없습니다. 별도 배포 도구로 편집기를 설치하세요. 일반 프로그램은 대신 실행하지 않습니다."
            : "별도 배포 도구로 이 유틸리티를 설치하세요.");
        // With shell execution off, the ArgumentList and Environment entries set below are passed
        // to the child process.
        var start = new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path)! };
        if (name == "AudioModeSwitcher")
        {
            start.ArgumentList.Add(editing ? "--settings" : "--switcher");
            start.Environment["AUDIOMODESWITCHER_SETTINGS_DIR"] = Path.Combine(root, "Settings", name);
        }
        if (name == "PopUpV2") start.Environment["POPUPV2_SERVER_SETTINGS_DIR"] = Path.Combine(root, "Settings", name);
        // FireChanger gets --managed first, so the list for a normal run is "--managed
        // --settings-dir root\Settings\FireChanger".
        if (name == "FireChanger") start.ArgumentList.Add("--managed");
        if (name is "DeskTop" or "BrowserManager" or "IconArrange" or "FireChanger")
        {
            if (editing) start.ArgumentList.Add("--settings");
            else if (name == "BrowserManager") start.ArgumentList.Add("--apply");
            start.ArgumentList.Add("--settings-dir");
            start.ArgumentList.Add(Path.Combine(root, "Settings", name));
        }
        // Must stay after every ArgumentList addition, because the block check reads the final
        // argument list.
        ThrowIfExecutionBlocked(ExecutionBlockReason(name, start.ArgumentList), name, path);
        return start;
    }

    internal static void ThrowIfExecutionBlocked(string? reason, string name, string executable)
    {
        // A null reason means the launch is allowed, so nothing is logged.
        if (reason is null) return;
        // The log file location is derived from the executable path, and each blocked launch is
        // tagged source=ManualConsole.
        UtilityExecutionLog.WriteTo(UtilityExecutionLog.FilePath(executable),
            $"UTILITY_EXECUTION_BLOCKED utility={name} reason={reason} source=ManualConsole");
        throw new InvalidOperationException("현재 실행 환경을 확인해야 합니다. 관리자에게 로그 확인을 요청하세요.");
    }

    /// <summary>Returns whether the window title identifies the intended
    /// editor window for a toolbar-launched utility. Empty titles and unrelated
    /// utility windows are never a match.</summary>
    public static bool IsEditorWindowTitle(string name, string title) => !string.IsNullOrWhiteSpace(title) && name switch
    {
        "AudioModeSwitcher" => title.Contains("Audio Mode Switcher", StringComparison.OrdinalIgnoreCase)
            && title.Contains("설정", StringComparison.OrdinalIgnoreCase),
        "PopUpV2" => title.Contains("매장 안내 이미지 제작기", StringComparison.OrdinalIgnoreCase),
        "DeskTop" => title.Contains("TorvaRix DeskTop", StringComparison.OrdinalIgnoreCase),
        "BrowserManager" => title.Contains("브라우저 관리", StringComparison.OrdinalIgnoreCase),
        "IconArrange" => title.Contains("아이콘 정렬", StringComparison.OrdinalIgnoreCase),
        "FireChanger" => title.Contains("관리프로그램 배경 변경", StringComparison.OrdinalIgnoreCase),
        _ => false
    };

    /// <summary>Only brings an already running process from <paramref name="editor"/> to foreground.
    /// Returns false when there is no matching main window, so the caller can start one normally.</summary>
    public static bool TryActivateExisting(string name, string editor)
    {
        // Normalised once so it can be compared with each candidate's module path.
        var path = Path.GetFullPath(editor);
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(editor)))
        using (process)
        {
            // A process can exit or deny access to MainModule during these checks; those
            // exceptions skip only that process.
            try
            {
                if (process.MainWindowHandle == IntPtr.Zero || !IsEditorWindowTitle(name, process.MainWindowTitle)) continue;
                var file = process.MainModule?.FileName;
                // A same-named program from another folder is never activated, because full paths
                // must match, ignoring case.
                if (string.IsNullOrWhiteSpace(file) || !Path.GetFullPath(file).Equals(path, StringComparison.OrdinalIgnoreCase)) continue;
                ShowWindow(process.MainWindowHandle, SW_RESTORE);
                SetForegroundWindow(process.MainWindowHandle);
                return true;
            }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        }
        // False tells the caller to start a fresh instance.
        return false;
    }
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int command);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);
}
