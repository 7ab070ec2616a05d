/*
 * Runs ETCAgent through AgentProgram.Run with its executable, ETC root, state folder and mutex
 * name all under a new temporary folder for each test-class instance. StartServer saves network
 * settings, runs --server on a background task and waits for server-ready.json; Identify then
 * connects over TLS as a LocalClient and returns the server id and certificate fingerprint it
 * reports. The shared stop token is what ends any server a test starts, and Dispose cancels it
 * before deleting the folder. The tests cover the startup attestation, a duplicate server blocked
 * by the mutex, existing identity files left unchanged, ordered-relay prefetch against a fake
 * central service and a fake preceding server, a recovery pause, attestation field checks, start
 * requests and usage errors.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorvaRix.EtcAgent;
using TorvaRix.EtcEngine;
using TorvaRix.Tests.Updater;
using VELVEVIO.Shared.Updates.Blocks;
using Xunit;

namespace TorvaRix.Tests.Agent;

/// <summary>
/// Each start of ETCAgent.exe through the program's own dispatch, with its executable, state folder and mutex in a
/// temporary folder instead of the machine's.
/// </summary>
public class AgentProgramTests : IDisposable
{
    /// <summary>
    /// Every path these tests touch is derived from this folder, so deleting it in Dispose removes
    /// all state a test created.
    /// </summary>
    readonly string top = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hagent-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// A fresh Global\ mutex name per instance keeps servers started by other tests from blocking
    /// this one as a duplicate.
    /// </summary>
    readonly string mutex = @"Global\TorvaRix.Tests." + Guid.NewGuid().ToString("N");
    readonly CancellationTokenSource stop = new();
    string Exe => Path.Combine(top, "agent", "ETCAgent.exe");
    /// <summary>
    /// ETC root, state folder and the management-security folder inside the state folder are
    /// siblings or children of top, never the machine's own locations.
    /// </summary>
    string Root => Path.Combine(top, "ETC");
    string State => Path.Combine(top, "TorvaRix", "ETCAgent");
    string Security => Path.Combine(State, "management-security");

    public AgentProgramTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Exe)!);
        // The executable path only needs to exist as a file; the recovery-pause test relies on its
        // hash differing from the pause's expected agent hash.
        File.WriteAllText(Exe, "agent image");
        // The root marker beside the executable names Root, and the attestation test expects the
        // server to report exactly this path as etcRoot.
        File.WriteAllText(Path.Combine(top, "agent", AgentInstallation.RootMarker), Root);
    }

    public void Dispose()
    {
        // Cancelling first tells any running server to stop; a folder still in use throws
        // IOException, which is ignored so cleanup never fails the test.
        stop.Cancel();
        try { Directory.Delete(top, true); } catch (IOException) { }
    }

    /// <summary>
    /// The overload at the start-request test adds a start delegate; this one passes only the
    /// arguments plus the redirected paths, mutex and token.
    /// </summary>
    int Run(params string[] args) => AgentProgram.Run(args, Exe, State, mutex, stop.Token);

    static int FreePort()
    {
        // Binding port 0 lets the OS pick an unused loopback port; the listener is stopped right
        // away so the server under test can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; } finally { probe.Stop(); }
    }

    /// <summary>Starts --server on a free port (or the given one, with that roster) and waits for its server-ready.json.</summary>
    (Task<int> Server, int Port, JsonElement Ready) StartServer(int? listen = null, List<ServerNode>? roster = null)
    {
        var port = listen ?? FreePort();
        // The server is expected to listen on this saved port; an empty roster is written when
        // none is given.
        new NetworkSettings { ListenPort = port, Nodes = roster ?? [] }.Save(Root);
        var server = Task.Run(() => Run("--server"));
        var ready = Path.Combine(State, "server-ready.json");
        // Polls every 100 ms up to 300 times (about 30 seconds), stopping early once the ready
        // file appears or the server task has already ended.
        for (var wait = 0; wait < 300 && !File.Exists(ready) && !server.IsCompleted; wait++) Thread.Sleep(100);
        // On failure the assertion message carries the agent log, or "no log" when none was
        // written.
        Assert.True(File.Exists(ready), File.Exists(Path.Combine(top, "agent", "ETCAgent.log")) ? File.ReadAllText(Path.Combine(top, "agent", "ETCAgent.log")) : "no log");
        // Clone copies the root element so it stays usable after the JsonDocument is disposed at
        // return.
        using var document = JsonDocument.Parse(File.ReadAllBytes(ready));
        return (server, port, document.RootElement.Clone());
    }

    static async Task<(string? ServerId, string? Fingerprint)> Identify(int port)
    {
        string? approved = null;
        // The approval callback records the offered fingerprint and approves only when one is
        // given, since the assignment's value is then non-null.
        var client = new LocalClient(approveFirstConnection: (_, fingerprint) => (approved = fingerprint) is not null);
        // The node has no server id yet and a single loopback address, so the identity request is
        // what learns its id and certificate.
        var node = (await client.SendNodeAsync(new ServerNode(null, "agent", [new ConnectionAddress("127.0.0.1", port)]), new WireRequest("identity"))).Node;
        // The fingerprint approved on first connection must be the one the returned node carries.
        Assert.Equal(approved, node.CertificateSha256);
        return (node.ServerId, node.CertificateSha256);
    }

    [Fact]
    public async Task ServerListensWritesItsStartupAttestationAndASecondServerExits()
    {
        var (server, port, ready) = StartServer();
        using var self = Process.GetCurrentProcess();
        // The readiness read from the ready file must be verified, with these compatibility,
        // candidate and pending-registration values.
        Assert.Equal(new AgentStartupReadiness(true, true, "legacy-compatible", "candidate", "identity-v2-registration-pending"), AgentStartupReadiness.Read(ready, true));
        // The server runs inside the test process, so pid is this process's id; schema version 2,
        // executable and ETC root come from the redirected paths.
        Assert.Equal((2, self.Id, Exe, Root), (ready.GetProperty("schemaVersion").GetInt32(), ready.GetProperty("pid").GetInt32(), ready.GetProperty("executable").GetString(), ready.GetProperty("etcRoot").GetString()));
        // startedAt is compared with this process's start time as UTC ticks, so any rounding in
        // the written timestamp would fail it.
        Assert.Equal(self.HostStartTime.ToUniversalTime().Ticks, DateTimeOffset.Parse(ready.GetProperty("startedAt").GetString()!).UtcTicks);

        using (var identity = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(Security, "server-identity.json"))))
        {
            var root = identity.RootElement;
            // The identity file binds the server to the value DeviceHardwareSignal.Read returns on
            // this machine.
            Assert.Equal(DeviceHardwareSignal.Read(), root.GetProperty("hardwareKey").GetString());
            using var certificate = LocalTls.LoadExisting(Security);
            // The server id on disk and the fingerprint of the certificate in the security folder
            // must match what the server presents over the wire.
            Assert.Equal((root.GetProperty("serverId").GetString(), LocalTls.Fingerprint(certificate)), await Identify(port));
        }
        Assert.True(ConsoleHost.IsServer(top));

        // With the mutex held by the first server, a second --server run exits at once with 0 and
        // logs the duplicate-blocked code.
        Assert.Equal(0, Run("--server"));
        Assert.Contains("SERVER_MUTEX_DUPLICATE_BLOCKED", File.ReadAllText(Path.Combine(top, "agent", "ETCAgent.log")));
        // The first server must still be running after the second one's exit.
        Assert.False(server.IsCompleted);
        stop.Cancel();
        // Cancelling the shared token ends the first server, which also exits with 0.
        Assert.Equal(0, await server);
    }

    [Fact]
    public async Task AnExistingCertificateIdentityAndMarkerAreNeverReplaced()
    {
        string fingerprint;
        // Creates the certificate before the server starts, so the server must load it rather than
        // make its own.
        using (var certificate = LocalTls.LoadOrCreate(Security, allowCreate: true)) fingerprint = LocalTls.Fingerprint(certificate)!;
        // The identity JSON and marker text are compared byte for byte after startup, so any
        // rewrite or reformatting fails the test.
        var identity = "{\"serverId\":\"kept-server\",\"hardwareKey\":\"000000000000000000000000\",\"createdAt\":\"2020-01-01T00:00:00+00:00\"}";
        File.WriteAllText(Path.Combine(Security, "server-identity.json"), identity);
        File.WriteAllText(Path.Combine(State, "server.marker"), "kept");

        var (_, port, _) = StartServer();
        Assert.Equal(("kept-server", fingerprint), await Identify(port));
        Assert.Equal(identity, File.ReadAllText(Path.Combine(Security, "server-identity.json")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(State, "server.marker")));
    }

    /// <summary>
    /// A server registered centrally (central-agent.json and the transfer pin) hosts the ordered relay: polled over its
    /// registered API base with its device credential, it takes the route central signs from the preceding roster
    /// server, fetches each block from that server's relay provider and keeps the durable copy; its own LAN port
    /// answers a relay request with its provider's status.
    /// </summary>
    [Fact]
    public async Task ARegisteredServerPrefetchesEveryBlockFromThePrecedingServer()
    {
        using var authority = RSA.Create(2048);
        var key = authority.ExportSubjectPublicKeyInfo();
        // The trust pin carries the authority key id, its public key as PEM, the hash of the DER
        // public key and a name.
        var trust = new UtilityTransferTrust("key-1", "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(key) + "\n-----END PUBLIC KEY-----\n", OrderedRelayContract.Hash(key), "etc-transfer-authority/key-1");
        using var certificateA = LocalTls.LoadOrCreate(Path.Combine(top, "server-a"), allowCreate: true);
        // Certificate B is created in this server's own security folder, so server B presents it
        // and pinB is its expected pin.
        string pinB; using (var certificateB = LocalTls.LoadOrCreate(Security, allowCreate: true)) pinB = LocalTls.Fingerprint(certificateB)!;
        File.WriteAllText(Path.Combine(Security, "server-identity.json"), "{\"serverId\":\"server-b\",\"hardwareKey\":\"000000000000000000000000\",\"createdAt\":\"2020-01-01T00:00:00+00:00\"}");
        // The transfer-authority pin together with central-agent.json marks this server as
        // centrally registered.
        File.WriteAllBytes(Path.Combine(State, "transfer-authority-pin.json"), JsonSerializer.SerializeToUtf8Bytes(trust, OrderedRelayContract.Json));
        // Both servers on this machine's own LAN address (a relay route never names a loopback one).
        var address = ServerTopology.LocalAddresses()[0].Address;
        // Server A is a TLS listener inside this test; server B is the agent started later on
        // portB.
        int portA = FreePort(), portB = FreePort();
        // Each node gets a fresh transfer-attempt id; server B's id also names the folder its
        // durable copy is written to.
        RelayNode Node(string name, int port, string pin) => new("store-1", "server-" + name, "device-" + name, "command-" + name, Guid.NewGuid().ToString("N"), $"https://{address}:{port}/api/v1/etc-relay/", pin);
        RelayNode a = Node("a", portA, LocalTls.Fingerprint(certificateA)!), b = Node("b", portB, pinB);
        // Seed 17 makes the content the same on every run; the manifest is built from a file
        // holding exactly these bytes.
        var content = new byte[100000]; new Random(17).NextBytes(content);
        File.WriteAllBytes(Path.Combine(top, "EtcAgent.exe"), content);
        var manifest = await BlockManifest.CreateAsync(Path.Combine(top, "EtcAgent.exe"), 65536);
        var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, OrderedRelayContract.Json);
        var session = Guid.NewGuid().ToString("N");

        // Server A: its relay provider holds every block.
        using var blocksA = new RelayDurableBlocks(Path.Combine(top, "relay-a"), manifest);
        // Each block's bytes are cut from the same array by the manifest's offset and length, so
        // A's durable store matches the manifest.
        foreach (var block in manifest.Blocks) await blocksA.CommitAsync(block.Index, content.Skip((int)block.Offset).Take(block.Length).ToArray(), default);
        // Provider A's approval callback accepts every request, so only the signed route and the
        // pins decide what B may fetch.
        var providerA = new RelayPeerProvider(trust, (_, _) => Task.FromResult(true));
        providerA.Register(session, a, OrderedRelayContract.Hash(manifestBytes), blocksA);
        // A listens on all addresses because the route names A by the machine's LAN address, not
        // loopback.
        var listenerA = new TcpListener(IPAddress.Any, portA); listenerA.Start();
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    using var peer = await listenerA.AcceptTcpClientAsync();
                    using var tls = new SslStream(peer.GetStream());
                    // TLS 1.2 with certificate A and no client certificate; B has to pin A's
                    // fingerprint from the roster or route to accept it.
                    await tls.AuthenticateAsServerAsync(certificateA, false, SslProtocols.Tls12, false);
                    var first = new byte[4];
                    // ReadAsync may return fewer bytes than asked, so the loop keeps reading until
                    // all four opening bytes are in hand.
                    for (var read = 0; read < 4;) read += await tls.ReadAsync(first, read, 4 - read);
                    // The provider receives the stream together with the bytes already consumed
                    // from it.
                    await providerA.HandleHttpAsync(tls, first, stop.Token);
                }
            }
            catch (Exception) { }
        });

        // Central: the signed route from A to B, A's source status, and an ack computed from each report received.
        var reports = new List<RelaySourceReport>();
        var centralPort = FreePort();
        using var central = new HttpListener();
        central.Prefixes.Add($"http://127.0.0.1:{centralPort}/");
        central.Start();
        // Routes by the last path segment; null means no content (204), and any other value is
        // sent back as a 200 body.
        byte[]? Answer(string path, byte[] body)
        {
            var now = DateTimeOffset.UtcNow;
            switch (path.Split('/').Last())
            {
                case "prefetch-poll":
                    // The route lists A then B, names A as source and B as target, and is valid
                    // from now for 15 seconds.
                    var route = JsonSerializer.SerializeToUtf8Bytes(new RelayEnvelope(1, OrderedRelayContract.Protocol, "Utility", session, 1, [a, b], "store-lan", "nearest-preceding-ready-with-catch-up", a, "grant-a", b, "approval-b",
                        manifest.Sha256, OrderedRelayContract.Hash(manifestBytes), Convert.ToBase64String(manifestBytes), 1, [], now.ToString("O"), now.AddSeconds(15).ToString("O"), "key-1", b.CommandId, b.TransferAttemptId), OrderedRelayContract.Json);
                    // The signature is RSA-PSS with SHA-256 over
                    // RelayApprovalVerifier.SignatureInput of the serialized route, checked
                    // against the pinned key.
                    var signature = authority.SignData(RelayApprovalVerifier.SignatureInput(route), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
                    return JsonSerializer.SerializeToUtf8Bytes(new RelaySignedEnvelope(Convert.ToBase64String(route), Convert.ToBase64String(signature), "key-1", "RSA-PSS-SHA256", trust.PublicKeySha256), OrderedRelayContract.Json);
                case "status":
                    // A's source report lists every block index in the manifest, so B can fetch
                    // all of them from A.
                    var held = new RelaySourceReport(1, a.TransferAttemptId, 1, now.ToString("O"), [.. manifest.Blocks.Select(block => block.Index)], true);
                    return JsonSerializer.SerializeToUtf8Bytes(new RelaySourceState(session, 1, "active", "ready", now.ToString("O"), now.AddMinutes(5).ToString("O"), a, "grant-a", manifest.Sha256, OrderedRelayContract.Hash(manifestBytes),
                        held, b, "approval-b", 1, OrderedRelayContract.Protocol, b.CommandId, b.TransferAttemptId, true, false, false), OrderedRelayContract.Json);
                case "source-reports":
                    var report = JsonSerializer.Deserialize<RelaySourceReport>(body, OrderedRelayContract.Json)!;
                    lock (reports) reports.Add(report);
                    // The ack echoes the report's sequence and the hash of the exact body
                    // received.
                    return JsonSerializer.SerializeToUtf8Bytes(new RelayReportAck(true, false, session, b.DeviceId, report.Sequence, OrderedRelayContract.Hash(body), 1, now.ToString("O"), "active", "stored"), OrderedRelayContract.Json);
                default:
                    return null;   // no member discovery and no source bootstrap for this server: 204
            }
        }
        _ = Task.Run(async () =>
        {
            while (central.IsListening)
            {
                var context = await central.GetContextAsync();
                var body = new MemoryStream(); context.Request.InputStream.CopyTo(body);
                // Requests without the bearer credential get an empty answer, which the next line
                // turns into 401.
                var answer = context.Request.Headers["Authorization"] == "Bearer secret" ? Answer(context.Request.Url.AbsolutePath, body.ToArray()) : [];
                // Mapping: null becomes 204, empty becomes 401, anything else becomes 200.
                context.Response.StatusCode = answer is null ? 204 : answer.Length == 0 ? 401 : 200;
                if (answer is { Length: > 0 }) context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        });
        // The credential is protected with machine-scoped DPAPI, so the server can decrypt
        // "secret" and send it as the bearer token central checks.
        MachineCredentialFile.Write(Path.Combine(State, "central-agent.json"), JsonSerializer.Serialize(new
        {
            DeviceId = "device-b", ProtectedDeviceCredential = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("secret"), null, DataProtectionScope.LocalMachine)),
            ApiBaseUrl = $"http://127.0.0.1:{centralPort}/", OrganizationId = "store-1"
        }));

        try
        {
            // A comes before B in the roster, making A the preceding server B should fetch from.
            StartServer(portB, [new ServerNode("server-a", "a", [new ConnectionAddress(address, portA)], null, a.CertificateSha256), new ServerNode("server-b", "b", [new ConnectionAddress(address, portB)], null, pinB)]);
            // Waits up to about 30 seconds for a report that says the whole-file hash verified;
            // ToArray takes a snapshot because the central loop adds reports concurrently.
            for (var wait = 0; wait < 300 && !reports.ToArray().Any(report => report.WholeHashVerified); wait++) await Task.Delay(100);
            // FileShare.ReadWrite lets the copy be read while the running server may still hold
            // blocks.partial open.
            using (var copy = new FileStream(Path.Combine(State, "ordered-relay", session, b.TransferAttemptId, "blocks.partial"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var bytes = new byte[copy.Length]; copy.Read(bytes, 0, bytes.Length);
                // The durable copy must equal A's content byte for byte.
                Assert.Equal(content, bytes);
            }

            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, portB);
            // The callback accepts any server certificate, so only the HTTP answer is under test.
            using var relay = new SslStream(client.GetStream(), false, (_, _, _, _) => true);
            await relay.AuthenticateAsClientAsync("server-b");
            var request = Encoding.ASCII.GetBytes($"GET /api/v1/etc-relay/sessions/{session}/blocks/0 HTTP/1.1\r\nHost: {address}:{portB}\r\n\r\n");
            await relay.WriteAsync(request, 0, request.Length);
            // B's LAN port must answer this relay block request with 403 Forbidden as its first
            // status line.
            Assert.Equal("HTTP/1.1 403 Forbidden", new StreamReader(relay, Encoding.ASCII).ReadLine());
        }
        finally { listenerA.Stop(); }
    }

    [Fact]
    public void ARecoveryPauseForAnotherAgentImageKeepsTheServerDown()
    {
        // The pause is held by this live process, for an agent image other than the one starting.
        using var self = Process.GetCurrentProcess();
        // The pause names this running process by image path, pid, start time and image hash.
        var owner = self.ImageFileName!;
        // Uppercase hex of the SHA-256, without dashes.
        string Sha(Stream stream) => BitConverter.ToString(SHA256.Create().ComputeHash(stream)).Replace("-", "");
        string ownerSha; using (var image = File.OpenRead(owner)) ownerSha = Sha(image);
        Directory.CreateDirectory(Path.Combine(State, "recovery-control"));
        // ExpectedAgentSha256 does not match the hash of the file at Exe, so the pause applies to
        // a different agent image.
        File.WriteAllText(Path.Combine(State, "recovery-control", "update-pause.json"), JsonSerializer.Serialize(new
        {
            OperationId = "op-1", Pid = self.Id, StartTicks = self.HostStartTime.ToUniversalTime().Ticks, Path = owner, Sha256 = ownerSha,
            ExpectedAgentSha256 = new string('A', 64)
        }));

        // The server exits with 0 at once instead of starting.
        Assert.Equal(0, Run("--server"));
        Assert.Contains("AGENT_RECOVERY_PAUSE state=paused", File.ReadAllText(Path.Combine(top, "agent", "ETCAgent.log")));
        Assert.False(File.Exists(Path.Combine(State, "server-ready.json")));
        // Neither the ready file nor a server identity is written, so the pause is checked before
        // either is created.
        Assert.False(File.Exists(Path.Combine(Security, "server-identity.json")));
    }

    /// <summary>
    /// Each row names one field and a value that must make an otherwise valid diagnostic-only
    /// attestation unreadable.
    /// </summary>
    public static TheoryData<string, object?> WrongFields() => new()
    {
        { "schemaVersion", 3 },
        { "readiness", "ready" },
        { "operationalReady", true },
        { "registrationState", "bound" },
        { "reasonCode", null },
    };

    [Theory, MemberData(nameof(WrongFields))]
    public void StartupAttestationIsRefusedWhenAFieldIsWrong(string field, object? value)
    {
        // As the server writes it, then one field changed; a diagnostic-only server must give an identity- reason.
        var written = new Dictionary<string, object?>
        {
            ["schemaVersion"] = 2, ["pid"] = 1, ["executable"] = Exe, ["startedAt"] = DateTimeOffset.UtcNow.ToString("O"), ["etcRoot"] = Root,
            ["readiness"] = "diagnostic-only", ["operationalReady"] = false, ["registrationState"] = "key-missing", ["reasonCode"] = "identity-v2-key-missing"
        };
        // The unchanged diagnostic-only attestation is verified, so a later Unknown comes only
        // from the one replaced field.
        Assert.True(AgentStartupReadiness.Read(JsonSerializer.SerializeToElement(written), true).StartupVerified);
        written[field] = value;
        // Replacing any single field, including setting reasonCode to null, must give exactly
        // AgentStartupReadiness.Unknown.
        Assert.Equal(AgentStartupReadiness.Unknown, AgentStartupReadiness.Read(JsonSerializer.SerializeToElement(written), true));
    }

    [Theory]
    [InlineData("--start-agent")]
    [InlineData("--ensure-running")]
    public void StartRequestsStartTheServerAndExit(string argument)
    {
        ProcessStartInfo? started = null;
        // The start delegate captures the ProcessStartInfo instead of launching a process;
        // returning null is enough for success.
        Assert.Equal(0, AgentProgram.Run([argument], Exe, State, mutex, stop.Token, start => { started = start; return null; }));
        // The start must run Exe with --server, from the executable's folder and without shell
        // execute.
        Assert.Equal((Exe, "--server", Path.GetDirectoryName(Exe), false), (started!.FileName, started.Arguments, started.WorkingDirectory, started.UseShellExecute));
        // When starting throws, the request exits with 1.
        Assert.Equal(1, AgentProgram.Run([argument], Exe, State, mutex, stop.Token, _ => throw new IOException("no start")));
    }

    [Fact]
    public void TrayAndUnknownArgumentsExit64()
    {
        Assert.Equal(AgentProgram.UsageError, Run("--tray"));
        // Both --tray and an empty argument list are usage errors.
        Assert.Equal(AgentProgram.UsageError, Run());
    }
}

/// <summary>
/// Tests in the same xUnit collection do not run in parallel with each other.
/// </summary>
[Collection("updater console")]
public class AgentUpdateUtilityTests
{
    [Fact]
    public void UpdateUtilityOpensTheManualUpdateWindowForThatUtility()
    {
        // FirstWindow runs the call and returns its exit code together with the title and button
        // texts of the first window it opened.
        var (code, title, buttons) = TestDisplay.FirstWindow(() => AgentProgram.Run(["--update-utility", "DeskTop"]));
        Assert.Equal(0, code);
        // The title joins the utility name and the machine name.
        Assert.Equal("DeskTop 수동 업데이트 · " + Environment.MachineName, title);
        Assert.Contains("이 서버에 업데이트", buttons);
    }
}
