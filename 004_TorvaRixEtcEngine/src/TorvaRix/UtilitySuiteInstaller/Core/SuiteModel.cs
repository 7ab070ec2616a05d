using System.Collections.Generic;

namespace TorvaRix.UtilitySuiteInstaller.Core;

/// <summary>
/// A suite release: Channel is test or stable; ReleaseId is non-blank and at most 128 characters.
/// </summary>
public sealed record SuiteManifest(string ReleaseId, string Channel, List<SuiteComponent> Components);

/// <summary>
/// Id is one of the allowed component ids. Required marks a component the suite always installs.
/// </summary>
public sealed record SuiteComponent(string Id, string Name, List<SuiteFile> Files, bool Required);

/// <summary>
/// RelativePath uses '/' and, except for Core, starts with "&lt;Id&gt;/". An existing code file whose hash
/// is in RecognizedExistingSha256 may be replaced instead of preserved.
/// </summary>
public sealed record SuiteFile(string RelativePath, string Sha256, long Length, string? Version, List<string>? RecognizedExistingSha256, string? Description);

/// <summary>
/// A per-file or per-component finding; Path is empty for a component-wide one. A Code starting
/// with "blocked-" stops an install.
/// </summary>
public sealed record SuiteNotice(string Component, string Path, string Code);

/// <summary>One progress step of a component; Completed and Total count files when known.</summary>
public sealed record SuiteProgress(string Component, string Stage, string State, int? Completed, int? Total, string? Detail = null);

/// <summary>Status is observed, recovery-required, blocked-preflight, not-installed, completed, completed-with-preserved, failed-rolled-back or recovered.</summary>
public sealed record SuiteResult(string Status, List<SuiteNotice> Notices, List<string> Components);

/// <summary>One Core file whose ownership moves from BeforeSha256 to AfterSha256 during a core update.</summary>
public sealed record SuiteCoreFileChange(string Path, string BeforeSha256, string AfterSha256);
