using System;
using System.Collections.Generic;
using System.Linq;
using Garsato.Core.Schema;

namespace Garsato.Core.Profiles;

/// <summary>One table a profile anonymises: its classification, its column rules and its
/// allowlist.</summary>
public sealed record TableProfile
{
    public required TableName Table { get; init; }
    public TableClassification Classification { get; init; }
    public IReadOnlyList<ColumnRule> Columns { get; init; } = Array.Empty<ColumnRule>();
    /// <summary>
    /// A null allowlist means the table has none.
    /// </summary>
    public Allowlist? Allowlist { get; init; }

    /// <summary>
    /// Column names match case-insensitively and the first match wins, mirroring the column-name
    /// rule lookup.
    /// </summary>
    public ColumnRule? FindColumn(string column) =>
        Columns.FirstOrDefault(c => string.Equals(c.Column, column, StringComparison.OrdinalIgnoreCase));
}
