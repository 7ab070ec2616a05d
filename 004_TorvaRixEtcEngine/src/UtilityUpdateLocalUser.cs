using System.Net.Http.Json;
using System.Security.Principal;
using System.Text.Json;

namespace TorvaRix.EtcEngine;

/// <summary>
/// Manual update of one utility on this server under the local user's own authorization: the
/// release comes from the manual feed, the user confirms it, and the elevated updater helper
/// receives, verifies and replaces the files as a LOCAL- operation. Nothing is reported as
/// centrally approved or Saved.
/// </summary>
public static class UtilityUpdateLocalUser
{
    internal const string Feed = "https://www.updates.example/downloads/etc-utilities/manual/";

    public static async Task<string> RunAsync(string root, string utility, Func<ManualUtilityUpdate.Manifest, Task<bool>> confirm, Func<ManualUtilityUpdate.Progress, Task> progress)
    {
        ManualUtilityUpdate.FileNames(utility);
        root = UtilitySuiteInstaller.Core.SuiteEngine.ValidateTargetRoot(root);
        await progress(new(5, "업데이트 정보 확인", Feed + utility + "/latest.json"));
        ManualUtilityUpdate.Manifest release;
        // Redirects are not followed, so only the feed address itself answers.
        using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(2) })
            release = await http.GetFromJsonAsync<ManualUtilityUpdate.Manifest>(Feed + Uri.EscapeDataString(utility) + "/latest.json", UtilityUpdateUserHandoff.Json)
                ?? throw new IOException("유틸리티 업데이트 정보가 없습니다.");
        ManualUtilityUpdate.Validate(release, utility);
        if (release.SchemaVersion != 2) throw new IOException("update-v2-release-required");
        await progress(new(15, "사용자 확인 대기", "release=" + UtilityUpdateOperation.ReleaseDigest(release)));
        // Nothing is written before the user says yes.
        if (!await confirm(release)) throw new OperationCanceledException("사용자가 업데이트를 취소했습니다. 파일은 변경하지 않았습니다.");
        var operation = "LOCAL-" + Guid.NewGuid().ToString("N");
        await progress(new(30, "관리자 권한 도우미에서 다운로드·검증·교체", operation));
        var result = await HandOffAsync(root, operation, release, "install");
        await progress(new(100, "파일 교체 확인", result.StatePath));
        return $"원 ID {operation} · 결과 {result.Outcome} · 파일 확인 {result.FilesVerified} · 수신 {result.ReceivedFiles} · 재사용 {result.ReusedFiles} · 기록 {result.ReportState} · {result.StatePath}";
    }

    /// <summary>
    /// Recovers or re-records an earlier local-user operation through the same helper; it never
    /// installs anything new.
    /// </summary>
    public static Task<UtilityUpdateOperationResult> RecoverOriginalAsync(string root, UtilityUpdateOperationReview item, CancellationToken ct)
    {
        root = UtilitySuiteInstaller.Core.SuiteEngine.ValidateTargetRoot(root);
        var release = UtilityUpdateOperation.LocalRecoveryRelease(root, UtilityUpdateUserHandoff.StateRoot, item.OperationId, item.ReleaseSha256);
        return HandOffAsync(root, item.OperationId, release, "recover", ct);
    }

    static async Task<UtilityUpdateOperationResult> HandOffAsync(string root, string operation, ManualUtilityUpdate.Manifest release, string action, CancellationToken ct = default)
    {
        var helper = Path.Combine(root, UtilityUpdateUserHandoff.HelperName);
        if (!File.Exists(helper)) throw new FileNotFoundException("ETC 폴더에 업데이트 도우미가 없습니다: " + helper);
        string actor, logon;
        using (var identity = WindowsIdentity.GetCurrent()) { actor = identity.UserSidValue; logon = identity.LogonSidValue; }
        var intent = new LocalUserUpdateIntent(1, operation, root, release.Utility, release, actor, logon, System.Diagnostics.Process.GetCurrentProcess().SessionId,
            DateTimeOffset.UtcNow, UtilitySuiteInstaller.Core.SuiteEngine.HashFile(helper), action);
        var code = await UtilityUpdateUserHandoff.HandOffAsync(intent, ct);
        UtilityUpdateOperationResult result;
        try { result = UtilityUpdateOperation.Inspect(root, UtilityUpdateUserHandoff.StateRoot, operation, UtilityUpdateOperation.ReleaseDigest(release), "local-user"); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { throw new IOException("업데이트 도우미 종료 코드 " + code + " · 원 작업 기록을 확인하지 못했습니다.", error); }
        if (code != 0) throw new IOException($"업데이트 도우미 종료 코드 {code} · 결과 {result.Outcome} · 복구 {result.RecoveryState} · {result.StatePath}");
        return result;
    }

    /// <summary>
    /// The local-user authority: the user's confirmation is the admission, so grants are issued here
    /// for exactly the requested binding, and receipts are recorded beside the journal.
    /// </summary>
    internal sealed class LocalUserHost(string stateRoot, string agentStateRoot, Func<ManualUtilityUpdate.Item, Stream, CancellationToken, Task>? download) : IUtilityUpdateOperationHost
    {
        public DateTimeOffset Now => DateTimeOffset.UtcNow;
        public string AuthorityKind => "local-user";
        public void Protect(string directory) => AgentUpdateReceipts.ProtectDirectory(directory);
        public Task<UtilityUpdateGrant> AdmitAsync(UtilityUpdateAdmission request, CancellationToken ct)
        {
            var now = Now;
            return Task.FromResult(new UtilityUpdateGrant(2, request.OperationId, "LOCAL-GRANT-" + Guid.NewGuid().ToString("N"), request.Utility, request.ReleaseId,
                request.Channel, request.ReleaseSha256, request.InventorySha256, request.PlanSha256, request.Phase, now, now.AddSeconds(request.Phase == "apply" ? 45 : 300), true));
        }
        public void DemandNoManualStop() => UtilityUpdateNativePolicy.DemandNoManualStop(agentStateRoot);
        /// <summary>RunAsync checks the received file against the release.</summary>
        public async Task ReceiveAsync(ManualUtilityUpdate.Manifest release, ManualUtilityUpdate.Item file, string destination, CancellationToken ct)
        {
            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, true);
            await (download ?? UtilityInstallService.DownloadAsync)(file, output, ct);
        }
        public void DemandQuiescent(string targetRoot, ManualUtilityUpdate.Manifest release) => UtilityUpdateNativePolicy.DemandQuiescent(targetRoot, release);
        /// <summary>The local path does not start the utility; the user checks the next run.</summary>
        public Task<string> ObserveLaunchAsync(string targetRoot, ManualUtilityUpdate.Manifest release, CancellationToken ct) => Task.FromResult("not-requested");
        public Task<UtilityUpdateAck> ReportAsync(UtilityUpdateReceipt receipt, CancellationToken ct)
        {
            var directory = Path.Combine(stateRoot, "local-receipts"); Protect(directory);
            var path = Path.Combine(directory, receipt.ReceiptId + ".json"); ManualUtilityUpdate.CheckPath(path);
            var bytes = UtilityUpdateOperation.Canonical(receipt);
            // Write-once: a second report of the same receipt finds the same bytes.
            if (File.Exists(path)) { if (!File.ReadAllBytes(path).SequenceEqual(bytes)) throw new IOException("local-receipt-conflict"); }
            else using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { output.Write(bytes); output.Flush(true); }
            return Task.FromResult(new UtilityUpdateAck(receipt.OperationId, receipt.ReceiptId, receipt.ReceiptSha256, "LocalRecorded"));
        }
    }
}
