/*
 * Checks a parsed JSON browser ruleset and, at the first structural problem, throws the single
 * InvalidOperationException built by Fail; nothing is returned or changed. A missing required
 * property, or one of the wrong JSON kind, throws from the System.Text.Json accessors instead.
 * Each rule is checked for id, scope, name, priority, targets and default browser, followed by
 * four browser profiles, and after the loop exactly one Common-scope rule must exist.
 */
using System.IO;
using System.Net;
using System.Text.Json;

namespace TorvaRix.EtcEngine;

/// <summary>
/// Validates the structure of a browser ruleset.
/// </summary>
public static class BrowserConfigurationValidation
{
    public static void Validate(JsonElement root)
    {
        if (root.GetProperty("Version").GetInt32() != 1) Fail();
        var rules = root.GetProperty("Rules");
        if (rules.ValueKind != JsonValueKind.Array) Fail();
        var count = rules.GetArrayLength();
        if (count is < 1 or > 100) Fail();

        var commonCount = 0;
        var ids = new HashSet<string>();
        foreach (var rule in rules.EnumerateArray())
        {
            var id = rule.GetProperty("Id").GetString();
            // The default string set compares ordinally, so "a" and "A" count as distinct ids,
            // while a blank or repeated id fails.
            if (string.IsNullOrWhiteSpace(id) || !ids.Add(id)) Fail();
            var scope = rule.GetProperty("Scope").GetString();
            if (scope == "Common") commonCount++;
            else if (scope is not "PC" and not "IP") Fail();
            if (string.IsNullOrWhiteSpace(rule.GetProperty("Name").GetString()) || rule.GetProperty("Priority").GetInt32() is < 0 or > 9999) Fail();
            var targetText = rule.GetProperty("Targets").GetString() ?? "";
            var targets = targetText.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
            // Common rules may have no targets, whereas PC and IP rules need at least one; only IP
            // targets are checked for format.
            if (scope != "Common" && targets.Length == 0) Fail();
            if (scope == "IP" && targets.Any(t => !IPAddress.TryParse(t, out _))) Fail();
            var selector = rule.GetProperty("DefaultBrowser").GetString();
            if (selector is not ("Keep" or "Chrome" or "Edge" or "Whale")) Fail();

            foreach (var browser in new[] { "Common", "Chrome", "Edge", "Whale" })
            {
                var profile = rule.GetProperty("Browsers").GetProperty(browser);
                var name = profile.GetProperty("Profile").GetString();
                // The name must be a bare file name: "a/b" fails because GetFileName returns "b",
                // and "." and ".." are rejected explicitly.
                if (string.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name) || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) Fail();
                var bar = profile.GetProperty("Bar").GetString();
                if (bar is not ("Keep" or "Show" or "Hide")) Fail();
                var startup = profile.GetProperty("Startup");
                // Size limits apply to every profile, including disabled or inheriting ones.
                if (startup.GetArrayLength() > 20) Fail();
                var bookmarks = profile.GetProperty("Bookmarks");
                if (bookmarks.GetArrayLength() > 500) Fail();
                if (browser != "Common")
                {
                    // Disabled or inheriting browser profiles skip the URL checks, but the Common
                    // profile never skips them.
                    if (!profile.GetProperty("Enabled").GetBoolean() || profile.GetProperty("Inherit").GetBoolean()) continue;
                }
                if (profile.GetProperty("SetStartup").GetBoolean())
                {
                    // With SetStartup enabled, the profile needs 1–20 startup URLs.
                    if (startup.GetArrayLength() == 0) Fail();
                    foreach (var url in startup.EnumerateArray()) RequireUrl(url.GetString());
                }
                if (profile.GetProperty("SetBookmarks").GetBoolean())
                    foreach (var bookmark in bookmarks.EnumerateArray())
                    {
                        RequireUrl(bookmark.GetProperty("Url").GetString());
                        // A null name or folder counts as length 0.
                        if ((bookmark.GetProperty("Name").GetString()?.Length ?? 0) > 4096 || (bookmark.GetProperty("Folder").GetString()?.Length ?? 0) > 4096) Fail();
                    }
            }
        }
        if (commonCount != 1) Fail();
    }

    internal static void Fail() => throw new InvalidOperationException("브라우저 설정 형식 오류 · 실행 파일/개인 프로필 데이터는 서버에 저장하지 않습니다.");

    internal static void RequireUrl(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "http" && uri.Scheme != "https" || uri.UserInfo.Length > 0) Fail();
    }
}
