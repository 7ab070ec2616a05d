using System.Text.Json;

namespace TorvaRix.EtcEngine;

/// <summary>
/// One JSON message per frame: a 4-byte big-endian length, then that many bytes of UTF-8 JSON.
/// </summary>
public static class Frame
{
    /// <summary>
    /// Room for 48 MiB of base64 settings plus 16 MiB of inlined images (about 21 MiB as base64)
    /// and the JSON around them. Any length this size or below starts with a byte under 0x47 ('G'),
    /// so no frame can start with "GET ", which the server reads as relay HTTP.
    /// </summary>
    public const int MaximumLength = 96 * 1024 * 1024;

    /// <summary>The prefix carries the 4 length bytes when the caller has already read them.</summary>
    public static async Task<T> ReadAsync<T>(Stream s, CancellationToken ct, byte[]? prefix = null)
    {
        var header = prefix ?? new byte[4];
        if (prefix is null) await s.ReadExactlyAsync(header.AsMemory(), ct);
        var length = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
        if (length is < 2 or > MaximumLength) throw new InvalidDataException("프레임 크기 제한 초과");
        var body = new byte[length];
        await s.ReadExactlyAsync(body.AsMemory(), ct);
        return JsonSerializer.Deserialize<T>(body, EngineJson.OptionsCompact)
            ?? throw new InvalidDataException("빈 프레임");
    }

    public static async Task WriteAsync<T>(Stream s, T value, CancellationToken ct)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value, EngineJson.OptionsCompact);
        if (body.Length > MaximumLength) throw new InvalidDataException("프레임 크기 제한 초과");
        var frame = new byte[4 + body.Length];
        frame[0] = (byte)(body.Length >> 24); frame[1] = (byte)(body.Length >> 16);
        frame[2] = (byte)(body.Length >> 8); frame[3] = (byte)body.Length;
        Buffer.BlockCopy(body, 0, frame, 4, body.Length);
        await s.WriteAsync(frame, 0, frame.Length, ct);
        await s.FlushAsync(ct);
    }
}
