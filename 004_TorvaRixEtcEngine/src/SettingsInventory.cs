/*
 * Builds a readable, sorted list of configuration files from a set of setting files. Each file's
 * path is normalized and filtered. The path and, for machine overrides, the decoded JSON content
 * decide a scope and target label. Rows are then ordered by utility label, scope rank, target and
 * path.
 */
using System.Text.Json;

namespace TorvaRix.EtcEngine;

/// <summary>
/// One row per configuration file. Utility is the first path segment, UtilityLabel its display
/// name, and Size the decoded or asset size in bytes.
/// </summary>
public sealed record SettingsInventoryRow(
    string Utility,
    string UtilityLabel,
    string Scope,
    string Target,
    string Path,
    long Size);

public static class SettingsInventory
{
    public static List<SettingsInventoryRow> Describe(IEnumerable<SettingFile> files)
    {
        var rows = new List<SettingsInventoryRow>();
        foreach (var file in files)
        {
            var normalized = SettingsStore.Normalize(file.Path);
            var parts = normalized.Split('/');
            // Files at the top level with no folder, images, and files with extensions other than
            // json/ini/xml/config are skipped.
            if (parts.Length < 2 || ImageAssets.IsImage(normalized) || !IsConfiguration(normalized)) continue;

            var utility = parts[0];
            // Files default to the shop-wide scope for all seats unless one of the two special
            // cases below applies.
            var scope = "매장 공용";
            var target = "전체 자리";

            // The shared controller config gets its own scope. A file counts as an override only
            // at exactly Utility/MachineOverrides/name.ext, and its file name without extension is
            // the fallback target.
            if (normalized.Equals("Controller/published-config.json", StringComparison.OrdinalIgnoreCase))
            {
                scope = "공통 실행";
                target = "전체 유틸리티";
            }
            else if (parts.Length == 3 && parts[1].Equals("MachineOverrides", StringComparison.OrdinalIgnoreCase))
            {
                (scope, target) = DescribeOverride(file, Path.GetFileNameWithoutExtension(parts[2]));
            }

            rows.Add(new SettingsInventoryRow(utility, Label(utility), scope, target, normalized, DecodedLength(file)));
        }

        // The sort uses ScopeOrder, so scopes follow a fixed rank rather than alphabetical order.
        return rows
            .OrderBy(x => x.UtilityLabel, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => ScopeOrder(x.Scope))
            .ThenBy(x => x.Target, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static (string Scope, string Target) DescribeOverride(SettingFile file, string fallback)
    {
        try
        {
            // Bad base64, invalid JSON, or a root that is not an object (TryGetProperty then
            // throws) all end in the catch below.
            using var document = JsonDocument.Parse(Convert.FromBase64String(file.ContentBase64));
            var root = document.RootElement;
            if (root.TryGetProperty("target_mode", out var modeElement) &&
                modeElement.ValueKind == JsonValueKind.String)
            {
                var mode = modeElement.GetString();
                if (!string.IsNullOrEmpty(mode))
                {
                    // The mode is matched case-insensitively; an unrecognized mode still gets a
                    // generic conditional scope.
                    var scope = mode.ToLowerInvariant() switch
                    {
                        "seat" => "자리/PC명",
                        "ip" => "IP 주소",
                        "resolution" => "화면 해상도",
                        _ => "조건별"
                    };
                    // Only string items are joined, for example ["A01","A02"] gives "A01, A02"; a
                    // missing array or an empty result falls back to the file name.
                    var values = root.TryGetProperty("target_values", out var valuesElement) &&
                                 valuesElement.ValueKind == JsonValueKind.Array
                        ? string.Join(", ", valuesElement.EnumerateArray()
                            .Where(x => x.ValueKind == JsonValueKind.String)
                            .Select(x => x.GetString()))
                        : fallback;
                    return (scope, string.IsNullOrWhiteSpace(values) ? fallback : values);
                }
            }

            // Without a usable target_mode, the file is treated as a single-PC override named by
            // machine_name, or by the file name.
            var machine = root.TryGetProperty("machine_name", out var machineElement) &&
                          machineElement.ValueKind == JsonValueKind.String
                ? machineElement.GetString()
                : null;
            return ("PC 전용", string.IsNullOrWhiteSpace(machine) ? fallback : machine!);
        }
        catch
        {
            // Content that cannot be parsed is still listed, with a generic per-seat scope and the
            // file name as target.
            return ("자리별 설정", fallback);
        }
    }

    private static bool IsConfiguration(string path) =>
        new[] { ".json", ".ini", ".xml", ".config" }.Contains(
            Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A positive AssetSize is used directly; otherwise the size is the decoded base64 length, and
    /// if decoding fails the raw AssetSize is returned.
    /// </summary>
    private static long DecodedLength(SettingFile file)
    {
        try
        {
            return file.AssetSize > 0
                ? file.AssetSize
                : Convert.FromBase64String(file.ContentBase64).Length;
        }
        catch
        {
            return file.AssetSize;
        }
    }

    /// <summary>
    /// Rank used for sorting; any scope not listed sorts last with 6.
    /// </summary>
    private static int ScopeOrder(string scope) => scope switch
    {
        "공통 실행" => 0,
        "매장 공용" => 1,
        "PC 전용" => 2,
        "자리/PC명" => 3,
        "IP 주소" => 4,
        "화면 해상도" => 5,
        _ => 6
    };

    /// <summary>
    /// Known utility folders get display names; any other folder name is shown unchanged.
    /// </summary>
    private static string Label(string utility) => utility switch
    {
        "Controller" => "공통 실행 설정",
        "AudioModeSwitcher" => "오디오 모드 전환",
        "DeskTop" => "바탕화면 변경",
        "BrowserManager" => "웹 브라우저 관리",
        "IconArrange" => "아이콘 정렬",
        "FireChanger" => "관리프로그램 배경 변경",
        "LogiGHUB" => "Logitech G HUB",
        _ => utility
    };
}
