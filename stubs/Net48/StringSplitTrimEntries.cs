// Stand-in for StringSplitOptions.TrimEntries (.NET 5+), which net48 lacks: the flag (value 2) and
// string.Split on a char separator honouring it, since net48's own Split refuses the flag. It sits in
// namespace TorvaRix so the parts' code finds it before Polyfill's Split, which only forwards to net48.
namespace TorvaRix;

internal static class Net48StringSplitMembers
{
    extension(StringSplitOptions)
    {
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    extension(string text)
    {
        public string[] Split(char separator, StringSplitOptions options) => text.Split(separator, int.MaxValue, options);

        public string[] Split(char separator, int count, StringSplitOptions options)
        {
            if (((int)options & 2) == 0) return text.Split([separator], count, options);
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
            bool removeEmpty = (options & StringSplitOptions.RemoveEmptyEntries) != 0;
            var parts = new List<string>();
            int start = 0;
            // Like .NET: each entry is trimmed, entries empty after trimming are dropped when asked,
            // and the last allowed entry keeps the rest of the text.
            while (parts.Count < count)
            {
                int found = parts.Count == count - 1 ? -1 : text.IndexOf(separator, start);
                var part = (found < 0 ? text.Substring(start) : text.Substring(start, found - start)).Trim();
                if (part.Length > 0 || !removeEmpty) parts.Add(part);
                if (found < 0) break;
                start = found + 1;
            }
            return parts.ToArray();
        }
    }
}
