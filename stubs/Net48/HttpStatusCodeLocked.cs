// Stands in for HttpStatusCode.Locked (423, .NET Core 2.1+), which net48's HttpStatusCode lacks.
namespace System.Net;

internal static class HttpStatusCodeLocked
{
    extension(HttpStatusCode)
    {
        public static HttpStatusCode Locked => (HttpStatusCode)423;
    }
}
