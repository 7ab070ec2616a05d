// Stands in for Environment.ProcessPath, the file of the running program. Polyfill gives the main module's file,
// which under Mono is the mono runtime itself; there the entry assembly (the .exe that Mono runs) is that file.
// Windows is untouched. It is in namespace TorvaRix so the code's calls find it before Polyfill's member.
namespace TorvaRix;

internal static class ProcessImagePath
{
    extension(Environment)
    {
        public static string? ProcessPath
        {
            get
            {
                if (Type.GetType("Mono.Runtime") is not null && System.Reflection.Assembly.GetEntryAssembly() is { } entry) return entry.Location;
                using var process = System.Diagnostics.Process.GetCurrentProcess();
                return process.MainModule?.FileName;
            }
        }
    }
}
