// Stands in for System.Net.Http.SocketsHttpHandler (.NET Core 2.1+), which net48 lacks: an HttpClientHandler
// that takes its TLS protocols and server-certificate check from SslOptions, gives up on a connection after
// ConnectTimeout (net48 has no separate connect step, so the bound runs until the response headers), and,
// like SocketsHttpHandler, ends a body shorter than its Content-Length with HttpIOException(ResponseEnded).
using System.Net.Security;
using System.Security.Authentication;

namespace System.Net.Http;

public sealed class SocketsHttpHandler : HttpClientHandler
{
    private bool applied;
    public TimeSpan ConnectTimeout { get; set; } = Threading.Timeout.InfiniteTimeSpan;
    public SslClientAuthenticationOptions SslOptions { get; set; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // HttpClientHandler refuses setting changes after its first request, so they are applied once.
        if (!applied)
        {
            applied = true;
            if (SslOptions.EnabledSslProtocols != SslProtocols.None) SslProtocols = SslOptions.EnabledSslProtocols;
            if (SslOptions.RemoteCertificateValidationCallback is { } check)
                ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => check(message, certificate, chain, errors);
        }
        using var connect = CancellationTokenSource.CreateLinkedTokenSource(token);
        connect.CancelAfter(ConnectTimeout);
        HttpResponseMessage response;
        try { response = await base.SendAsync(request, connect.Token).ConfigureAwait(false); }
        catch (OperationCanceledException error) when (!token.IsCancellationRequested)
        {
            throw new HttpRequestException("The connection attempt timed out.", new TimeoutException(error.Message));
        }
        if (response.Content?.Headers.ContentLength is long length)
        {
            var body = new StreamContent(new ResponseEndStream(await response.Content.ReadAsStreamAsync().ConfigureAwait(false), length));
            foreach (var header in response.Content.Headers) body.Headers.TryAddWithoutValidation(header.Key, header.Value);
            response.Content = body;
        }
        return response;
    }

    /// <summary>Read-only view of a body that throws when the connection ends before Content-Length bytes.</summary>
    private sealed class ResponseEndStream(Stream inner, long length) : Stream
    {
        private long remaining = length;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override int Read(byte[] buffer, int offset, int count)
        {
            try { return Count(count == 0 ? 0 : inner.Read(buffer, offset, count), count); }
            catch (IOException error) when (Ended(error)) { throw new HttpIOException(HttpRequestError.ResponseEnded, "The response ended prematurely.", error); }
        }
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
        {
            try { return Count(count == 0 ? 0 : await inner.ReadAsync(buffer, offset, count, token).ConfigureAwait(false), count); }
            catch (IOException error) when (Ended(error)) { throw new HttpIOException(HttpRequestError.ResponseEnded, "The response ended prematurely.", error); }
        }
        // Mono's handler reports a body cut short as a plain IOException with no inner cause.
        private bool Ended(IOException error) => error is not HttpIOException && error.InnerException is null && remaining > 0;
        private int Count(int read, int requested)
        {
            if (read == 0 && requested > 0 && remaining > 0)
                throw new HttpIOException(HttpRequestError.ResponseEnded, $"The response ended prematurely, with at least {remaining} additional bytes expected.");
            remaining -= read;
            return read;
        }
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }
}
