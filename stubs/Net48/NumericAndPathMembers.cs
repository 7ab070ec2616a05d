// Stand-ins for .NET 5+ host members that net48 lacks: double.IsFinite, Path.IsPathFullyQualified,
// Environment.TickCount64, string.Replace with a comparison, and IncrementalHash.AppendData of a span.
using System.Security.Cryptography;

namespace System;

internal static class Net48HostMembers
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(IO.Path)
    {
        // A path is fully qualified when it names a drive and a root (C:\x), a UNC share (\\s\x) or,
        // on Unix, starts at the root.
        public static bool IsPathFullyQualified(string path)
        {
            if (path is null) throw new ArgumentNullException(nameof(path));
            if (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/')) return true;
            if (path.Length >= 2 && (path[0] == '\\' || path[0] == '/') && (path[1] == '\\' || path[1] == '/')) return true;
            return IO.Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal);
        }
    }

    extension(Environment)
    {
        public static long TickCount64 => Diagnostics.Stopwatch.GetTimestamp() * 1000 / Diagnostics.Stopwatch.Frequency;
    }

    extension(string text)
    {
        public string Replace(string oldValue, string newValue, StringComparison comparison)
        {
            if (string.IsNullOrEmpty(oldValue)) throw new ArgumentException("oldValue");
            var result = new Text.StringBuilder();
            int start = 0, found;
            while ((found = text.IndexOf(oldValue, start, comparison)) >= 0)
            {
                result.Append(text, start, found - start).Append(newValue);
                start = found + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }

    extension(IncrementalHash hash)
    {
        public void AppendData(ReadOnlySpan<byte> data) => hash.AppendData(data.ToArray());
    }
}
