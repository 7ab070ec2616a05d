// Stand-in for nint.Zero and nint.Add: on .NET 7+ nint is IntPtr with its static members; on net48
// the compiler's native int exposes none of them, so they are handed on to IntPtr.
namespace System;

internal static class Net48NativeIntMembers
{
    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
        public static nint Add(nint pointer, int offset) => IntPtr.Add(pointer, offset);
    }
}
