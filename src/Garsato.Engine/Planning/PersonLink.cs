using Garsato.Core.Schema;

namespace Garsato.Engine.Planning;

/// <summary>
/// Plan-time information about the path from this table back to the per-subject
/// erasure registry.
/// </summary>
/// <param name="PersonSet"><see cref="ErasureEventMetadata.PersonSet"/> value to look up.</param>
/// <param name="AnchorTable">
/// Table whose primary key matches the link's <c>AnchorColumn</c> / <c>ViaColumn</c>.
/// </param>
/// <param name="KeyColumn">Per-person key column matched against the erasure registry.</param>
/// <param name="ViaColumn">FK column on the emitting table — Pattern C only.</param>
/// <param name="AnchorColumn">PK column on <paramref name="AnchorTable"/> — Pattern B / C.</param>
public sealed record PersonLink(
    string PersonSet,
    TableName AnchorTable,
    string KeyColumn,
    string? ViaColumn = null,
    string? AnchorColumn = null);
