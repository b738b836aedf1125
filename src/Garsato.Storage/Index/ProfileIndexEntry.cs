namespace Garsato.Storage.Index;

/// <summary>A known profile file, and the fingerprint of what it last contained.</summary>
public sealed record ProfileIndexEntry(
    string Id,
    string WorkspaceId,
    string Name,
    string FilePath,
    string ServerName,
    string DatabaseName,
    string ProfileHash,
    DateTimeOffset? LastOpenedAt);
