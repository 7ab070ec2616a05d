// Stand-in for Array.Fill<T>(T[], T) (.NET Core 2.0+), which net48 lacks.
namespace System;

internal static class Net48ArrayMembers
{
    extension(Array)
    {
        public static void Fill<T>(T[] array, T value)
        {
            if (array is null) throw new ArgumentNullException(nameof(array));
            for (var index = 0; index < array.Length; index++) array[index] = value;
        }
    }
}
