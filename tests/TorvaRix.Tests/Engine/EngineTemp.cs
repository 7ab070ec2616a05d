/*
 * Creates a uniquely named directory under the system temp path and returns its full path.
 */
namespace TorvaRix.Tests.Engine;

internal static class EngineTemp
{
    public static string Directory() => System.IO.Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "torvarix-engine-" + Guid.NewGuid().ToString("N"))).FullName;
}
