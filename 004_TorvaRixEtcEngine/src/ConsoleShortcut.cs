/*
 * Creates or refreshes a desktop shortcut that starts the launcher with --console, using the
 * WScript.Shell COM object. A shortcut that already matches on target, arguments and icon is
 * returned untouched. Otherwise the old file is backed up first, and the new shortcut is built in
 * a temp file that then replaces it.
 */
using System;
using System.IO;

namespace TorvaRix.EtcEngine;

public static class ConsoleShortcut
{
    public const string Name = "EtcLauncher 콘솔.lnk";

    public static string Ensure(string desktop, string launcher, string backupDirectory)
    {
        // A full path is needed because the stored TargetPath is compared against it below.
        launcher = Path.GetFullPath(launcher);
        if (!File.Exists(launcher)) throw new FileNotFoundException("ETCLauncher.exe가 없습니다.", launcher);
        Directory.CreateDirectory(desktop);
        var link = Path.Combine(desktop, Name);
        // The temp file sits in the same folder, so a half-saved shortcut never takes the real
        // name.
        var temp = Path.Combine(desktop, ".etc-console-" + Guid.NewGuid().ToString("N") + ".lnk");
        dynamic shell = null!, current = null!;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("바로가기 생성 기능을 사용할 수 없습니다."))!;
            if (File.Exists(link))
            {
                dynamic old = null!;
                try
                {
                    old = shell.CreateShortcut(link);
                    // Paths compare case-insensitively, but the arguments must match exactly.
                    if (string.Equals((string)old.TargetPath, launcher, StringComparison.OrdinalIgnoreCase) &&
                        (string)old.Arguments == "--console" &&
                        string.Equals((string)old.IconLocation, launcher + ",0", StringComparison.OrdinalIgnoreCase))
                        return link;
                }
                finally { if (old != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(old); }
                Directory.CreateDirectory(backupDirectory);
                var bytes = File.ReadAllBytes(link);
                // Naming by content hash lets identical old shortcuts share one backup.
                var backup = Path.Combine(backupDirectory, EngineJson.Hash(bytes) + ".lnk");
                if (!File.Exists(backup)) File.WriteAllBytes(backup, bytes);
                // Reading the backup back means a mismatch throws before the original is
                // overwritten.
                if (!File.ReadAllBytes(backup).AsSpan().SequenceEqual(bytes)) throw new IOException("기존 바로가기 백업 확인 실패");
            }
            current = shell.CreateShortcut(temp);
            current.TargetPath = launcher;
            current.Arguments = "--console";
            current.WorkingDirectory = Path.GetDirectoryName(launcher);
            current.IconLocation = launcher + ",0";
            current.Description = "매장 유틸리티 관리 콘솔";
            current.Save();
            File.Move(temp, link, true);
            return link;
        }
        finally
        {
            if (current != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(current);
            if (shell != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            // After a successful move the temp file is gone, so this only clears leftovers from
            // failures.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
