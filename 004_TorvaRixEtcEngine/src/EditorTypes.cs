namespace TorvaRix.EtcEngine;

/// <summary>Editor to server envelope.</summary>
/// <remarks>
/// <see cref="MirrorImages"/> requests mirror mode on Save/Delete; it defaults to
/// false. <see cref="RequestId"/>, <see cref="BaselineId"/> and <see cref="Hashes"/>
/// are optional and default to null.
/// </remarks>
public sealed record EditorSubmission(
    string Action,
    System.Collections.Generic.List<SettingFile>? Files = null,
    System.Collections.Generic.List<string>? DeletedPaths = null,
    ImageChunk? Image = null,
    bool MirrorImages = false,
    string? RequestId = null,
    string? BaselineId = null,
    System.Collections.Generic.Dictionary<string, string>? Hashes = null);

/// <summary>Server to editor envelope.</summary>
public sealed record EditorReply(
    string Status,
    string Message,
    System.Collections.Generic.List<ServerResult>? Servers = null,
    long? ImageOffset = null,
    System.Collections.Generic.List<SettingFile>? Files = null,
    string? RequestId = null,
    string? BaselineId = null,
    System.Collections.Generic.Dictionary<string, string>? Hashes = null)
{
    /// <summary>
    /// Declared outside the positional list, so it is set only through an object initializer or a
    /// with-expression and is left out of Deconstruct. It stays null when unset, yet still counts
    /// in record equality.
    /// </summary>
    public string? Acceptance { get; init; }
}
