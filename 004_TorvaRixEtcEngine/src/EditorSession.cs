using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace TorvaRix.EtcEngine;
public static class EditorSession
{
    internal static void ValidateBaseline(Snapshot baseline, Snapshot current, List<SettingFile> files, List<string> deleted)
    {
        if (baseline == null)
            throw new InvalidOperationException("편집 기준값을 확인할 수 없습니다. 서버에서 다시 불러온 후 변경하세요.");
        // Submitted and deleted paths are deduplicated case-insensitively, so each path is
        // compared once.
        foreach (string path in files.Select(f => f.Path).Concat(deleted).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string normalized = SettingsStore.Normalize(path);
            string? baselineHash = baseline.Files.FirstOrDefault(f => f.Path.Equals(normalized, StringComparison.OrdinalIgnoreCase))?.Sha256;
            string? currentHash = current.Files.FirstOrDefault(f => f.Path.Equals(normalized, StringComparison.OrdinalIgnoreCase))?.Sha256;
            // A path missing from both snapshots gives two nulls and counts as unchanged.
            if (!string.Equals(baselineHash, currentHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("편집 중 서버 설정이 변경됐습니다. 초안은 보존됩니다. 서버에서 다시 불러온 뒤 변경 내용을 확인하세요.");
        }
    }
    internal static Dictionary<string, string> BaselineHashes(Snapshot snapshot) =>
        snapshot.Files.ToDictionary(f => SettingsStore.Normalize(f.Path), f => f.Sha256, StringComparer.OrdinalIgnoreCase);

    internal static void ValidateBaselineBinding(
        Snapshot? baseline,
        string? baselineId,
        string? serverKey,
        EditorSubmission request,
        string currentServerKey)
    {
        // If the primary server key differs from the one recorded at load, the baseline belongs to
        // another server and is rejected.
        if (baseline == null || serverKey != currentServerKey)
            throw new InvalidOperationException("대표 서버 편집 기준이 없습니다. 원래 서버에서 기준을 확인하세요.");
        // A request with neither a baseline id nor hashes is checked only for a loaded baseline
        // and an unchanged primary server key.
        if (request.BaselineId == null && request.Hashes == null)
            return;
        Dictionary<string, string> expected = BaselineHashes(baseline);
        HashSet<string> submittedPaths = (request.Files ?? new()).Select(f => SettingsStore.Normalize(f.Path))
            .Concat((request.DeletedPaths ?? new()).Select(SettingsStore.Normalize)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Extra hash keys are allowed only with a null value and only for a path being submitted
        // or deleted, which is how a file added after loading is declared. Every baseline hash
        // must be echoed with the same value, and the baseline id must match the current load.
        if (request.BaselineId != baselineId || request.Hashes == null ||
            request.Hashes.Count < expected.Count ||
            expected.Any(f => !request.Hashes.TryGetValue(f.Key, out string? value) ||
                !string.Equals(value, f.Value, StringComparison.OrdinalIgnoreCase)) ||
            request.Hashes.Any(f => !expected.ContainsKey(f.Key) && (f.Value != null || !submittedPaths.Contains(SettingsStore.Normalize(f.Key)))))
            throw new InvalidOperationException("원래 대표 서버 편집 기준이 일치하지 않습니다. 초안은 보존됩니다.");
    }
    internal static EditorReply SyncReply(SyncReport report)
    {
        // "saved" needs a complete report with at least one server and every server successful. A
        // complete report with no servers is still "partial".
        string status = !report.Complete || report.Servers.Count == 0 || !report.Servers.All(r => r.Success)
            ? report.State == "cancelled" ? "cancelled" : "partial"
            : "saved";
        return new(status, report.Message + " · 자리 적용 확인은 별도", report.Servers, RequestId: report.Revision);
    }
    /// <summary>
    /// A failed "apply-status" check says nothing about the original save, so it is reported as
    /// "unknown" rather than "failed".
    /// </summary>
    internal static EditorReply FailureReply(EditorSubmission? request, string message, string? lastRequestId = null) =>
        new(request?.Action == "apply-status" ? "unknown" : "failed", message, RequestId: request?.RequestId ?? lastRequestId);
    internal static EditorReply PublishFailure(Exception error, string message, string requestId, bool mayHaveSubmitted) =>
        new(mayHaveSubmitted ? "unknown" : "failed", message, RequestId: requestId)
        {
            Acceptance = mayHaveSubmitted ? null : "not-accepted",
        };

    internal static EditorReply AuthenticationCancelled(
        EditorSubmission request,
        string? previousRequestId = null,
        bool mayHaveSubmitted = false)
    {
        // Resending the last submitted request id counts as uncertain, because that request may
        // already have reached the server.
        bool uncertain = mayHaveSubmitted
            || request.Action == "apply-status"
            || (request.RequestId != null && request.RequestId == previousRequestId);
        return new EditorReply(
            uncertain ? "unknown" : "cancelled",
            uncertain ? "관리자 인증 취소 · 원래 저장 결과는 미확인입니다."
                      : "관리자 인증 취소 · 서버 설정은 변경하지 않았습니다.",
            RequestId: request.RequestId ?? previousRequestId)
        {
            Acceptance = !uncertain && request.Action == "apply" ? "not-accepted" : null,
        };
    }

    /// <summary>
    /// An exception from the presentation step never changes the server status, only the message.
    /// </summary>
    internal static EditorReply PresentReply(EditorReply received, Action presentation)
    {
        try
        {
            presentation();
            return received;
        }
        catch
        {
            return received with
            {
                Message = received.Message + " · 결과 화면 처리 확인 필요 (서버 응답 상태는 유지됨)",
            };
        }
    }

    private static void EmitReply(StreamWriter output, EditorReply result)
    {
        // One reply per line, flushed at once so the reader is not left waiting on a buffered
        // reply.
        output.WriteLine(JsonSerializer.Serialize(result, EngineJson.OptionsCompact));
        output.Flush();
    }
    private static Snapshot LoadEditBaseline(string root, ConsoleAccess access, string utility,
        ref string? baselineId, ref string? baselineServerKey)
    {
        ServerNode node = PublishClient.Primary(NetworkSettings.Load(root));
        LocalClient client = access.Client(); client.AssetRoot = root;
        WireResponse response = client.SendNodeAsync(node, new WireRequest("snapshot", utility)).GetAwaiter().GetResult().Item1;
        Snapshot baseline = response.Snapshot ?? throw new IOException("대표 서버 설정 응답이 없습니다.");
        // Each load gets a new id, so hashes echoed from an earlier load fail the binding check.
        baselineId = Guid.NewGuid().ToString("N");
        baselineServerKey = node.Key;
        return baseline;
    }

    public static void ValidateSubmission(string utility, List<SettingFile> files, List<string>? deletedPaths = null)
    {
        UtilityCatalog.ValidateUtility(utility);
        // Rejects the aggregate names, an empty submission with no files and no deletions, and any
        // file at the Controller's first settings path.
        if (utility is "all" or "Controller" ||
            (files.Count == 0 && (deletedPaths == null || deletedPaths.Count == 0)) ||
            files.Any(f => SettingsStore.Normalize(f.Path) == SettingsStore.ControllerFile))
            throw new InvalidOperationException("개별 편집기는 해당 유틸리티 설정만 제출할 수 있습니다.");
        // The generated request id exists only to build the request for validation.
        SettingsStore.ValidateFiles(new ApplyRequest(Guid.NewGuid().ToString("N"), utility, files, new(), deletedPaths, false, null));
    }

    public static int Run(string root, string utility, Action<string>? audit = null)
    {
        StreamWriter? output = null;
        ConsoleAccess? access = null;
        Snapshot? editBaseline = null;
        string? baselineId = null, baselineServerKey = null, lastSubmittedRequestId = null;
        try
        {
            using StreamReader input = new(Console.OpenStandardInput(), new UTF8Encoding(false, true));
            using StreamWriter writer = new(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            output = writer;
            audit?.Invoke("PIPE_READY utility=" + utility);
            Application.EnableVisualStyles();
            UtilityCatalog.ValidateUtility(utility);
            void write(EditorReply result)
            {
                if (output == null)
                    throw new IOException("편집 세션 출력 파이프를 열지 못했습니다.");
                EmitReply(output, result);
            }
            Snapshot baseline()
            {
                return editBaseline = LoadEditBaseline(root, access!, utility, ref baselineId, ref baselineServerKey);
            }
            if (utility is "all" or "Controller")
                throw new InvalidOperationException("개별 유틸리티 이름이 필요합니다.");
            write(new("ready", "로컬 편집 준비 완료 · 서버 저장 시 관리자 인증"));
            audit?.Invoke("READY_SENT utility=" + utility);
            string? line;
            while ((line = input.ReadLine()) != null)
            {
                EditorSubmission? request = null;
                bool authenticated = false;
                try
                {
                    // 67108864 characters is 64 MiB of text. The line is already fully read by
                    // this point.
                    if (line.Length > 67108864)
                        throw new InvalidOperationException("설정 제출 크기 제한 초과");
                    request = JsonSerializer.Deserialize<EditorSubmission>(line, EngineJson.Options)
                        ?? throw new InvalidOperationException("설정 제출 형식 오류");
                    if (request.RequestId is { Length: > 64 })
                        throw new InvalidOperationException("저장 요청번호가 너무 깁니다.");
                    // When present, "apply" ids must be 32 hex digits with no dashes, the same "N"
                    // form used for generated ids.
                    if (request.Action == "apply" && request.RequestId != null && !Guid.TryParseExact(request.RequestId, "N", out _))
                        throw new InvalidOperationException("저장 요청번호 형식 오류");
                    if (request.Action == "close")
                    {
                        audit?.Invoke("CLOSE_RECEIVED utility=" + utility);
                        return 0;
                    }
                    // Image staging is local only, so it runs without administrator
                    // authentication.
                    if (request.Action == "stage-image" && utility == "DeskTop")
                    {
                        ImageChunk ready = ImageAssets.Stage(root, request.Image ?? throw new IOException("이미지 정보 없음"));
                        write(new("staged", "로컬 전송 준비 · 서버 쓰기 없음", ImageOffset: ready.Offset));
                        continue;
                    }
                    // The previous access is disposed before a new authentication replaces it.
                    if (access?.IsValid != true)
                    {
                        access?.Dispose();
                        access = ManagementDialogs.Authenticate(root, null, utility);
                        // The session runs no message loop, so a closed dialog leaves no Windows Forms
                        // context for the blocking waits below to wait on (Mono keeps it installed).
                        SynchronizationContext.SetSynchronizationContext(null);
                    }
                    if (access == null)
                    {
                        write(AuthenticationCancelled(request, lastSubmittedRequestId));
                        continue;
                    }
                    if (request.Action == "baseline-only")
                    {
                        // A baseline is loaded only if none is held. If the primary server changed
                        // since then, the binding check throws instead of reloading.
                        if (editBaseline == null) baseline();
                        ValidateBaselineBinding(editBaseline, baselineId, baselineServerKey,
                            new EditorSubmission("baseline-only"), PublishClient.Primary(NetworkSettings.Load(root)).Key);
                        write(new("baseline", "대표 서버 편집 기준 확인 · 초안과 서버 파일 변경 없음",
                            RequestId: request.RequestId, BaselineId: baselineId, Hashes: BaselineHashes(editBaseline!)));
                        continue;
                    }
                    if (request.Action == "apply-status")
                    {
                        string? requestId = request.RequestId ?? lastSubmittedRequestId;
                        if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 64)
                            throw new InvalidOperationException("원래 저장 요청번호가 필요합니다.");
                        SyncReport? report = PublishClient.StatusAsync(
                                access.Client(), NetworkSettings.Load(root), requestId, utility,
                                CancellationToken.None)
                            .GetAwaiter().GetResult();
                        // A missing report or one for another revision is answered "unknown" and
                        // never resubmitted.
                        if (report?.Revision != requestId)
                        {
                            write(new("unknown", "원래 요청 결과를 확인하지 못했습니다. 새 요청으로 자동 저장하지 않습니다.", RequestId: requestId));
                            continue;
                        }
                        // After a complete report the baseline is cleared, so the next "apply"
                        // must bind to a fresh load.
                        if (report.Complete)
                        {
                            editBaseline = null;
                            baselineId = null;
                            baselineServerKey = null;
                        }
                        write(SyncReply(report));
                        continue;
                    }
                    if (request.Action == "reload")
                    {
                        NetworkSettings network = NetworkSettings.Load(root);
                        if (network.Targets.Count == 0)
                            throw new InvalidOperationException("저장된 매장 서버 목록이 없습니다.");
                        ServerNode node = PublishClient.Primary(network);
                        LocalClient client = access.Client(); client.AssetRoot = root;
                        (WireResponse response, ServerNode resolved, string detail) = client
                            .SendNodeAsync(node, new WireRequest("snapshot", utility)).GetAwaiter().GetResult();
                        Snapshot snapshot = response.Snapshot ?? throw new IOException("대표 서버 설정 응답이 없습니다.");
                        editBaseline = snapshot;
                        baselineId = Guid.NewGuid().ToString("N");
                        baselineServerKey = node.Key;
                        write(new("loaded", $"대표 서버 설정 {snapshot.Files.Count}개 파일 불러오기 완료 · {detail}",
                            Files: snapshot.Files, RequestId: request.RequestId, BaselineId: baselineId, Hashes: BaselineHashes(snapshot)));
                        continue;
                    }
                    if (request.Action != "apply")
                        throw new InvalidOperationException("지원하지 않는 편집기 명령");
                    List<SettingFile> files = request.Files ?? [];
                    List<string> deleted = request.DeletedPaths ?? [];
                    ValidateSubmission(utility, files, deleted);
                    if (editBaseline == null)
                    {
                        // Hashes or an id with no held baseline refer to a cleared session and are
                        // refused so the draft is kept. A bare "apply" loads a new baseline
                        // instead.
                        if (request.BaselineId != null || request.Hashes != null)
                            throw new InvalidOperationException("편집 기준 세션이 종료됐습니다. 초안을 보존하고 기준을 확인하세요.");
                        baseline();
                    }
                    ValidateBaselineBinding(editBaseline, baselineId, baselineServerKey, request,
                        PublishClient.Primary(NetworkSettings.Load(root)).Key);
                    bool replied = false;
                    using StoreConsole store = new(root, utility, true, access);
                    store.SetEditorSubmission(utility, files, deleted, request.MirrorImages, editBaseline!, request.RequestId, result =>
                    {
                        // The callback replies at most once, and the fallback reply below is
                        // skipped once it has.
                        if (replied)
                            return;
                        replied = true;
                        // Recording the id makes a later failure or cancel for the same id report
                        // "unknown".
                        lastSubmittedRequestId = result.RequestId;
                        // Only "saved" or "nochange" clear the baseline. A partial save keeps it
                        // for a retry against the same hashes.
                        if (result.Status is "saved" or "nochange")
                        {
                            editBaseline = null;
                            baselineId = null;
                            baselineServerKey = null;
                        }
                        write(result);
                    }, baselineServerKey);
                    // Set before the dialog opens, so any later exception is reported as possibly
                    // submitted.
                    authenticated = true;
                    store.ShowDialog();
                    SynchronizationContext.SetSynchronizationContext(null);
                    if (replied)
                        continue;
                    var results = store.SubmissionResults;
                    lastSubmittedRequestId = store.PendingRequestId;
                    // With no results, a pending request id means the outcome is unknown. Without
                    // one, nothing was sent.
                    write(new(
                        results.Count == 0 ? (store.PendingRequestId == null ? "cancelled" : "unknown") : results.All(r => r.Success) ? "saved" : "partial",
                        results.Count > 0
                            ? $"서버 저장 {results.Count(r => r.Success)}/{results.Count}대 완료 · 좌석별 적용 확인은 아님"
                            : store.PendingRequestId == null ? "서버에 저장하지 않았습니다."
                            : "접수 결과 미확인 · 원래 요청번호로 다시 확인하세요.",
                        results, RequestId: store.PendingRequestId ?? request.RequestId));
                }
                catch (Exception error)
                {
                    audit?.Invoke("REQUEST_FAILED utility=" + utility + " type=" + error.GetType().Name + " message=" + error.Message);
                    // A failed "apply" may have been submitted once the dialog opened or when it
                    // repeats the last submitted id.
                    write(request?.Action == "apply"
                        ? PublishFailure(error, error.Message, request.RequestId!,
                            authenticated || (request.RequestId != null && request.RequestId == lastSubmittedRequestId))
                        : FailureReply(request, error.Message, lastSubmittedRequestId));
                }
            }
            audit?.Invoke("INPUT_CLOSED utility=" + utility);
            return 0;
        }
        catch (Exception error)
        {
            audit?.Invoke("START_FAILED utility=" + utility + " type=" + error.GetType().Name + " message=" + error.Message);
            // The failure reply is best effort. If writing it fails, that failure is only audited.
            try
            {
                if (output != null)
                    EmitReply(output, new("failed", error.Message));
            }
            catch (Exception outputError)
            {
                audit?.Invoke("FAIL_REPLY_FAILED utility=" + utility + " type=" + outputError.GetType().Name + " message=" + outputError.Message);
            }
            return 1;
        }
        finally
        {
            // Runs on every exit, including "close" and startup failures.
            access?.Dispose();
        }
    }
}
// EditorTypes.cs holds the built copy of EditorSubmission; this repeat stays out of the build.
#if false
public sealed record EditorSubmission(
    string Action,
    List<SettingFile>? Files = null,
    List<string>? DeletedPaths = null,
    ImageChunk? Image = null,
    bool MirrorImages = false,
    string? RequestId = null,
    string? BaselineId = null,
    Dictionary<string, string>? Hashes = null);
#endif
