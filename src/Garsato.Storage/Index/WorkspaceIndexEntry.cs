namespace Garsato.Storage.Index;

/// <summary>
/// One row of the recent-workspaces list in the embedded index: the metadata a workspace list loads, without
/// the workspace file's content.
/// </summary>
/// <param name="Id">A stable id, distinct from the file path, so renaming or moving a .garsato.yml keeps its
/// history row (last opened/dry-run/run) attached.</param>
/// <param name="FilePath">The absolute path to the .garsato.yml — never the yml's content.</param>
/// <param name="WorkspaceHash">The last hash the app saw for this file, so a caller can tell whether it is
/// still sitting on the version the recorded history belongs to.</param>
public sealed record WorkspaceIndexEntry(
    string Id,
    string Name,
    string FilePath,
    string WorkspaceHash,
    DateTimeOffset? LastOpenedAt,
    DateTimeOffset? LastDryRunAt,
    DateTimeOffset? LastRunAt);
