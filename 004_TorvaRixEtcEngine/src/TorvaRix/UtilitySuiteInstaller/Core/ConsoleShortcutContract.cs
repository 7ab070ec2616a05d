/*
 * Checks that a console shortcut file belongs to a given install root, and throws on any mismatch.
 * It checks the path, its file name and each ancestor first, then the file size. Only then does it
 * open the shortcut through a shell object, comparing the target, working folder, arguments and
 * icon with the root, and requiring an empty description and hotkey and window style 1.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TorvaRix.UtilitySuiteInstaller.Core;

public static class ConsoleShortcutContract
{
    public const string Name = "EtcLauncher 콘솔.lnk";
    public const int MaximumBytes = 64 * 1024;

    public static void ValidateForRoot(string path, string targetRoot)
    {
        // Off Windows (Mono has no COM) the shortcut is read by the WScriptShell stand-in (stubs/Host).
        if (!Path.IsPathFullyQualified(path) || !Path.IsPathFullyQualified(targetRoot) ||
            !Path.GetFileName(path).Equals(Name, StringComparison.Ordinal))
            throw new InvalidDataException("console-shortcut-path-invalid");
        // Walks from the full path up through each parent until GetDirectoryName returns null past
        // the root; any existing entry marked as a reparse point, such as a symbolic link or
        // junction, rejects the path.
        for (string? ancestor = Path.GetFullPath(path); ancestor is not null; ancestor = Path.GetDirectoryName(ancestor))
        {
            if ((File.Exists(ancestor) || Directory.Exists(ancestor)) &&
                (File.GetAttributes(ancestor) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("console-shortcut-linked-path");
        }
        var information = new FileInfo(path);
        // Size must be 1 to 65536 bytes, so a missing or empty file fails before any shell object
        // is created.
        if (!information.Exists || information.Length is < 1 or > MaximumBytes) throw new InvalidDataException("console-shortcut-size-invalid");
        // Trimming the trailing separator makes C:\App\ and C:\App compare equal; the icon must
        // then read C:\App\ETCLauncher.exe,0.
        var expectedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetRoot));
        var expectedTarget = Path.Combine(expectedRoot, "ETCLauncher.exe");
        dynamic? shell = null;
        dynamic? link = null;
        try
        {
            shell = !OperatingSystem.IsWindows() ? new WScriptShell() : Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ??
                throw new IOException("console-shortcut-reader-unavailable"));
            link = shell!.CreateShortcut(path);
            var targetPath = (string)link.TargetPath;
            var workingDirectory = (string)link.WorkingDirectory;
            var arguments = (string)link.Arguments;
            var icon = (string)link.IconLocation;
            var description = (string)link.Description;
            var hotkey = (string)link.Hotkey;
            var windowStyle = (int)link.WindowStyle;
            if (!Path.IsPathFullyQualified(targetPath) || !Path.IsPathFullyQualified(workingDirectory) ||
                !Path.GetFullPath(targetPath).Equals(expectedTarget, StringComparison.OrdinalIgnoreCase) ||
                !Path.TrimEndingDirectorySeparator(Path.GetFullPath(workingDirectory)).Equals(expectedRoot, StringComparison.OrdinalIgnoreCase) ||
                arguments != "--console" || !icon.Equals(expectedTarget + ",0", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("선택한 설치 폴더와 콘솔 바로가기의 대상이 다릅니다. 해당 폴더용 테스트 후보를 사용하세요.");
            // Any nonempty description or hotkey, or a window style other than 1, is refused
            // rather than overwritten.
            if (!string.IsNullOrEmpty(description) || !string.IsNullOrEmpty(hotkey) || windowStyle != 1)
                throw new InvalidDataException("사용자가 변경한 콘솔 바로가기의 설명·단축키·창 상태를 보존합니다. 자동으로 덮어쓰지 않습니다.");
        }
        finally
        {
            // Runs after success and after every throw; the IsComObject checks keep non-COM
            // objects away from FinalReleaseComObject.
            if (link is not null && Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
            if (shell is not null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
    }
}
