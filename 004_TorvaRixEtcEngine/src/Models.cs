/*
 * Records exchanged by the engine: file contents carried as Base64 with a hash, utility
 * descriptions, snapshots, and apply requests with their results.
 */
namespace TorvaRix.EtcEngine;

/// <summary>
/// AssetSize is left out of written JSON whenever it holds its default of 0.
/// </summary>
public sealed record SettingFile(string Path, string ContentBase64, string Sha256, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] long AssetSize = 0)
{
    public static SettingFile Read(string relative, string full)
    {
        var bytes = File.ReadAllBytes(full);
        // Reads the whole file into memory, then Base64-encodes and hashes the same bytes, leaving
        // AssetSize at 0 so it is not serialized.
        return new(relative, Convert.ToBase64String(bytes), EngineJson.Hash(bytes));
    }
}
public sealed record UtilityInfo(string Name, string Label, bool Installed, string? Version, string? Executable, string? Editor, string SettingsSupport);
public sealed record Snapshot(List<UtilityInfo> Utilities, List<SettingFile> Files, string Hash);
public sealed record ApplyRequest(string RequestId, string Utility, List<SettingFile> Files, Dictionary<string,string> ExpectedHashes, List<string>? DeletedPaths = null, bool MirrorImages = false, List<string>? RetainedImagePaths = null);
public sealed record ApplyResult(string RequestId, string Status, string Message, string? SnapshotHash = null);
