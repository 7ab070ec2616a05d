using TorvaRix.EtcEngine;

namespace TorvaRix.EtcAgentUpdater;

/// <summary>
/// Free-space checks made before any backup or copy is written.
/// </summary>
internal static class AgentUpdatePreflight
{
    /// <summary>
    /// The margin kept free on top of the files themselves: 1 MiB.
    /// </summary>
    private const long MarginBytes = 1024 * 1024;

    /// <summary>
    /// Throws when the volume holding the directory has less than the required bytes free. The
    /// message prefix is what AgentUpdateReceipts.FailureCode maps to disk-space.
    /// </summary>
    internal static void EnsureSpace(string directory, long requiredBytes, Func<string, long>? availableBytes = null)
    {
        var available = (availableBytes ?? AgentUpdateReceipts.AvailableBytes)(directory);
        if (available < requiredBytes)
            throw new IOException($"Agent 업데이트 공간 부족: 필요 {requiredBytes} bytes, 사용 가능 {available} bytes ({directory})");
    }

    /// <summary>
    /// The staged file plus a backup of each existing file plus the margin. The checked sum throws
    /// instead of wrapping.
    /// </summary>
    internal static long RequiredBytes(long staged, long existingTarget, long configuredLegacy, long rootMarker)
        => checked(staged + existingTarget + configuredLegacy + rootMarker + MarginBytes);
}
