/*
 * Keeps one fixed-size 16 KiB JSON receipt per update attempt in a locked-down directory, and
 * talks to the central server about that attempt. Create validates a receipt and writes it to a
 * new file named by its attempt GUID. Change reopens the file exclusively, reads it, refuses
 * retired attempts, applies a caller's edit and rewrites the whole slot in place, with identity
 * fields, frozen handoff fields and a settled result all held fixed. RegisterAsync and ReportAsync
 * post the handoff and the outcome, and reduce rejection bodies to allow-listed diagnostics. The
 * remaining helpers check file hashes and versions, process identity, free disk space and a
 * core-update lock file.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TorvaRix.EtcEngine;

public static class AgentUpdateReceipts
{
    /// <summary>
    /// Every receipt file is exactly this long: Write pads to it and Read rejects any other length,
    /// so rewrites never grow or shrink the file.
    /// </summary>
    public const int SlotBytes = 16 * 1024;

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.CommonApplicationData), "TorvaRix", "ETCAgent", "update-receipts");

    /// <summary>
    /// The "N" format is 32 hex digits with no hyphens, the only name form ValidatePath accepts.
    /// </summary>
    public static string PathFor(string directory, Guid attempt) =>
        Path.Combine(directory, attempt.ToString("N") + ".json");

    public static void ProtectDirectory(string path)
    {
        DirectoryInfo directoryInfo = Directory.CreateDirectory(path);
        // Walks every ancestor up to the root and refuses if any of them is a reparse point, such
        // as a symlink or junction.
        for (DirectoryInfo? probe = directoryInfo; probe != null; probe = probe.Parent)
            if ((probe.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("업데이트 결과 경로가 링크입니다.");
        DirectorySecurity security = new();
        // Turns off inheritance and drops inherited entries, so only the rules added below apply.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // SYSTEM and the built-in Administrators group get full control, inherited by subfolders
        // and files.
        foreach (WellKnownSidType sidType in new[] { WellKnownSidType.LocalSystemSid,
            WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sidType, null),
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        // The ACL is applied only on Windows; elsewhere the directory is just created and
        // link-checked.
        if (OperatingSystem.IsWindows()) directoryInfo.SetAccessControl(security);
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetDiskFreeSpaceEx(string directory, out ulong available, out ulong total,
        out ulong free);

    public static void Validate(AgentUpdateReceipt value)
    {
        // A core-stage receipt gets its extra contract checks before the common ones below.
        if (value.CoreStage != null) CoreTransferContract.ValidateStage(value, false);
        if (value.AttemptId == Guid.Empty || string.IsNullOrWhiteSpace(value.CommandId) ||
            value.CommandId.Length > 128 || string.IsNullOrWhiteSpace(value.DeviceId))
            throw new IOException("업데이트 결과 식별값 오류");
        // Each hash must be 64 hex digits, i.e. 32 bytes, in either letter case.
        foreach (string hash in new[] {
            value.ExpectedSha256, value.UpdaterSha256, value.LauncherSha256
        }) if (hash.Length != 64 || !hash.All(Uri.IsHexDigit)) throw new IOException("업데이트 결과 SHA-256 오류");
        if (!Version.TryParse(value.TargetVersion, out _) || !Version.TryParse(value.LauncherVersion, out _) ||
            !Version.TryParse(value.UpdaterVersion, out _))
            throw new IOException("업데이트 결과 버전 오류");
        // Paths must be fully qualified, so "C:\x" passes while "x" or "C:x" fails.
        foreach (string path in new[] { value.StagedPath, value.OriginalPath,
            value.CanonicalPath, value.UpdaterPath, value.EtcRoot })
            if (!Path.IsPathFullyQualified(path)) throw new IOException("업데이트 결과 경로 오류");
        AgentUpdateOutcome? outcome = value.Result;
        // A settled outcome must echo the receipt's attempt, hash and target version, and must
        // name one of the four known states.
        if (outcome != null && (outcome.AttemptId != value.AttemptId ||
            outcome.ExpectedSha256 != value.ExpectedSha256 || outcome.TargetVersion != value.TargetVersion ||
            outcome.Outcome is not ("succeeded" or "failed-before-replace" or "failed-after-replace" or
                "rollback-failed")))
            throw new IOException("업데이트 결과가 인계와 다릅니다.");
    }

    public static void Create(string directory, AgentUpdateReceipt value)
    {
        Validate(value);
        Directory.CreateDirectory(directory);
        using FileStream stream = new(PathFor(directory, value.AttemptId), FileMode.CreateNew,
            FileAccess.ReadWrite, FileShare.None, SlotBytes, FileOptions.WriteThrough);
        // Sparse, compressed or linked files are refused because the slot's full size could not be
        // counted on as reserved.
        if ((File.GetAttributes(stream.Name) & (FileAttributes.SparseFile | FileAttributes.ReparsePoint |
            FileAttributes.Compressed)) != 0)
            throw new IOException("업데이트 결과 공간을 예약할 수 없는 파일입니다.");
        Write(stream, value);
    }

    /// <summary>
    /// FileShare.None makes the returned stream the only open handle, so a second Open on the same
    /// receipt fails until it is disposed.
    /// </summary>
    public static FileStream Open(string path) => new(path, FileMode.Open, FileAccess.ReadWrite,
        FileShare.None, SlotBytes, FileOptions.WriteThrough);

    public static FileStream AcquireCoreGate(string? directoryOverride = null, int waitMilliseconds = 0)
    {
        // By default the lock lives in the parent of the receipts directory, beside
        // update-receipts.
        string directory = Path.GetFullPath(directoryOverride ?? Path.GetDirectoryName(DirectoryPath)!);
        for (DirectoryInfo? probe = new(directory); probe != null; probe = probe.Parent)
            if (probe.Exists && (probe.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("링크된 코어 작업 잠금 경로입니다.");
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "core-update.lock");
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("링크된 코어 작업 잠금 파일입니다.");
        // The wait is clamped to 0–5000 ms; 0 means a single attempt.
        long deadline = Environment.TickCount64 + Math.Clamp(waitMilliseconds, 0, 5_000);
        while (true)
        {
            try
            {
                // Holding the returned stream is the lock, and the caller releases it by disposing
                // the stream.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException exception) when ((exception.HResult & 0xffff) == 32 &&
                Environment.TickCount64 < deadline)
            {
                Thread.Sleep(25);
            }
        }
    }

    public static AgentUpdateReceipt Read(Stream stream)
    {
        // Any length other than the slot size is treated as a damaged file.
        if (stream.Length != SlotBytes) throw new IOException("업데이트 결과 예약 파일 크기 오류");
        stream.Position = 0;
        using StreamReader reader = new(stream, System.Text.Encoding.UTF8, false, 1024, true);
        // The space padding is JSON whitespace, so the deserializer reads past it; a literal null
        // becomes an error.
        var image = JsonSerializer.Deserialize<AgentUpdateReceipt>(reader.ReadToEnd(), Json)
            ?? throw new IOException("업데이트 결과 파일 없음");
        Validate(image);
        return image;
    }

    public static AgentUpdateReceipt Read(string path)
    {
        using FileStream stream = Open(path);
        return Read(stream);
    }

    public static void Write(Stream stream, AgentUpdateReceipt value)
    {
        Validate(value);
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        // Oversized JSON is rejected before anything is written, so the old slot content stays
        // intact.
        if (json.Length > SlotBytes) throw new IOException("업데이트 결과 예약 크기 초과");
        byte[] image = new byte[SlotBytes];
        // Example: 900 bytes of JSON are followed by 15,484 spaces, which overwrites any tail left
        // by a longer earlier version.
        Array.Fill(image, (byte)' ');
        json.CopyTo(image, 0);
        stream.Position = 0;
        stream.Write(image);
        // A FileStream is flushed through to disk so the receipt survives a crash right after
        // Write returns.
        if (stream is FileStream file) file.Flush(flushToDisk: true);
        else stream.Flush();
    }

    public static AgentUpdateReceipt Change(string path,
        Func<AgentUpdateReceipt, AgentUpdateReceipt> change)
    {
        using FileStream stream = Open(path);
        // Reading and writing through one exclusive stream makes this read-modify-write a single
        // step with respect to other Open callers.
        AgentUpdateReceipt before = Read(stream);
        if (LocalUpdateRetirement.IsRetired(Path.GetDirectoryName(path), before, path, stream))
            throw new IOException("로컬 복구로 보존 종료한 업데이트 시도는 다시 실행하거나 변경하지 않습니다.");
        AgentUpdateReceipt after = change(before);
        // Command, attempt, device, expected hash and target version can never be changed by the
        // edit.
        if (before.CommandId != after.CommandId || before.AttemptId != after.AttemptId ||
            before.DeviceId != after.DeviceId || before.ExpectedSha256 != after.ExpectedSha256 ||
            before.TargetVersion != after.TargetVersion)
            throw new IOException("업데이트 인계 식별값 변경 금지");
        // The frozen fields are compared only when either side has a core stage.
        if ((before.CoreStage != null || after.CoreStage != null) &&
            Frozen(before) != Frozen(after))
            throw new IOException("동결 코어 인계 파일·수신 신원·설치 경로 변경 금지");
        // Once a result is recorded, the edit must return a result the type's != operator
        // considers equal.
        if (before.Result != null && before.Result != after.Result)
            throw new IOException("확정 업데이트 결과 변경 금지");
        Write(stream, after);
        return after;
    }

    /// <summary>
    /// Packing the frozen fields into one JSON string lets one string comparison cover all of them,
    /// in a fixed property order.
    /// </summary>
    private static string Frozen(AgentUpdateReceipt value) => JsonSerializer.Serialize(new
    {
        value.CoreStage, value.LauncherVersion, value.LauncherSha256, value.UpdaterVersion,
        value.UpdaterSha256, value.EtcRoot, value.CanonicalPath, value.StagedPath, value.UpdaterPath,
        value.OriginalPath, value.OriginalSha256, value.OriginalPid, value.OriginalStartTicks,
        value.CreatedAt
    }, Json);

    public static async Task RegisterAsync(HttpClient http, AgentUpdateReceipt value,
        CancellationToken ct, bool allowTerminalForReport = false)
    {
        using HttpRequestMessage request = new(HttpMethod.Post,
            "/api/v1/etc-agent/commands/" + Uri.EscapeDataString(value.CommandId) + "/update-handoff")
        { Content = JsonContent.Create(new
            { attemptId = value.AttemptId, targetVersion = value.TargetVersion,
            expectedSha256 = value.ExpectedSha256 }, options: Json) };
        using HttpResponseMessage response = await http.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, ct);
        // The body is read under a size and time bound before the status is checked, so both
        // rejection and success paths see at most 4096 bytes.
        var (bytes, truncated, unreadable) = await ReadHandoffBodyAsync(response, ct);
        // A failed status becomes an HttpRequestException that carries the status code and only
        // the sanitized summary from HandoffRejection.
        if (!response.IsSuccessStatusCode)
            throw HttpRequestExceptionStatus.Create(HandoffRejection(response, value, bytes, truncated, unreadable),
                null, response.StatusCode);
        // A success is trusted only if its body was read completely and within the time limit.
        if (truncated || unreadable) throw new IOException("중앙 업데이트 인계 응답을 안전하게 확인하지 못했습니다.");
        using JsonDocument accepted = JsonDocument.Parse(bytes);
        if (Guid.Parse(accepted.RootElement.GetProperty("attemptId").GetString()!) != value.AttemptId)
            throw new IOException("중앙 업데이트 인계 식별값 불일치");
        string state = accepted.RootElement.GetProperty("state").GetString()!;
        // Any state other than "pending" means the attempt already ended; it is accepted only when
        // registering purely so a result can be reported.
        if (state != "pending" && !allowTerminalForReport)
            throw new IOException("이미 종료된 업데이트 인계: 다시 실행하지 않습니다.");
    }

    private static async Task<(byte[] Bytes, bool Truncated, bool Unreadable)> ReadHandoffBodyAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        // One byte more than the 4096 allowed: filling the buffer marks the body as truncated.
        byte[] bytes = new byte[4097];
        int offset = 0, read;
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Reading stops after 5 seconds or when the caller's token fires, whichever comes first.
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        using Stream stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        try
        {
            // The loop ends at end of stream or as soon as the buffer is full.
            while ((read = await stream.ReadAsync(bytes.AsMemory(offset, bytes.Length - offset),
                deadline.Token)) > 0 && (offset += read) < bytes.Length) { }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException)
        {
            // A timeout or I/O error not caused by the caller returns the partial bytes marked
            // unreadable; the caller's own cancellation is rethrown.
            if (!ct.IsCancellationRequested) return (bytes.AsSpan(0, offset).ToArray(), false, true);
            throw;
        }
        // Example: reading 4097 bytes sets Truncated, while 300 bytes returns them with both flags
        // false.
        return (bytes.AsSpan(0, offset).ToArray(), offset == bytes.Length, false);
    }

    // 보강: 중앙은 차단·지연·종료 상태를 구체 코드로 설명한다. 도메인 코드만 진단에 남기고 본문·값은 버린다.
    internal static string HandoffRejection(HttpResponseMessage response, AgentUpdateReceipt value,
        byte[] bytes, bool truncated, bool unreadable)
    {
        // Only these reason codes are copied into diagnostics; any other value stays "unknown".
        string[] codes = ["update_gate_busy", "update_gate_expired", "handoff_invalid_identity",
            "handoff_not_core", "handoff_attempt_conflict", "handoff_not_running", "handoff_target_mismatch",
            "handoff_attempt_duplicate", "outcome_invalid_format", "outcome_invalid_success",
            "outcome_invalid_failure_code", "outcome_invalid_timestamp", "outcome_attempt_mismatch",
            "outcome_result_conflict", "outcome_terminal_conflict", "update_request_rejected"];
        string reason = "unknown", correlation = "unavailable", retryable = "unavailable";
        // A truncated or unreadable body is not parsed, and all three fields keep their defaults.
        if (!truncated && !unreadable)
            try
            {
                using var document = JsonDocument.Parse(bytes);
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    if (root.TryGetProperty("reasonCode", out var code) &&
                        code.ValueKind == JsonValueKind.String && codes.Contains(code.GetString(), StringComparer.Ordinal))
                        reason = code.GetString()!;
                    if (root.TryGetProperty("correlationId", out var id) &&
                        id.ValueKind == JsonValueKind.String && CorrelationToken(id.GetString()))
                        correlation = id.GetString()!;
                    if (root.TryGetProperty("retryable", out var flag) &&
                        flag.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        retryable = flag.GetBoolean() ? "true" : "false";
                }
            }
            catch (JsonException) { }
        // If the body has no valid correlation id, the first valid token among at most four header
        // values is used.
        if (correlation == "unavailable" && response.Headers.TryGetValues("X-Correlation-ID", out var values))
            correlation = values.Take(4).FirstOrDefault(CorrelationToken) ?? "unavailable";
        // The summary is one line of key=value pairs, made only of allow-listed or validated
        // values and the receipt's own identifiers.
        return "UPDATE_HANDOFF_REJECTED HTTP=" + ((int)response.StatusCode).ToString() +
            " reason=" + reason + " correlationId=" + correlation + " retryable=" + retryable +
            " deviceId=" + value.DeviceId + " commandId=" + value.CommandId +
            " attemptId=" + value.AttemptId.ToString("N") + " bodyTruncated=" + truncated.ToString() +
            " bodyUnreadable=" + unreadable.ToString();
    }

    /// <summary>
    /// Accepts at most 80 characters: any form Guid.TryParse takes, 32 hex digits, a hex 2-32-16-2
    /// dashed shape, or 13 uppercase alphanumerics, a colon and 8 hex digits.
    /// </summary>
    internal static bool CorrelationToken(string? text) => text != null && text.Length <= 80 &&
        (Guid.TryParse(text, out _) || Regex.IsMatch(text,
        @"\A(?:[a-fA-F0-9]{32}|[a-fA-F0-9]{2}-[a-fA-F0-9]{32}-[a-fA-F0-9]{16}-[a-fA-F0-9]{2}|[A-Z0-9]{13}:[a-fA-F0-9]{8})\z",
        RegexOptions.CultureInvariant));

    public static async Task ReportAsync(HttpClient http, AgentUpdateReceipt value, CancellationToken ct)
    {
        // Only a settled result whose handoff was registered may be reported.
        if (value.Result == null || !value.HandoffRegistered)
            throw new IOException("미등록 또는 미확정 업데이트 결과");
        using HttpResponseMessage response = await http.PostAsJsonAsync(
            "/api/v1/etc-agent/commands/" + Uri.EscapeDataString(value.CommandId) + "/update-outcome",
            value.Result, Json, ct);
        response.EnsureSuccessStatusCode();
        using JsonDocument accepted = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // The server must both mark the outcome accepted and echo this attempt id.
        if (!accepted.RootElement.GetProperty("accepted").GetBoolean() ||
            Guid.Parse(accepted.RootElement.GetProperty("attemptId").GetString()!) != value.AttemptId)
            throw new IOException("중앙 업데이트 결과 미승인 또는 인계 식별값 불일치");
    }

    public static string FailureCode(Exception error)
    {
        // The quiesce check runs first and also looks at the inner exception's message.
        if (error.Message.Contains("WaitingForQuiesce", StringComparison.Ordinal) ||
            error.InnerException?.Message.Contains("WaitingForQuiesce", StringComparison.Ordinal) == true)
            return "waiting-for-quiesce";
        return error switch
        {
            UnauthorizedAccessException => "permission-denied",
            IOException io when (io.HResult & 0xffff) is 39 or 112 ||
                io.Message.StartsWith("Agent 업데이트 공간 부족", StringComparison.Ordinal) => "disk-space",
            TimeoutException => "timeout",
            _ when error.Message.Contains("SHA-256", StringComparison.Ordinal) => "integrity",
            _ => "update-failed"
        };
    }

    public static long AvailableBytes(string directory)
    {
        string path = Path.GetFullPath(directory);
        // Walks up to the nearest existing ancestor, e.g. C:\a\b missing goes to C:\a and then
        // C:\; a path with no existing ancestor throws.
        while (!Directory.Exists(path)) path = Path.GetDirectoryName(path) ??
            throw new IOException("업데이트 설치 볼륨을 확인할 수 없습니다.");
        // Off Windows, the drive with the longest root that prefixes the path is used.
        if (!OperatingSystem.IsWindows()) return DriveInfo.GetDrives().Where(d => path.StartsWith(d.RootDirectory.FullName, StringComparison.Ordinal)).OrderByDescending(d => d.RootDirectory.FullName.Length).First().AvailableFreeSpace;
        if (!GetDiskFreeSpaceEx(path, out ulong available, out _, out _))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "업데이트 설치 경로의 공간 조회 실패");
        // checked makes a value above long.MaxValue throw OverflowException rather than wrap.
        return checked((long)available);
    }

    public static bool HashMatches(string path, string expected)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            // The hex comparison ignores case, and any failure, such as a missing file, returns
            // false.
            return Convert.ToHexString(SHA256.HashData(stream)).Equals(expected, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static bool FileMatches(string path, string version, string hash)
    {
        try
        {
            return HashMatches(path, hash) && Version.Parse(FileVersionInfo.GetVersionInfo(path).FileVersion
                ?? "0.0.0.0") == Version.Parse(version);
        }
        catch { return false; }
    }
    /// <summary>
    /// Without a core stage, the agent, ETCLauncher.exe under EtcRoot and the updater must all
    /// match their expected version and hash.
    /// </summary>
    public static bool GoalMatches(AgentUpdateReceipt value) => value.CoreStage == null
        ? FileMatches(value.CanonicalPath, value.TargetVersion, value.ExpectedSha256) &&
            FileMatches(Path.Combine(value.EtcRoot, "ETCLauncher.exe"), value.LauncherVersion,
                value.LauncherSha256) &&
            FileMatches(value.UpdaterPath, value.UpdaterVersion, value.UpdaterSha256)
        : CoreTransferContract.GoalMatches(value);

    public static bool ProcessMatches(int pid, long startTicks, string path)
    {
        try
        {
            using Process process = Process.GetProcessById(pid);
            // The pid, the UTC start ticks and the image path must all agree, so a reused pid for
            // another process does not match.
            return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == startTicks &&
                string.Equals(process.ImageFileName, path, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static AgentStartupReadiness StartupStatus(string path, DateTimeOffset? since = null,
        int? expectedPid = null, string? expectedSha256 = null, string? expectedRoot = null) =>
        AgentStartupReadiness.ObserveFile(AgentInstallation.ReadyFile, path, since, expectedPid,
            expectedSha256, expectedRoot);
    public static bool Ready(string path, DateTimeOffset? since = null, int? expectedPid = null) =>
        StartupStatus(path, since, expectedPid).StartupVerified;

    /// <summary>
    /// The original binary must be unchanged, its readiness file must report operational for that
    /// pid, hash and root, and the same process must still be running.
    /// </summary>
    public static bool OriginalHealthy(AgentUpdateReceipt value) =>
        HashMatches(value.OriginalPath, value.OriginalSha256) &&
        StartupStatus(value.OriginalPath, expectedPid: value.OriginalPid, expectedSha256: value.OriginalSha256,
            expectedRoot: value.EtcRoot).OperationalReady &&
        ProcessMatches(value.OriginalPid, value.OriginalStartTicks, value.OriginalPath);

    public static string ValidatePath(string path, string? directory = null)
    {
        string full = Path.GetFullPath(path);
        string? parent = Path.GetDirectoryName(full);
        string expected = Path.GetFullPath(directory ?? DirectoryPath);
        // The parent must equal the receipts directory ignoring case, the name must be an
        // "N"-format GUID, and the extension must be exactly lowercase ".json".
        if (!parent!.Equals(expected, StringComparison.OrdinalIgnoreCase) ||
            !Guid.TryParseExact(Path.GetFileNameWithoutExtension(full), "N", out _) ||
            Path.GetExtension(full) != ".json")
            throw new IOException("허용되지 않은 업데이트 결과 경로");
        // Rejects a link in any ancestor; the file check that follows throws if the file does not
        // exist.
        for (DirectoryInfo? probe = new(parent); probe != null; probe = probe.Parent)
            if ((probe.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("업데이트 결과 링크 경로 금지");
        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("업데이트 결과 링크 파일 금지");
        return full;
    }
}
