/*
 * Appends readable entries for raw utility diagnostic lines to a log file beside the executable,
 * all under one process-wide lock. The log rotates once it passes 5 MiB, and a date header is
 * written whenever a new Korea-time day starts.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TorvaRix.EtcEngine;

public static class UtilityExecutionLog
{
    private static readonly object Sync = new();
    /// <summary>
    /// Holds the last date written for each log path, and only for the lifetime of this process.
    /// </summary>
    private static readonly Dictionary<string, DateOnly> Dates = new(StringComparer.OrdinalIgnoreCase);
    private const long MaxBytes = 5 * 1024 * 1024;

    public static string FilePath(string executablePath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(executablePath))!, "ETCLauncher-utility.log");

    public static void WriteTo(string path, string message)
    {
        // Any failure, including rotation or write errors, is swallowed, so logging never throws
        // to the caller.
        try
        {
            lock (Sync)
            {
                // Only one archive generation is kept: the previous .1 file is deleted before the
                // current log moves there.
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                {
                    var archived = path + ".1";
                    if (File.Exists(archived)) File.Delete(archived);
                    File.Move(path, archived);
                }
                var now = DateTimeOffset.UtcNow;
                var date = DateOnly.FromDateTime(UserOperationDisplay.Korea(now).DateTime);
                // A header is also written when the file is missing, for example right after
                // rotation or on the first write in a new process.
                var includeDate = !Dates.TryGetValue(path, out var last) || last != date || !File.Exists(path);
                Dates[path] = date;
                var (state, detail) = UserOperationDisplay.DiagnosticSummary(message);
                var entry =
                    (includeDate ? UserOperationDisplay.DateHeader(now) + Environment.NewLine : "") +
                    UserOperationDisplay.Entry(now, state, detail, true) + Environment.NewLine +
                    $"  자세히 보기 | 기록 시각 {UserOperationDisplay.TechnicalTime(now)} | pid={Environment.ProcessId} tid={Environment.CurrentManagedThreadId} {UserOperationDisplay.SafeDetail(message.Replace('\r', ' ').Replace('\n', ' '))}{Environment.NewLine}";
                File.AppendAllText(path, entry, new System.Text.UTF8Encoding(false));
            }
        }
        catch
        {
        }
    }
}
