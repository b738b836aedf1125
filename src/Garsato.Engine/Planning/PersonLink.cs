using Garsato.Core.Schema;

namespace Garsato.Engine.Planning;

/// <summary>
/// Plan-time information about the path from this table back to the per-subject
/// erasure registry.
/// </summary>
/// <param name="PersonSet">Name of the <see cref="Core.Workspaces.PersonSet"/> to look up.</param>
/// <param name="AnchorTable">
/// Table whose primary key matches the link's <c>AnchorColumn</c> / <c>ViaColumn</c>.
/// </param>
/// <param name="KeyColumn">Per-person key column matched against the erasure registry.</param>
/// <param name="ViaColumn">FK column on the emitting table; null on the anchor table itself.</param>
/// <param name="AnchorColumn">PK column on <paramref name="AnchorTable"/>; null on the anchor table itself.</param>
public sealed record PersonLink(
    string PersonSet,
    TableName AnchorTable,
    string KeyColumn,
    string? ViaColumn = null,
    string? AnchorColumn = null);
