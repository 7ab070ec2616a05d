// Stands in for the hard-link count that kernel32 GetFileInformationByHandle (nNumberOfLinks) gives
// on Windows, which Mono on Linux lacks: the count comes from Mono's own Mono.Posix
// (Mono.Unix.UnixFileInfo.LinkCount), loaded by name so the build needs no Mono reference.
namespace System.IO;

internal static class FileLinkCount
{
    public static long Of(string path)
    {
        var type = Type.GetType("Mono.Unix.UnixFileInfo, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", true)!;
        return Convert.ToInt64(type.GetProperty("LinkCount")!.GetValue(Activator.CreateInstance(type, path)));
    }
}
