// Stands in for System.Net.Http.HttpIOException (.NET 8), which net48 lacks: the IOException a response
// body read throws, classified by HttpRequestError (thrown here by the SocketsHttpHandler stand-in).
namespace System.Net.Http;

internal class HttpIOException(HttpRequestError httpRequestError, string? message = null, Exception? innerException = null) : IO.IOException(message, innerException)
{
    public HttpRequestError HttpRequestError { get; } = httpRequestError;
}
