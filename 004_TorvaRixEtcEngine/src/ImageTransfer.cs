using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorvaRix.EtcEngine;

public sealed record TransferProgress(
    string Phase,
    string File,
    int FileNumber,
    int FileCount,
    long Bytes,
    long Total)
{
    /// <summary>
    /// Integer division then clamp to 0..100, so Bytes 512 of Total 2048 gives 25, and a Total of
    /// zero or less gives 0 rather than dividing by zero.
    /// </summary>
    public int Percent => Total > 0 ? (int)Math.Clamp(Bytes * 100 / Total, 0, 100) : 0;
    /// <summary>
    /// Byte counts are divided by 1048576 and shown as MB with one decimal place.
    /// </summary>
    public string Message =>
        $"{Phase} · {FileNumber}/{FileCount}개 · {Bytes / 1048576.0:N1}/{Total / 1048576.0:N1} MB ({Percent}%) · {File}";
}

public static class ImageTransfer
{
    public static async Task UploadAsync(
        LocalClient client,
        ServerNode node,
        string root,
        SettingFile file,
        string roster,
        CancellationToken ct,
        Action<long>? progress = null)
    {
        var source = ImageAssets.Resolve(root, file);
        // The first stage request carries offset 0 and no data, and the reply's offset is where
        // the upload continues, so the transfer can resume past bytes the node already reports.
        var ready = await client.SendNodeAsync(node, new WireRequest("image-stage") {
            Hash = roster,
            Image = new ImageChunk(file, 0, null)
        }, ct);
        var next = ready.Response.Image
            ?? throw new IOException("이미지 분할 전송은 Agent 2.4.5 이상이 필요합니다.");
        // A reply for a different file, or an offset outside 0..AssetSize, is rejected before any
        // bytes are sent.
        if (next.File != file || next.Offset < 0 || next.Offset > file.AssetSize)
            throw new IOException("이미지 전송 준비 응답 오류");
        progress?.Invoke(next.Offset);
        while (next.Offset < file.AssetSize)
        {
            ct.ThrowIfCancellationRequested();
            var chunk = ImageAssets.ReadFile(source, file, next.Offset);
            var response = await client.SendNodeAsync(node, new WireRequest("image-stage") {
                Hash = roster,
                Image = chunk
            }, ct);
            var ack = response.Response.Image
                ?? throw new IOException("이미지 전송 응답 없음");
            // Each acknowledgement must advance by exactly the bytes just sent and echo the same
            // SHA-256; for example, sending 1024 bytes at offset 4096 must be acked at 5120.
            if (ack.Offset != next.Offset + chunk.Data.Length ||
                ack.File.Sha256 != file.Sha256)
                throw new IOException("이미지 전송 위치/해시 응답 오류");
            next = ack;
            progress?.Invoke(next.Offset);
        }
        // The loop only exits at or past AssetSize, so this catches an offset that overshot the
        // file size.
        if (next.Offset != file.AssetSize)
            throw new IOException("이미지 전송 크기 불일치");
    }

    public static async Task DownloadAsync(
        LocalClient client,
        ServerNode node,
        string root,
        SettingFile file,
        CancellationToken ct)
    {
        // Nothing is fetched when the asset is already available under root.
        if (ImageAssets.Available(root, file))
            return;
        // Staging an empty chunk at offset 0 yields the starting position, and the loop requests
        // from there.
        var current = ImageAssets.Stage(root, new ImageChunk(file, 0, null));
        while (current.Offset < file.AssetSize)
        {
            ct.ThrowIfCancellationRequested();
            var response = await client.SendNodeAsync(node, new WireRequest("image-get") {
                Image = new ImageChunk(file, current.Offset, null)
            }, ct);
            var chunk = response.Response.Image
                ?? throw new IOException("이미지 다운로드 응답 없음");
            // Requiring non-empty data keeps the offset moving, so an empty reply cannot make the
            // loop spin forever.
            if (chunk.Offset != current.Offset || chunk.File != file ||
                chunk.Data is not { Length: > 0 })
                throw new IOException("이미지 다운로드 응답 오류");
            // The offset returned by Stage becomes the offset of the next request.
            current = ImageAssets.Stage(root, chunk);
        }
    }
}

public sealed record InstallerReportPayload(
    int SchemaVersion,
    string OperationId,
    string Phase,
    string EtcRoot,
    bool StartAgent,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    bool FilesInstalled,
    bool LocalReady,
    bool RecoveryVerified,
    string ReasonCode,
    bool CentralApprovalConfirmed = false);
