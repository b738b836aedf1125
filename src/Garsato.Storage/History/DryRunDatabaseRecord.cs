namespace Garsato.Storage.History;

/// <summary>
/// One database's entry in a recorded dry run.
/// </summary>
public sealed record DryRunDatabaseRecord(
    string ServerId,
    string DatabaseName,
    string ProfilePath,
    string ProfileHash,
    string SchemaHash,
    string Status);
