// Stand-in for the .NET 8 host overload Task.Delay(TimeSpan, TimeProvider, CancellationToken);
// the TimeProvider package serves the same work as an extension of TimeProvider.
namespace System.Threading.Tasks;

internal static class TaskDelayWithTimeProvider
{
    extension(Task)
    {
        public static Task Delay(TimeSpan delay, TimeProvider timeProvider, CancellationToken cancellationToken) =>
            timeProvider.Delay(delay, cancellationToken);
    }
}
