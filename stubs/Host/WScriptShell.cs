// Stands in for the WScript.Shell COM object's reading of a shortcut (IWshShell.CreateShortcut on an existing .lnk and
// the IWshShortcut properties the code reads), which Mono can't activate (no COM). It reads the shell link file itself
// ([MS-SHLLINK]): the target is the link info's local base path and suffix, the strings its string data, the icon index,
// window style and hotkey its header. A link without link info has an empty target, which no caller accepts.
using System.Text;

namespace TorvaRix;

internal sealed class WScriptShell
{
    public WshShortcut CreateShortcut(string path) => new(File.ReadAllBytes(path));
}

internal sealed class WshShortcut
{
    public string TargetPath { get; } = "";
    public string Description { get; } = "";
    public string WorkingDirectory { get; } = "";
    public string Arguments { get; } = "";
    public string IconLocation { get; }
    public string Hotkey { get; }
    public int WindowStyle { get; }

    internal WshShortcut(byte[] link)
    {
        if (link.Length < 0x4C || BitConverter.ToInt32(link, 0) != 0x4C || new Guid(link.AsSpan(4, 16).ToArray()) != new Guid("00021401-0000-0000-C000-000000000046"))
            throw new InvalidDataException("shell-link-invalid");
        var flags = BitConverter.ToInt32(link, 0x14); var unicode = (flags & 0x80) != 0; var at = 0x4C;
        WindowStyle = BitConverter.ToInt32(link, 0x3C);
        int key = link[0x40], modifiers = link[0x41];
        Hotkey = key == 0 ? "" : (modifiers & 2) != 0 ? "Ctrl+" : "";
        if (key != 0) Hotkey += ((modifiers & 4) != 0 ? "Alt+" : "") + ((modifiers & 1) != 0 ? "Shift+" : "") + (key is >= 0x30 and <= 0x5A ? ((char)key).ToString() : "0x" + key.ToString("X2"));
        if ((flags & 0x1) != 0) at += 2 + BitConverter.ToUInt16(link, at);
        if ((flags & 0x2) != 0)
        {
            int info = at, header = BitConverter.ToInt32(link, info + 4);
            string Ansi(int offset) { var end = Array.IndexOf(link, (byte)0, info + offset); return Encoding.UTF8.GetString(link, info + offset, end - info - offset); }
            string Wide(int offset) { var end = info + offset; while (link[end] != 0 || link[end + 1] != 0) end += 2; return Encoding.Unicode.GetString(link, info + offset, end - info - offset); }
            if ((BitConverter.ToInt32(link, info + 8) & 1) != 0)
                TargetPath = header >= 0x24 && BitConverter.ToInt32(link, info + 28) != 0
                    ? Wide(BitConverter.ToInt32(link, info + 28)) + Wide(BitConverter.ToInt32(link, info + 32))
                    : Ansi(BitConverter.ToInt32(link, info + 16)) + Ansi(BitConverter.ToInt32(link, info + 24));
            at += BitConverter.ToInt32(link, info);
        }
        string Next()
        {
            var count = BitConverter.ToUInt16(link, at); var bytes = unicode ? count * 2 : count;
            var text = (unicode ? Encoding.Unicode : Encoding.UTF8).GetString(link, at + 2, bytes); at += 2 + bytes; return text;
        }
        if ((flags & 0x4) != 0) Description = Next();
        if ((flags & 0x8) != 0) Next();
        if ((flags & 0x10) != 0) WorkingDirectory = Next();
        if ((flags & 0x20) != 0) Arguments = Next();
        IconLocation = ((flags & 0x40) != 0 ? Next() : "") + "," + BitConverter.ToInt32(link, 0x38);
    }
}
