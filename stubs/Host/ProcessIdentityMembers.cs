// Stands in for Process.MainModule.FileName and Process.StartTime as the identity of a running program, which Mono on
// Linux gives otherwise than Windows: a managed .exe runs inside the mono binary, so its MainModule is
// /usr/bin/mono-sgen, and StartTime is counted from a boot time each Mono process derives from its own clock, so two
// processes read the same start up to a millisecond apart (measured). On Windows the host's values are returned. Under
// Mono the image of a mono process is the assembly its command line names (/proc/<pid>/cmdline, resolved against
// /proc/<pid>/cwd), and the start is /proc/<pid>/stat's start tick counted from /proc/stat's boot time, alike in every
// process.
namespace System.Diagnostics;

internal static class ProcessIdentityMembers
{
    extension(Process process)
    {
        public string? ImageFileName
        {
            get
            {
                var module = process.MainModule?.FileName;
                if (OperatingSystem.IsWindows() || module is null || !IO.Path.GetFileName(module).StartsWith("mono", StringComparison.Ordinal)) return module;
                var proc = "/proc/" + process.Id;
                // The first argument after the runtime that is not a runtime option is the program.
                var program = IO.File.ReadAllText(proc + "/cmdline").Split('\0').Skip(1).FirstOrDefault(a => a.Length > 0 && a[0] != '-');
                if (program is null) return module;
                var link = Type.GetType("Mono.Unix.UnixPath, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", true)!;
                var directory = (string)link.GetMethod("ReadLink", [typeof(string)])!.Invoke(null, [proc + "/cwd"])!;
                return IO.Path.GetFullPath(IO.Path.Combine(directory, program));
            }
        }

        public DateTime HostStartTime
        {
            get
            {
                if (OperatingSystem.IsWindows()) return process.StartTime;
                // The command name sits in parentheses and may hold spaces; starttime is the 20th field after it.
                var stat = IO.File.ReadAllText("/proc/" + process.Id + "/stat");
                var ticks = long.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[19]);
                var boot = long.Parse(IO.File.ReadLines("/proc/stat").First(line => line.StartsWith("btime ", StringComparison.Ordinal)).Substring(6));
                // starttime counts clock ticks of USER_HZ, which is 100 on Linux.
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(boot).AddTicks(ticks * (TimeSpan.TicksPerSecond / 100)).ToLocalTime();
            }
        }
    }
}
