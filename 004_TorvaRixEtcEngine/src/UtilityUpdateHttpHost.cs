using System.Net.Http.Json;
using System.Text.Json;

namespace TorvaRix.EtcEngine;

/// <summary>
/// The central authority of a utility update operation, reached through an already authenticated
/// agent client whose BaseAddress is the agent API. Admission and receipts go to the operation's
/// endpoints; stop and quiescence demands are the native policy's.
/// </summary>
public sealed class UtilityUpdateHttpHost(
    HttpClient client,
    string agentStateRoot,
    Func<ManualUtilityUpdate.Manifest, ManualUtilityUpdate.Item, string, CancellationToken, Task> receive,
    Func<string, ManualUtilityUpdate.Manifest, CancellationToken, Task<string>>? observeLaunch) : IUtilityUpdateOperationHost
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public DateTimeOffset Now => DateTimeOffset.UtcNow;
    public string AuthorityKind => "central";
    public void Protect(string directory) => AgentUpdateReceipts.ProtectDirectory(directory);
    static string Operation(string operationId) => "/api/v2/etc-agent/update-operations/" + Uri.EscapeDataString(operationId) + "/";
    public Task<UtilityUpdateGrant> AdmitAsync(UtilityUpdateAdmission request, CancellationToken ct) =>
        PostAsync<UtilityUpdateGrant>(Operation(request.OperationId) + "admissions", request, ct);
    public void DemandNoManualStop() => UtilityUpdateNativePolicy.DemandNoManualStop(agentStateRoot);
    public Task ReceiveAsync(ManualUtilityUpdate.Manifest release, ManualUtilityUpdate.Item file, string destination, CancellationToken ct) =>
        receive(release, file, destination, ct);
    public void DemandQuiescent(string targetRoot, ManualUtilityUpdate.Manifest release) => UtilityUpdateNativePolicy.DemandQuiescent(targetRoot, release);
    /// <summary>Without an observer the launch is not requested.</summary>
    public Task<string> ObserveLaunchAsync(string targetRoot, ManualUtilityUpdate.Manifest release, CancellationToken ct) =>
        observeLaunch?.Invoke(targetRoot, release, ct) ?? Task.FromResult("not-requested");
    /// <summary>The caller checks that the ack echoes the receipt and says Saved.</summary>
    public Task<UtilityUpdateAck> ReportAsync(UtilityUpdateReceipt receipt, CancellationToken ct) =>
        PostAsync<UtilityUpdateAck>(Operation(receipt.OperationId) + "receipts", receipt, ct);

    /// <summary>Answers over 64 KiB are refused before they are parsed.</summary>
    async Task<T> PostAsync<T>(string path, object body, CancellationToken ct)
    {
        using var response = await client.PostAsJsonAsync(path, body, Json, ct);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync();
        if (bytes.Length > 65536) throw new InvalidDataException("update-authority-response-limit");
        return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException("update-authority-response-empty");
    }
}
