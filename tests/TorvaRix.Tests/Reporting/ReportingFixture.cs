/*
 * Helpers shared by the reporting tests. ReplyHandler answers each request from a delegate and
 * counts sends, and its static members build JSON replies, hash bytes and create temp folders.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorvaRix.Tests.Reporting;

/// <summary>An in-process HTTP peer: each request goes to the given reply, never to the network.</summary>
internal sealed class ReplyHandler(Func<HttpRequestMessage, byte[], HttpResponseMessage> reply) : HttpMessageHandler
{
    public int Sends { get; private set; }
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        Sends++;
        // The content is read into bytes so the delegate can hash or parse exactly what was sent;
        // a request with no content gives an empty array.
        var body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync();
        var response = reply(request, body);
        // Links the response to its request, as responses returned by HttpClient are.
        response.RequestMessage = request;
        return response;
    }

    public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    public static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(value, Web)) };
    /// <summary>
    /// Uppercase hex with no separators, so a SHA-256 digest gives 64 characters.
    /// </summary>
    public static string Sha256(byte[] bytes) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }
    /// <summary>
    /// Each call creates a new uniquely named folder, so tests do not share files; nothing here
    /// deletes these folders.
    /// </summary>
    public static string TempDirectory() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "torvarix-reporting-" + Guid.NewGuid().ToString("N"))).FullName;
}
