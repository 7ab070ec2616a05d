// Stands in for System.DateOnly (.NET 6+), which net48 lacks: a calendar date with FromDateTime and
// value equality, as the utility execution log compares dates.
namespace System;

internal readonly record struct DateOnly(int Year, int Month, int Day)
{
    public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime.Year, dateTime.Month, dateTime.Day);
}
