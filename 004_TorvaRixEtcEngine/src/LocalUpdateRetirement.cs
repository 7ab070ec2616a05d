/*
 * Decides whether a locally recovered update attempt is retired, and writes the record that
 * retires it. A retirement commit is a JSON record named after the attempt. It stores SHA-256
 * hashes of the original claim, the original receipt and the archived evidence. IsRetired returns
 * false only when that record is absent; any other mismatch between the record, the live
 * claim/receipt and the archive copies throws instead. DemandStageNotRetired runs IsRetired on
 * every claim that matches a staged file and its target. Commit re-verifies the archive before it
 * publishes the record with a non-overwriting move.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TorvaRix.EtcEngine;

public sealed record LocalRetirementCommit(int SchemaVersion, Guid OperationId, string CommandId, Guid AttemptId, string DeviceId, string TargetVersion, string ExpectedSha256, string ClaimSha256, string ReceiptSha256, string EvidenceSha256, DateTimeOffset CompletedAt);

public static class LocalUpdateRetirement {
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The claim file name is the uppercase hex SHA-256 of the UTF-8 command id, so any command
    /// string maps to a fixed-length file name.
    /// </summary>
    public static string ClaimPath(string directory, string command) => Path.Combine(directory, Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(command))) + ".claim");
    public static string CommitPath(string directory, Guid attempt) => Path.Combine(directory, attempt.ToString("N") + ".retired.json");
    public static string ArchivePath(string directory, Guid attempt, Guid operation) => Path.Combine(directory, "local-recovery", attempt.ToString("N"), operation.ToString("N"));
    /// <summary>
    /// Walks from the file's parent directory up to the root and rejects any existing reparse
    /// point. It then rejects a reparse point at the path itself, but a missing file or directory
    /// there is allowed.
    /// </summary>
    public static void SafePath(string path) {
        path = Path.GetFullPath(path);
        for (var dir = new DirectoryInfo(Path.GetDirectoryName(path)!); dir is not null; dir = dir.Parent)
            if (dir.Exists && (dir.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("로컬 복구의 링크 경로는 허용하지 않습니다.");
        try { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("로컬 복구의 링크 파일은 허용하지 않습니다."); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
    }
    public static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Accepts only lengths from 1 to maximum. It rewinds to position 0 first, so a caller's stream
    /// that was already read is still read whole.
    /// </summary>
    public static byte[] ReadBytes(Stream stream, int maximum = 16384) { if (stream.Length < 1 || stream.Length > maximum) throw new IOException("로컬 복구 기록 크기 오류"); stream.Position = 0; var value = new byte[(int)stream.Length]; stream.ReadExactly(value); return value; }
    static byte[] ReadFile(string path, int maximum = 16384) { SafePath(path); using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); return ReadBytes(stream, maximum); }
    public static bool IsRetired(string directory, AgentUpdateReceipt receipt, string? selectedPath = null, Stream? selectedStream = null) {
        // When the caller has already opened the selected file, that open stream is reused instead
        // of reopening the path; paths are compared after full-path normalisation and ignoring
        // case.
        byte[] Current(string path) => selectedStream is not null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(selectedPath!), StringComparison.OrdinalIgnoreCase) ? ReadBytes(selectedStream) : ReadFile(path);
        // A missing commit record, or a missing directory, means the attempt was never retired;
        // this is the only non-throwing false result.
        var commit = CommitPath(directory, receipt.AttemptId); byte[] bytes; try { bytes = ReadFile(commit); } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; }
        var value = JsonSerializer.Deserialize<LocalRetirementCommit>(bytes, Json) ?? throw new IOException("로컬 복구 완료 기록 오류");
        if (value.SchemaVersion != 1 || value.OperationId == Guid.Empty || value.CommandId != receipt.CommandId || value.AttemptId != receipt.AttemptId || value.DeviceId != receipt.DeviceId || value.TargetVersion != receipt.TargetVersion || value.ExpectedSha256 != receipt.ExpectedSha256) throw new IOException("로컬 복구 완료 기록의 원래 시도가 다릅니다.");
        var claimPath = ClaimPath(directory, receipt.CommandId); var claimBytes = Current(claimPath); var claim = JsonSerializer.Deserialize<AgentUpdateReceipt>(claimBytes, AgentUpdateReceipts.Json) ?? throw new IOException("원 claim 확인 실패"); AgentUpdateReceipts.Validate(claim);
        // A claim that already carries a Result serves as its own receipt. Otherwise the receipt
        // is read from the attempt's separate slot file.
        var selectedSlot = claim.Result is not null ? claimPath : AgentUpdateReceipts.PathFor(directory, receipt.AttemptId);
        var slotBytes = Current(selectedSlot); var slot = JsonSerializer.Deserialize<AgentUpdateReceipt>(slotBytes, AgentUpdateReceipts.Json) ?? throw new IOException("원 slot 확인 실패"); AgentUpdateReceipts.Validate(slot);
        // Both records must be exactly 16384 bytes, the largest size ReadBytes accepts. Their
        // hashes must equal the uppercase hex values stored in the commit, so any later rewrite of
        // either file is detected.
        if (claim.CommandId != receipt.CommandId || claim.AttemptId != receipt.AttemptId || claim.DeviceId != receipt.DeviceId || claim.TargetVersion != receipt.TargetVersion || claim.ExpectedSha256 != receipt.ExpectedSha256 || slot.CommandId != receipt.CommandId || slot.AttemptId != receipt.AttemptId || slot.DeviceId != receipt.DeviceId || slot.TargetVersion != receipt.TargetVersion || slot.ExpectedSha256 != receipt.ExpectedSha256 || claimBytes.Length != 16384 || slotBytes.Length != 16384 || Hash(claimBytes) != value.ClaimSha256 || Hash(slotBytes) != value.ReceiptSha256) throw new IOException("로컬 복구 이후 원래 업데이트 기록이 변경되었습니다.");
        var archive = ArchivePath(directory, receipt.AttemptId, value.OperationId);
        // Evidence may be up to 65536 bytes, while the claim and receipt copies use the 16384
        // default.
        if (Hash(ReadFile(Path.Combine(archive, "claim.bin"))) != value.ClaimSha256 || Hash(ReadFile(Path.Combine(archive, "receipt.bin"))) != value.ReceiptSha256 || Hash(ReadFile(Path.Combine(archive, "evidence.json"), 65536)) != value.EvidenceSha256) throw new IOException("로컬 복구 원본 보존 기록 검증 실패");
        return true;
    }
    /// <summary>
    /// CreateNew makes this fail if the file already exists. WriteThrough plus Flush(true) push the
    /// bytes to disk before returning.
    /// </summary>
    public static void WriteNew(string path, ReadOnlySpan<byte> bytes) { SafePath(path); using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough); stream.Write(bytes); stream.Flush(true); }
    public static void DemandStageNotRetired(string staged, string target, string? directory = null) {
        directory ??= AgentUpdateReceipts.DirectoryPath;
        // Checking a dummy "probe" path applies the ancestor reparse-point check to the directory
        // itself. A missing directory means there are no claims, so nothing is blocked.
        string[] claims; try { SafePath(Path.Combine(directory, "probe")); claims = Directory.GetFiles(directory, "*.claim"); } catch (DirectoryNotFoundException) { return; }
        if (claims.Length > 128) throw new IOException("기존 업데이트 기록 수가 많아 실행 전 검토가 필요합니다.");
        foreach (var file in claims) {
            SafePath(file); var claim = AgentUpdateReceipts.Read(file);
            // Only claims whose staged path matches, and whose original or canonical path equals
            // the target (ignoring case), are examined.
            if (!string.Equals(claim.StagedPath, staged, StringComparison.OrdinalIgnoreCase) || !new[] { claim.OriginalPath, claim.CanonicalPath }.Contains(target, StringComparer.OrdinalIgnoreCase)) continue;
            var receipt = claim.Result is not null ? claim : AgentUpdateReceipts.Read(AgentUpdateReceipts.PathFor(directory, claim.AttemptId));
            // IsRetired can also throw on a mismatched record, which likewise stops the stage from
            // being applied.
            if (IsRetired(directory, receipt)) throw new IOException("로컬 복구로 보존 종료한 이전 stage는 다시 적용하지 않습니다. 별도 새 설치를 사용하세요.");
        }
    }
    public static void Commit(string directory, LocalRetirementCommit value, Action<string?>? fault = null) {
        var evidencePath = ArchivePath(directory, value.AttemptId, value.OperationId);
        if (Hash(ReadFile(Path.Combine(evidencePath, "claim.bin"))) != value.ClaimSha256 || Hash(ReadFile(Path.Combine(evidencePath, "receipt.bin"))) != value.ReceiptSha256 || Hash(ReadFile(Path.Combine(evidencePath, "evidence.json"), 65536)) != value.EvidenceSha256) throw new IOException("복구 원본 보존을 확인하지 못해 설치 차단을 유지합니다.");
        using (var evidenceDocument = JsonDocument.Parse(ReadFile(Path.Combine(evidencePath, "evidence.json"), 65536))) {
            var evidence = evidenceDocument.RootElement;
            // GetProperty throws when a key is missing, so absent fields reject the evidence just
            // as mismatched ones do.
            if (!evidence.GetProperty("localSafetyVerified").GetBoolean() || evidence.GetProperty("operationId").GetGuid() != value.OperationId || evidence.GetProperty("CommandId").GetString() != value.CommandId || evidence.GetProperty("AttemptId").GetGuid() != value.AttemptId || evidence.GetProperty("DeviceId").GetString() != value.DeviceId) throw new IOException("보존한 로컬 복구 증거의 시도가 다릅니다.");
            var files = evidence.GetProperty("files"); if (files.GetArrayLength() != 4) throw new IOException("코어 원본 보존 목록 오류");
            // coreIndex advances for every entry, present or not, so the archived originals are
            // named 0- to 3-original.bin by their list position. Each present original must be at
            // most 188743680 bytes (180 × 1024 × 1024) and hash to its recorded CurrentSha256.
            var coreIndex = 0; foreach (var item in files.EnumerateArray()) { if (item.GetProperty("originalPresent").GetBoolean()) { var originalPath = Path.Combine(evidencePath, coreIndex + "-original.bin"); SafePath(originalPath); using var stream = new FileStream(originalPath, FileMode.Open, FileAccess.Read, FileShare.Read); if (stream.Length > 188743680L || Convert.ToHexString(SHA256.HashData(stream)) != item.GetProperty("CurrentSha256").GetString()) throw new IOException("코어 원본 보존 재검증 실패"); } coreIndex++; }
        }
        // The pending name includes the operation id, so separate operations on the same attempt
        // stage to different files.
        var path = CommitPath(directory, value.AttemptId); SafePath(path); var pending = path + "." + value.OperationId.ToString("N") + ".pending"; var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json); WriteNew(pending, bytes);
        // Reading the pending file back confirms that the bytes on disk equal the serialized
        // record before it becomes visible.
        if (!ReadFile(pending).AsSpan().SequenceEqual(bytes)) throw new IOException("복구 완료 기록 재읽기 검증 실패");
        // The fault hook runs between the durable write and the publish. The move refuses to
        // overwrite, so an existing commit for the attempt makes it throw and leaves the pending
        // file in place.
        fault?.Invoke("before-commit"); File.Move(pending, path, false);
    }
}
