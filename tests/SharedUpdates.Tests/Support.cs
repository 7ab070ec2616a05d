/*
 * Shared helpers for the tests. They provide a per-test temporary folder with repeatable file
 * contents and an in-process HTTP handler that records request URIs and answers each request. Web
 * JSON options and hashing helpers are included too, along with one RSA-PSS key used both to sign
 * and to verify grants and records.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using VELVEVIO.Shared.Updates.Blocks;

namespace SharedUpdates.Tests;

/// <summary>A fresh folder for each test, removed afterwards.</summary>
public abstract class TempFolder : IDisposable
{
    /// <summary>
    /// A new GUID in each folder name keeps tests from sharing files even when they run in
    /// parallel.
    /// </summary>
    protected readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "h002-" + Guid.NewGuid().ToString("N"))).FullName;
    protected string PathOf(string name) => Path.Combine(Root, name);
    protected string WriteFile(string name, int length)
    {
        var bytes = new byte[length];
        // Seeding Random with the length means a given size always yields the same bytes within
        // one runtime.
        new Random(length).NextBytes(bytes);
        File.WriteAllBytes(PathOf(name), bytes);
        return PathOf(name);
    }
    /// <summary>
    /// A folder that cannot be deleted because of an IOException is left behind instead of failing
    /// the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}

/// <summary>Answers HttpClient requests in process, the way a relay or the collector would.</summary>
sealed class FakeHttp(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
{
    public List<Uri> Requests { get; } = new();
    /// <summary>
    /// Lets a test supply a synchronous answer; it is wrapped in a completed task for the main
    /// constructor.
    /// </summary>
    public FakeHttp(Func<HttpRequestMessage, HttpResponseMessage> answer) : this(request => Task.FromResult(answer(request))) { }
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        Requests.Add(request.RequestUri!);
        return answer(request);
    }
    public static HttpResponseMessage Ok(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
    public static HttpResponseMessage Json<T>(T body) => Ok(JsonSerializer.SerializeToUtf8Bytes(body, Web.Options));
}

static class Web
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Produces uppercase hex with no separators, which is why a caller lowercases it where
    /// lowercase is compared.
    /// </summary>
    public static string Sha(byte[] bytes) => BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "");
    /// <summary>
    /// Casting the offset to int limits slicing to arrays under 2 GiB, which is enough for the
    /// small test files.
    /// </summary>
    public static byte[] Slice(byte[] bytes, BlockDescriptor block) => bytes.Skip((int)block.Offset).Take(block.Length).ToArray();
}

/// <summary>An RSA-PSS signing authority. Under Mono, RSA.Create() gives the BouncyCastle stand-in once part 002 is loaded.</summary>
static class Keys
{
    public static readonly RSA Authority = Create();
    static RSA Create()
    {
        RelayApprovalVerifier.SignatureInput("{}"u8);
        var key = RSA.Create();
        // One static 2048-bit key serves every test, so anything signed with Keys.Sign verifies
        // with Keys.Verify.
        key.KeySize = 2048;
        return key;
    }
    public static byte[] Sign(ReadOnlyMemory<byte> message) => Authority.SignData(message.ToArray(), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    public static bool Verify(ReadOnlyMemory<byte> message, ReadOnlyMemory<byte> signature) =>
        Authority.VerifyData(message.ToArray(), signature.ToArray(), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
}
