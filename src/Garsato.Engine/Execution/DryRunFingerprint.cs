using System.Collections.Generic;
using System.Linq;
using Garsato.Engine.DryRun;
using Garsato.Engine.Planning;

namespace Garsato.Engine.Execution;

/// <summary>
/// Recomputable identity of a dry-run WITHOUT needing the source data: the
/// workspace hash + each database's profile hash + schema hash.
/// Deterministic (no timestamps).
/// </summary>
public sealed record DryRunFingerprint(
    string WorkspaceHash,
    IReadOnlyList<DatabaseFingerprint> Databases)
{
    public static DryRunFingerprint From(DryRunResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // One entry per planned database, kept in plan order, so the fingerprint compares equal
        // only when the order matches too. The list is wrapped read-only so callers cannot change
        // a fingerprint after it is built.
        return new DryRunFingerprint(result.Plan.WorkspaceHash, result.Plan.Databases
            .Select(d => new DatabaseFingerprint(d.ProfilePath, d.ProfileHash, d.SchemaHash ?? ""))
            .ToList().AsReadOnly());
    }

    /// <summary>Two fingerprints are equal when their hashes and their databases, in order, are.</summary>
    public bool Equals(DryRunFingerprint? other) =>
        other is not null && WorkspaceHash == other.WorkspaceHash && Databases.SequenceEqual(other.Databases);

    public override int GetHashCode() => HashCode.Combine(WorkspaceHash, Databases.Count);
}

public sealed record DatabaseFingerprint(string ProfilePath, string ProfileHash, string SchemaHash);
