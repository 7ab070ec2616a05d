// Stand-in for the .NET 5+ host type System.Collections.Generic.IReadOnlySet<T>, which net48 lacks.
// Only the member that part 002 calls (Contains) is declared.
namespace System.Collections.Generic;

public interface IReadOnlySet<T> : IReadOnlyCollection<T>
{
    bool Contains(T item);
}
