// Stand-ins for .NET 5+ members of System.Net.Http that net48 lacks: the status code an
// HttpRequestException carries, and the HttpRequestError that classifies a failed request.
using System.Net;
using System.Net.Sockets;

namespace System.Net.Http;

internal enum HttpRequestError { Unknown, NameResolutionError, ConnectionError, SecureConnectionError, HttpProtocolError, ResponseEnded }

internal static class HttpRequestExceptionStatus
{
    private const string Key = "StatusCode";

    // Builds the exception that newer hosts build with (message, inner, statusCode).
    public static HttpRequestException Create(string message, Exception? inner, HttpStatusCode? statusCode)
    {
        var error = new HttpRequestException(message, inner);
        // Kept in Data under StatusCode, unlike .NET 5+, which holds it in a property.
        if (statusCode is { } code) error.Data[Key] = code;
        return error;
    }

    extension(HttpRequestException error)
    {
        public HttpStatusCode? StatusCode => error.Data.Contains(Key) ? (HttpStatusCode)error.Data[Key]! : null;

        // Derived from the inner exception, unlike .NET 8, where the handler sets it on throwing.
        public HttpRequestError HttpRequestError => error.InnerException switch
        {
            WebException { Status: WebExceptionStatus.NameResolutionFailure or WebExceptionStatus.ProxyNameResolutionFailure } => HttpRequestError.NameResolutionError,
            WebException { Status: WebExceptionStatus.ConnectFailure } => HttpRequestError.ConnectionError,
            WebException { Status: WebExceptionStatus.SecureChannelFailure or WebExceptionStatus.TrustFailure } => HttpRequestError.SecureConnectionError,
            WebException { Status: WebExceptionStatus.ConnectionClosed or WebExceptionStatus.ReceiveFailure } => HttpRequestError.ResponseEnded,
            WebException { Status: WebExceptionStatus.ProtocolError or WebExceptionStatus.ServerProtocolViolation } => HttpRequestError.HttpProtocolError,
            SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData } => HttpRequestError.NameResolutionError,
            SocketException => HttpRequestError.ConnectionError,
            _ => HttpRequestError.Unknown,
        };
    }
}
