/*
 * Compares desired setting files with a baseline snapshot and builds an ApplyRequest that holds
 * only the changed files and the valid deletions, or null when nothing differs.
 */
using System.Text.Json.Nodes;

namespace TorvaRix.EtcEngine;

public static class SettingsDelta
{
    public static ApplyRequest? Create(string requestId, string utility, IEnumerable<SettingFile> desired, Snapshot baseline,
        IEnumerable<string>? requestedDeletions = null, bool mirrorImages = false)
    {
        var before = baseline.Files.ToDictionary(f => SettingsStore.Normalize(f.Path), StringComparer.OrdinalIgnoreCase);
        var desiredList = desired.ToList();
        var desiredPaths = desiredList.Select(f => SettingsStore.Normalize(f.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A file counts as changed if its normalized path is missing from the baseline or its
        // SHA-256 differs, ignoring case.
        var changed = desiredList.Where(file => !before.TryGetValue(SettingsStore.Normalize(file.Path), out var current) ||
                                                !current.Sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)).ToList();
        // A deletion is kept only if the path exists in the baseline and is not also desired, so
        // an unknown path or a path that is also being written is dropped.
        var deleted = (requestedDeletions ?? Array.Empty<string>()).Select(SettingsStore.Normalize)
            .Where(path => !desiredPaths.Contains(path) && before.ContainsKey(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (changed.Count == 0 && deleted.Count == 0) return null;

        // Each touched path maps to its baseline hash; a newly added file maps to null.
        var expected = changed.Select(f => SettingsStore.Normalize(f.Path)).Concat(deleted)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(path => path, path => before.GetValueOrDefault(path)?.Sha256, StringComparer.OrdinalIgnoreCase);
        // With mirroring on, the list holds every desired image path, changed or not, sorted and
        // without duplicates.
        var changedImages = mirrorImages
            ? desiredList.Where(f => ImageAssets.IsImage(f.Path))
                .Select(f => SettingsStore.Normalize(f.Path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList()
            : null;
        return new ApplyRequest(requestId, utility, changed, expected, deleted, false, changedImages);
    }
}
