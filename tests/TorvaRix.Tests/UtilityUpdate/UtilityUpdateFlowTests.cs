/*
 * End-to-end tests of the utility update jobs, each run on its own temporary folder tree. Root and
 * Agent are created on demand under that folder, State only when code under test creates it, and
 * Dispose removes the whole tree. Central turns a function of request and body into in-memory HTTP
 * replies. Intent and Helper build and run the elevated helper's input. The last test instead
 * starts a real HttpListener behind a local TLS-ending proxy and changes process-wide settings
 * (https_proxy, the certificate callback, Mono TLS defaults), which its finally block restores.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SU.Updates;
using TorvaRix.EtcEngine;
using VELVEVIO.Shared.Updates.Blocks;
using VELVEVIO.Shared.Updates.Telemetry;
using Xunit;
using static TorvaRix.Tests.UtilityUpdate.ManualUtilityUpdateTests;

namespace TorvaRix.Tests.UtilityUpdate;

/// <summary>
/// The update jobs end to end on a temporary ETC root: the elevated local-user helper, the central
/// host, transfer metrics upload and the local TEST candidate. The central service is an in-memory
/// handler; nothing leaves the process.
/// </summary>
public class UtilityUpdateFlowTests : IDisposable
{
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively, so the handler below
    /// can read request fields such as "operationId".
    /// </summary>
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own unique folder; "N"
    /// gives the Guid without hyphens.
    /// </summary>
    readonly string top = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hutility-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly byte[] payload = Encoding.UTF8.GetBytes("new FireChanger build");
    /// <summary>
    /// Root and Agent create their folder on every read, and CreateDirectory does nothing if it
    /// already exists; State is never created here, so a test can assert it was never written.
    /// </summary>
    string Root => Directory.CreateDirectory(Path.Combine(top, "etc")).FullName;
    string State => Path.Combine(top, "state");
    string Agent => Directory.CreateDirectory(Path.Combine(top, "agent")).FullName;
    /// <summary>
    /// Deletes the tree recursively, including anything the jobs left under state and agent.
    /// </summary>
    public void Dispose() => Directory.Delete(top, true);

    /// <summary>
    /// Each request's body is read as text and passed with the request to answer; whatever string
    /// it returns becomes a 200 reply with JSON content.
    /// </summary>
    sealed class Central(Func<HttpRequestMessage, string, string> answer) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            new(HttpStatusCode.OK) { Content = new StringContent(answer(request, await request.Content!.ReadAsStringAsync()), Encoding.UTF8, "application/json") };
    }

    (string Operation, string Path, string Sha) Intent(string? tamper = null)
    {
        // The helper file is the single byte 7, and the intent records Hex([7]), so the helper
        // check in Helper matches the file it is given.
        var helper = System.IO.Path.Combine(top, "helper.exe"); File.WriteAllBytes(helper, [7]);
        var operation = "LOCAL-" + Guid.NewGuid().ToString("N");
        // The session id is the current process's own.
        var intent = new LocalUserUpdateIntent(1, operation, Root, "FireChanger", Release(payload), "S-1-22-1-0", "S-1-5-5-0-0",
            System.Diagnostics.Process.GetCurrentProcess().SessionId, DateTimeOffset.UtcNow, Hex([7]));
        var bytes = JsonSerializer.SerializeToUtf8Bytes(intent, Web); var path = System.IO.Path.Combine(top, "intent.json"); File.WriteAllBytes(path, bytes);
        // The tamper swaps the serialized "install" token after the bytes were hashed, so the file
        // no longer matches the returned Sha; for example, Intent("\"recover\"") makes Helper
        // return 65.
        if (tamper != null) File.WriteAllText(path, File.ReadAllText(path).Replace("\"install\"", tamper));
        // The third element is taken from the untampered bytes, not from the file as it now
        // stands.
        return (operation, path, Hex(bytes));
    }

    /// <summary>
    /// The download delegate ignores which file is asked for and always writes the payload bytes;
    /// the last callback does nothing.
    /// </summary>
    Task<int> Helper((string Operation, string Path, string Sha) intent) => UtilityUpdateUserHandoff.ExecuteHelperAsync(intent.Operation, intent.Path, intent.Sha, State, Agent,
        Path.Combine(top, "helper.exe"), (file, output, ct) => output.WriteAsync(payload, 0, payload.Length, ct), _ => { });

    [Fact]
    public async Task HelperInstallsTheAuthorizedReleaseAsALocalUserOperation()
    {
        var intent = Intent();
        Assert.Equal(0, await Helper(intent));
        Assert.Equal(payload, File.ReadAllBytes(Path.Combine(Root, "FireChanger", "FireChanger.exe")));
        // Inspect looks the operation up by id and by the digest of the same release the intent
        // carried.
        var result = UtilityUpdateOperation.Inspect(Root, State, intent.Operation, UtilityUpdateOperation.ReleaseDigest(Release(payload)), "local-user");
        Assert.Equal(("installed", "local-recorded", true), (result.Outcome, result.ReportState, result.FilesVerified));
    }

    [Fact]
    public async Task HelperRefusesAnIntentWhoseBytesDifferFromTheSha()
    {
        Assert.Equal(65, await Helper(Intent("\"recover\"")));
        // The file is intact, but the operation id passed in differs from the one inside it, which
        // is also refused with 65.
        Assert.Equal(65, await Helper(Intent() with { Operation = "LOCAL-other" }));
        // Both refusals happen before any state or install file is written.
        Assert.False(Directory.Exists(State));
        Assert.False(File.Exists(Path.Combine(Root, "FireChanger", "FireChanger.exe")));
    }

    [Fact]
    public async Task CentralHostAdmitsThroughTheServiceAndReportsSaved()
    {
        var posted = new List<string>();
        // Requests to a path ending in /admissions are answered with a grant that echoes back the
        // request's ids and hashes; every other request gets a receipt ack with state "Saved".
        using var client = new HttpClient(new Central((request, body) =>
        {
            posted.Add(request.RequestUri!.AbsolutePath);
            using var json = JsonDocument.Parse(body); var r = json.RootElement;
            if (request.RequestUri.AbsolutePath.EndsWith("/admissions"))
                return JsonSerializer.Serialize(new UtilityUpdateGrant(2, r.GetProperty("operationId").GetString()!, "G-1", r.GetProperty("utility").GetString()!, r.GetProperty("releaseId").GetString()!,
                    r.GetProperty("channel").GetString()!, r.GetProperty("releaseSha256").GetString()!, r.GetProperty("inventorySha256").GetString()!, r.GetProperty("planSha256").GetString()!,
                    r.GetProperty("phase").GetString()!, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddSeconds(30), true), Web);
            return JsonSerializer.Serialize(new UtilityUpdateAck(r.GetProperty("operationId").GetString()!, r.GetProperty("receiptId").GetString()!, r.GetProperty("receiptSha256").GetString()!, "Saved"), Web);
        })) { BaseAddress = new Uri("https://agent-api.example") };
        // The download delegate writes the payload straight to the destination it is given.
        var host = new UtilityUpdateHttpHost(client, Agent, (release, file, destination, ct) => { File.WriteAllBytes(destination, payload); return Task.CompletedTask; }, null);
        var result = await UtilityUpdateOperation.RunAsync(Root, State, "ETCC-hutility", Release(payload), host);
        Assert.Equal(("installed", "Saved", "not-requested"), (result.Outcome, result.ReportState, result.LaunchObservation));
        // Two admissions, then one receipt; GetFileName keeps only the last path segment, e.g.
        // "receipts".
        Assert.Equal(["admissions", "admissions", "receipts"], posted.Select(Path.GetFileName));
    }

    /// <summary>
    /// Runs query on a pool thread while the pool's global queue is never empty, as when the pool is busy: a query the
    /// pool left waiting would time out.
    /// </summary>
    internal static async Task WhileThePoolIsBusy(Action query)
    {
        // requeue is declared before it is assigned so the lambda can queue itself again.
        var busy = true; WaitCallback? requeue = null;
        // Each item, while busy is still true, puts a fresh item on the global queue, so the queue
        // never empties; Volatile makes the flag change visible to pool threads.
        requeue = _ => { if (Volatile.Read(ref busy)) ThreadPool.QueueUserWorkItem(requeue!); };
        // 64 such items keep requeuing themselves until the flag is cleared.
        for (var i = 0; i < 64; i++) ThreadPool.QueueUserWorkItem(requeue);
        // The finally clears the flag even when query throws, so the requeue loop stops.
        try { await Task.Run(query); } finally { Volatile.Write(ref busy, false); }
    }

    [Fact]
    public Task OwnerQueryRunsWhileThePoolIsBusy() => WhileThePoolIsBusy(() => UtilityUpdateNativePolicy.DemandQuiescent(Root, Release(payload)));

    [Fact]
    public async Task MetricsUploadOnlyThisAttemptsSegments()
    {
        var identity = new UtilityTransferIdentity("ETCC-hutility", Guid.NewGuid().ToString("N"), "store", "node", "device", "approval");
        string file = Hex(payload), manifest = Hex([1]), directory = Path.Combine(top, "metrics");
        // Each event is a Started-phase ProgramUpdate record for this attempt's id; only the
        // operation id varies between calls.
        TransferLogEvent Event(string operation) => new(1, Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, "Utility", "store", "node", operation, identity.AttemptId,
            TransferUse.ProgramUpdate, TransferNetwork.StoreLan, file, manifest, TransferLogPhase.Started, "approved-receive", 0, 0);
        var segments = new TransferLogSegments(directory);
        // The first segment holds one event for this identity's own operation.
        var segment = await segments.AppendAsync([Event(identity.OperationId)]);
        using var transport = UtilityBlockTransport.Fixture(new Central((request, body) =>
        {
            var samples = JsonDocument.Parse(body).RootElement.GetProperty("samples").EnumerateArray();
            // The fixture accepts every sample it receives by echoing back its sampleId and
            // payloadSha256.
            return JsonSerializer.Serialize(new { accepted = samples.Select(s => new { sampleId = s.GetProperty("sampleId").GetString(), payloadSha256 = s.GetProperty("payloadSha256").GetString() }) });
        }));
        var endpoint = new Uri("https://agent-api.example/commands/ETCC-hutility/transfer-grants/approval/metrics");
        await UtilityTransferMetrics.FlushAsync(directory, endpoint, transport, identity, file, manifest, default, false);
        // The acks file next to the segment shows the flush recorded what was accepted.
        Assert.True(File.Exists(segment + ".acks.jsonl"));
        // An event for another operation in the folder makes the next flush fail with
        // InvalidDataException.
        await segments.AppendAsync([Event("ETCC-other")]);
        await Assert.ThrowsAsync<InvalidDataException>(() => UtilityTransferMetrics.FlushAsync(directory, endpoint, transport, identity, file, manifest, default, false));
    }

    [Fact]
    public async Task LocalCandidateIsBuiltCheckedAndRefusedOnceItsPayloadChanges()
    {
        var input = Directory.CreateDirectory(Path.Combine(top, "input")).FullName; File.WriteAllBytes(Path.Combine(input, "FireChanger.exe"), payload);
        var candidate = await UtilityUpdateLocalCandidate.BuildUtilityAsync(input, Path.Combine(top, "candidate"), Release(payload), new string('A', 64));
        Assert.Equal("FireChanger", UtilityUpdateLocalCandidate.Preview(candidate).Candidate.Product);
        // Appending one byte to the payload copy inside the candidate changes its bytes, so
        // Preview then refuses it.
        File.AppendAllText(Path.Combine(top, "candidate", "payload", "FireChanger", "FireChanger.exe"), "!");
        Assert.Equal("candidate-local-file-changed", Assert.Throws<IOException>(() => UtilityUpdateLocalCandidate.Preview(candidate)).Message);
    }

    [Fact]
    public async Task LocalCoreCandidateWhoseVersionHasATwoDigitPartIsChecked()
    {
        var folder = Directory.CreateDirectory(Path.Combine(top, "core", "payload", "core")).FullName;
        var files = new List<CoreTransferFile>(); var blocks = new Dictionary<string, JsonElement>();
        foreach (var name in CoreTransferContract.Names)
        {
            var path = Path.Combine(folder, name); var bytes = Encoding.UTF8.GetBytes(name); File.WriteAllBytes(path, bytes);
            files.Add(new(name, "https://www.vendor-updates.example/downloads/etc-core/local-test/R-1/" + Uri.EscapeDataString(name), Hex(bytes), bytes.Length, "1.1.10.0"));
            // Each file gets a block manifest with 65536-byte blocks, stored under its name.
            blocks[name] = JsonSerializer.SerializeToElement(await BlockManifest.CreateAsync(path, 65536, default), Web);
        }
        var release = new LocalCoreCandidate("core", "1.1.10.0", "1.1.10.0", "1.1.10.0", "R-1", "test", CoreTransferContract.Protocol, CoreTransferContract.InstallProtocol, files.ToArray());
        var candidate = Path.Combine(top, "core", "UtilityUpdateCandidate.json");
        File.WriteAllBytes(candidate, JsonSerializer.SerializeToUtf8Bytes(new LocalUpdateCandidate(2, new string('A', 64), UtilityUpdateOperation.Digest(release), "core", null!, release, blocks), Web));
        Assert.Equal("1.1.10.0", UtilityUpdateLocalCandidate.Preview(candidate).Candidate.CoreRelease.Version);
    }

    [Fact]
    public async Task LocalCandidateIsRegisteredOnceThenQueriedAndRetriedOnlyAfterItsCommandEnded()
    {
        var input = Directory.CreateDirectory(Path.Combine(top, "input")).FullName; File.WriteAllBytes(Path.Combine(input, "FireChanger.exe"), payload);
        var preview = UtilityUpdateLocalCandidate.Preview(await UtilityUpdateLocalCandidate.BuildUtilityAsync(input, Path.Combine(top, "candidate"), Release(payload), new string('A', 64)));
        // The credential file holds a device id, a credential protected with DPAPI for the local
        // machine, and the API base URL the registration calls.
        MachineCredentialFile.Write(Path.Combine(Directory.CreateDirectory(State).FullName, "central-agent.json"), JsonSerializer.Serialize(new { DeviceId = "device-1",
            ProtectedDeviceCredential = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("secret"), null, DataProtectionScope.LocalMachine)), ApiBaseUrl = "https://vendor-updates.example" }));
        // The central service is an HttpListener; the registration reaches it through a proxy (https_proxy) that tunnels
        // to the only host it accepts and ends TLS with this test's certificate.
        var requests = new List<string>(); var command = "running";
        using var certificate = LocalTls.LoadOrCreate(Path.Combine(top, "tls"), allowCreate: true);
        // Binding to port 0 makes the OS pick a free port; it is read, released and handed to the
        // HttpListener, which needs a concrete port.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        using var central = new HttpListener(); central.Prefixes.Add("http://*:" + port + "/"); central.Start();
        _ = Task.Run(async () => { while (true)
        {
            var context = await central.GetContextAsync(); requests.Add(context.Request.HttpMethod); var posted = context.Request.HttpMethod == "POST";
            // A POST gets a new id "ETCC-n", with n the number of POSTs so far; a GET echoes the
            // last URL segment and reports the current command value, e.g. "running".
            var status = new LocalCandidateStatus(posted ? "ETCC-" + requests.Count(r => r == "POST") : context.Request.Url!.Segments.Last(), "approved", preview.Candidate.ReleaseSha256, CommandStatus: posted ? "queued" : command);
            var answer = JsonSerializer.SerializeToUtf8Bytes(status, Web); context.Response.ContentLength64 = answer.Length; context.Response.OutputStream.Write(answer, 0, answer.Length); context.Response.Close();
        } });
        var proxy = new TcpListener(IPAddress.Loopback, 0); proxy.Start();
        _ = Task.Run(async () => { while (true) { var tunnel = (await proxy.AcceptTcpClientAsync()).GetStream(); _ = Task.Run(async () =>
        {
            // Reads the proxy request a byte at a time until the blank line that ends its headers,
            // whatever host it names.
            for (var head = ""; !head.EndsWith("\r\n\r\n"); ) head += (char)tunnel.ReadByte();
            // 19 is the length of "HTTP/1.1 200 OK" (15) plus the closing CRLF CRLF (4).
            await tunnel.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\n\r\n"), 0, 19);
            // TLS ends here with the test certificate; the tunnel then carries plain HTTP to the
            // listener's port.
            using var tls = new SslStream(tunnel); await tls.AuthenticateAsServerAsync(certificate);
            using var forward = new TcpClient(); await forward.ConnectAsync(IPAddress.Loopback, port);
            // WhenAny ends the tunnel as soon as either copy direction finishes.
            await Task.WhenAny(tls.CopyToAsync(forward.GetStream()), forward.GetStream().CopyToAsync(tls));
        }); } });
        // Mono's TLS asks ServicePointManager about the certificate once its default settings say so.
        var settings = Type.GetType("Mono.Security.Interface.MonoTlsSettings, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", true)!;
        // The current default settings, the property and the callback are kept so the finally
        // block can restore them.
        var (defaults, useCallback, validation) = (settings.GetProperty("DefaultSettings")!.GetValue(null), settings.GetProperty("UseServicePointManagerCallback")!, ServicePointManager.ServerCertificateValidationCallback);
        Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port); useCallback.SetValue(defaults, true);
        // A certificate is accepted when it has no policy errors or has the same hash as the test
        // certificate.
        ServicePointManager.ServerCertificateValidationCallback = (_, presented, _, errors) => errors == SslPolicyErrors.None || presented?.GetCertHashString() == certificate.GetCertHashString();
        try
        {
            // The first call registers with a POST and receives ETCC-1.
            Assert.Equal("ETCC-1", (await UtilityUpdateLocalCandidate.RegisterOrQueryAsync(State, Root, preview)).OperationId);
            // The second call only queries, with a GET that reports the command still running.
            var queried = await UtilityUpdateLocalCandidate.RegisterOrQueryAsync(State, Root, preview);
            Assert.Equal(("ETCC-1", "running"), (queried.OperationId, queried.CommandStatus));
            // The retry first checks the old command with a GET; while it reports running, no new
            // request is made.
            Assert.StartsWith("원 명령의 종료를 확인하지 못했습니다.", (await Assert.ThrowsAsync<IOException>(() => UtilityUpdateLocalCandidate.RetryAsNewRequestAsync(State, Root, preview))).Message);
            command = "completed";
            // After "completed", the retry's GET is followed by a POST, which yields ETCC-2,
            // giving POST, GET, GET, GET, POST in all.
            Assert.Equal("ETCC-2", (await UtilityUpdateLocalCandidate.RetryAsNewRequestAsync(State, Root, preview)).OperationId);
            Assert.Equal(["POST", "GET", "GET", "GET", "POST"], requests);
        }
        finally
        {
            // Clears the proxy variable and sets the property back to null on the saved defaults.
            Environment.SetEnvironmentVariable("https_proxy", null); useCallback.SetValue(defaults, null);
            ServicePointManager.ServerCertificateValidationCallback = validation; proxy.Stop();
        }
    }
}
