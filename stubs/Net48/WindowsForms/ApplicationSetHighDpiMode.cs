// Stand-in for Application.SetHighDpiMode and the HighDpiMode enum (.NET Core 3+ Windows Forms),
// which net48 lacks. On Windows it asks user32 for system DPI awareness, the net48 way of setting
// it; elsewhere (Mono) there is no such setting and it reports false, as .NET does when the mode
// cannot be applied.
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

internal enum HighDpiMode
{
    SystemAware = 1
}

internal static class Net48ApplicationMembers
{
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) =>
            highDpiMode == HighDpiMode.SystemAware && Environment.OSVersion.Platform == PlatformID.Win32NT && SetProcessDPIAware();
    }
}
