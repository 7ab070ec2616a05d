using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using TorvaRix.EtcAgent;
using TorvaRix.EtcEngine;
using TorvaRix.Tests.Updater;
using Xunit;

namespace TorvaRix.Tests.Agent;

/// <summary>
/// Each start of ETCAgent.exe through the program's own dispatch, with its executable, state folder and mutex in a
/// temporary folder instead of the machine's.
/// </summary>
public class AgentProgramTests : IDisposable
{
    readonly string top = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hagent-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly string mutex = @"Global\TorvaRix.Tests." + Guid.NewGuid().ToString("N");
    readonly CancellationTokenSource stop = new();
    string Exe => Path.Combine(top, "agent", "ETCAgent.exe");
    string Root => Path.Combine(top, "ETC");
    string State => Path.Combine(top, "TorvaRix", "ETCAgent");
    string Security => Path.Combine(State, "management-security");

    public AgentProgramTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Exe)!);
        File.WriteAllText(Exe, "agent image");
        File.WriteAllText(Path.Combine(top, "agent", AgentInstallation.RootMarker), Root);
    }

    public void Dispose()
    {
        stop.Cancel();
        try { Directory.Delete(top, true); } catch (IOException) { }
    }

    int Run(params string[] args) => AgentProgram.Run(args, Exe, State, mutex, stop.Token);

    /// <summary>Starts --server on a free port and waits for its server-ready.json.</summary>
    (Task<int> Server, int Port, JsonElement Ready) StartServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        new NetworkSettings { ListenPort = port }.Save(Root);
        var server = Task.Run(() => Run("--server"));
        var ready = Path.Combine(State, "server-ready.json");
        for (var wait = 0; wait < 300 && !File.Exists(ready) && !server.IsCompleted; wait++) Thread.Sleep(100);
        Assert.True(File.Exists(ready), File.Exists(Path.Combine(top, "agent", "ETCAgent.log")) ? File.ReadAllText(Path.Combine(top, "agent", "ETCAgent.log")) : "no log");
        using var document = JsonDocument.Parse(File.ReadAllBytes(ready));
        return (server, port, document.RootElement.Clone());
    }

    static async Task<(string? ServerId, string? Fingerprint)> Identify(int port)
    {
        string? approved = null;
        var client = new LocalClient(approveFirstConnection: (_, fingerprint) => (approved = fingerprint) is not null);
        var node = (await client.SendNodeAsync(new ServerNode(null, "agent", [new ConnectionAddress("127.0.0.1", port)]), new WireRequest("identity"))).Node;
        Assert.Equal(approved, node.CertificateSha256);
        return (node.ServerId, node.CertificateSha256);
    }

    [Fact]
    public async Task ServerListensWritesItsStartupAttestationAndASecondServerExits()
    {
        var (server, port, ready) = StartServer();
        using var self = Process.GetCurrentProcess();
        Assert.Equal(new AgentStartupReadiness(true, true, "legacy-compatible", "candidate", "identity-v2-registration-pending"), AgentStartupReadiness.Read(ready, true));
        Assert.Equal((2, self.Id, Exe, Root), (ready.GetProperty("schemaVersion").GetInt32(), ready.GetProperty("pid").GetInt32(), ready.GetProperty("executable").GetString(), ready.GetProperty("etcRoot").GetString()));
        Assert.Equal(self.HostStartTime.ToUniversalTime().Ticks, DateTimeOffset.Parse(ready.GetProperty("startedAt").GetString()!).UtcTicks);

        using (var identity = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(Security, "server-identity.json"))))
        {
            var root = identity.RootElement;
            Assert.Equal(DeviceHardwareSignal.Read(), root.GetProperty("hardwareKey").GetString());
            using var certificate = LocalTls.LoadExisting(Security);
            Assert.Equal((root.GetProperty("serverId").GetString(), LocalTls.Fingerprint(certificate)), await Identify(port));
        }
        Assert.True(ConsoleHost.IsServer(top));

        Assert.Equal(0, Run("--server"));
        Assert.Contains("SERVER_MUTEX_DUPLICATE_BLOCKED", File.ReadAllText(Path.Combine(top, "agent", "ETCAgent.log")));
        Assert.False(server.IsCompleted);
        stop.Cancel();
        Assert.Equal(0, await server);
    }

    [Fact]
    public async Task AnExistingCertificateIdentityAndMarkerAreNeverReplaced()
    {
        string fingerprint;
        using (var certificate = LocalTls.LoadOrCreate(Security, allowCreate: true)) fingerprint = LocalTls.Fingerprint(certificate)!;
        var identity = "{\"serverId\":\"kept-server\",\"hardwareKey\":\"000000000000000000000000\",\"createdAt\":\"2020-01-01T00:00:00+00:00\"}";
        File.WriteAllText(Path.Combine(Security, "server-identity.json"), identity);
        File.WriteAllText(Path.Combine(State, "server.marker"), "kept");

        var (_, port, _) = StartServer();
        Assert.Equal(("kept-server", fingerprint), await Identify(port));
        Assert.Equal(identity, File.ReadAllText(Path.Combine(Security, "server-identity.json")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(State, "server.marker")));
    }

    [Fact]
    public void ARecoveryPauseForAnotherAgentImageKeepsTheServerDown()
    {
        // The pause is held by this live process, for an agent image other than the one starting.
        using var self = Process.GetCurrentProcess();
        var owner = self.ImageFileName!;
        string Sha(Stream stream) => BitConverter.ToString(SHA256.Create().ComputeHash(stream)).Replace("-", "");
        string ownerSha; using (var image = File.OpenRead(owner)) ownerSha = Sha(image);
        Directory.CreateDirectory(Path.Combine(State, "recovery-control"));
        File.WriteAllText(Path.Combine(State, "recovery-control", "update-pause.json"), JsonSerializer.Serialize(new
        {
            OperationId = "op-1", Pid = self.Id, StartTicks = self.HostStartTime.ToUniversalTime().Ticks, Path = owner, Sha256 = ownerSha,
            ExpectedAgentSha256 = new string('A', 64)
        }));

        Assert.Equal(0, Run("--server"));
        Assert.Contains("AGENT_RECOVERY_PAUSE state=paused", File.ReadAllText(Path.Combine(top, "agent", "ETCAgent.log")));
        Assert.False(File.Exists(Path.Combine(State, "server-ready.json")));
        Assert.False(File.Exists(Path.Combine(Security, "server-identity.json")));
    }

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
        Assert.True(AgentStartupReadiness.Read(JsonSerializer.SerializeToElement(written), true).StartupVerified);
        written[field] = value;
        Assert.Equal(AgentStartupReadiness.Unknown, AgentStartupReadiness.Read(JsonSerializer.SerializeToElement(written), true));
    }

    [Theory]
    [InlineData("--start-agent")]
    [InlineData("--ensure-running")]
    public void StartRequestsStartTheServerAndExit(string argument)
    {
        ProcessStartInfo? started = null;
        Assert.Equal(0, AgentProgram.Run([argument], Exe, State, mutex, stop.Token, start => { started = start; return null; }));
        Assert.Equal((Exe, "--server", Path.GetDirectoryName(Exe), false), (started!.FileName, started.Arguments, started.WorkingDirectory, started.UseShellExecute));
        Assert.Equal(1, AgentProgram.Run([argument], Exe, State, mutex, stop.Token, _ => throw new IOException("no start")));
    }

    [Fact]
    public void TrayAndUnknownArgumentsExit64()
    {
        Assert.Equal(AgentProgram.UsageError, Run("--tray"));
        Assert.Equal(AgentProgram.UsageError, Run());
    }
}

[Collection("updater console")]
public class AgentUpdateUtilityTests
{
    [Fact]
    public void UpdateUtilityOpensTheManualUpdateWindowForThatUtility()
    {
        var (code, title, buttons) = TestDisplay.FirstWindow(() => AgentProgram.Run(["--update-utility", "DeskTop"]));
        Assert.Equal(0, code);
        Assert.Equal("DeskTop 수동 업데이트 · " + Environment.MachineName, title);
        Assert.Contains("이 서버에 업데이트", buttons);
    }
}
