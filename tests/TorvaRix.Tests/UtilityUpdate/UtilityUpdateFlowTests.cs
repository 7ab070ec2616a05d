using System.Net;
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
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    readonly string top = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hutility-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly byte[] payload = Encoding.UTF8.GetBytes("new FireChanger build");
    string Root => Directory.CreateDirectory(Path.Combine(top, "etc")).FullName;
    string State => Path.Combine(top, "state");
    string Agent => Directory.CreateDirectory(Path.Combine(top, "agent")).FullName;
    public void Dispose() => Directory.Delete(top, true);

    sealed class Central(Func<HttpRequestMessage, string, string> answer) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            new(HttpStatusCode.OK) { Content = new StringContent(answer(request, await request.Content!.ReadAsStringAsync()), Encoding.UTF8, "application/json") };
    }

    (string Operation, string Path, string Sha) Intent(string? tamper = null)
    {
        var helper = System.IO.Path.Combine(top, "helper.exe"); File.WriteAllBytes(helper, [7]);
        var operation = "LOCAL-" + Guid.NewGuid().ToString("N");
        var intent = new LocalUserUpdateIntent(1, operation, Root, "FireChanger", Release(payload), "S-1-22-1-0", "S-1-5-5-0-0",
            System.Diagnostics.Process.GetCurrentProcess().SessionId, DateTimeOffset.UtcNow, Hex([7]));
        var bytes = JsonSerializer.SerializeToUtf8Bytes(intent, Web); var path = System.IO.Path.Combine(top, "intent.json"); File.WriteAllBytes(path, bytes);
        if (tamper != null) File.WriteAllText(path, File.ReadAllText(path).Replace("\"install\"", tamper));
        return (operation, path, Hex(bytes));
    }

    Task<int> Helper((string Operation, string Path, string Sha) intent) => UtilityUpdateUserHandoff.ExecuteHelperAsync(intent.Operation, intent.Path, intent.Sha, State, Agent,
        Path.Combine(top, "helper.exe"), (file, output, ct) => output.WriteAsync(payload, 0, payload.Length, ct), _ => { });

    [Fact]
    public async Task HelperInstallsTheAuthorizedReleaseAsALocalUserOperation()
    {
        var intent = Intent();
        Assert.Equal(0, await Helper(intent));
        Assert.Equal(payload, File.ReadAllBytes(Path.Combine(Root, "FireChanger", "FireChanger.exe")));
        var result = UtilityUpdateOperation.Inspect(Root, State, intent.Operation, UtilityUpdateOperation.ReleaseDigest(Release(payload)), "local-user");
        Assert.Equal(("installed", "local-recorded", true), (result.Outcome, result.ReportState, result.FilesVerified));
    }

    [Fact]
    public async Task HelperRefusesAnIntentWhoseBytesDifferFromTheSha()
    {
        Assert.Equal(65, await Helper(Intent("\"recover\"")));
        Assert.Equal(65, await Helper(Intent() with { Operation = "LOCAL-other" }));
        Assert.False(Directory.Exists(State));
        Assert.False(File.Exists(Path.Combine(Root, "FireChanger", "FireChanger.exe")));
    }

    [Fact]
    public async Task CentralHostAdmitsThroughTheServiceAndReportsSaved()
    {
        var posted = new List<string>();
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
        var host = new UtilityUpdateHttpHost(client, Agent, (release, file, destination, ct) => { File.WriteAllBytes(destination, payload); return Task.CompletedTask; }, null);
        var result = await UtilityUpdateOperation.RunAsync(Root, State, "ETCC-hutility", Release(payload), host);
        Assert.Equal(("installed", "Saved", "not-requested"), (result.Outcome, result.ReportState, result.LaunchObservation));
        Assert.Equal(["admissions", "admissions", "receipts"], posted.Select(Path.GetFileName));
    }

    [Fact]
    public async Task MetricsUploadOnlyThisAttemptsSegments()
    {
        var identity = new UtilityTransferIdentity("ETCC-hutility", Guid.NewGuid().ToString("N"), "store", "node", "device", "approval");
        string file = Hex(payload), manifest = Hex([1]), directory = Path.Combine(top, "metrics");
        TransferLogEvent Event(string operation) => new(1, Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, "Utility", "store", "node", operation, identity.AttemptId,
            TransferUse.ProgramUpdate, TransferNetwork.StoreLan, file, manifest, TransferLogPhase.Started, "approved-receive", 0, 0);
        var segments = new TransferLogSegments(directory);
        var segment = await segments.AppendAsync([Event(identity.OperationId)]);
        using var transport = UtilityBlockTransport.Fixture(new Central((request, body) =>
        {
            var samples = JsonDocument.Parse(body).RootElement.GetProperty("samples").EnumerateArray();
            return JsonSerializer.Serialize(new { accepted = samples.Select(s => new { sampleId = s.GetProperty("sampleId").GetString(), payloadSha256 = s.GetProperty("payloadSha256").GetString() }) });
        }));
        var endpoint = new Uri("https://agent-api.example/commands/ETCC-hutility/transfer-grants/approval/metrics");
        await UtilityTransferMetrics.FlushAsync(directory, endpoint, transport, identity, file, manifest, default, false);
        Assert.True(File.Exists(segment + ".acks.jsonl"));
        await segments.AppendAsync([Event("ETCC-other")]);
        await Assert.ThrowsAsync<InvalidDataException>(() => UtilityTransferMetrics.FlushAsync(directory, endpoint, transport, identity, file, manifest, default, false));
    }

    [Fact]
    public async Task LocalCandidateIsBuiltCheckedAndRefusedOnceItsPayloadChanges()
    {
        var input = Directory.CreateDirectory(Path.Combine(top, "input")).FullName; File.WriteAllBytes(Path.Combine(input, "FireChanger.exe"), payload);
        var candidate = await UtilityUpdateLocalCandidate.BuildUtilityAsync(input, Path.Combine(top, "candidate"), Release(payload), new string('A', 64));
        Assert.Equal("FireChanger", UtilityUpdateLocalCandidate.Preview(candidate).Candidate.Product);
        File.AppendAllText(Path.Combine(top, "candidate", "payload", "FireChanger", "FireChanger.exe"), "!");
        Assert.Equal("candidate-local-file-changed", Assert.Throws<IOException>(() => UtilityUpdateLocalCandidate.Preview(candidate)).Message);
    }
}
