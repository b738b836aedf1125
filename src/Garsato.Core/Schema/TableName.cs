namespace Garsato.Core.Schema;

/// <summary>A table reference — always two parts in practice (<c>[Schema].[Name]</c>).</summary>
public readonly record struct TableName(string Schema, string Name) : IComparable<TableName>
{
  /// <summary>Parse <c>Schema.Name</c> (brackets are quoted by the caller, not part of the
  /// name). Throws <see cref="FormatException"/> when there is no dot.</summary>
  public static TableName Parse(string qualifiedName)
  {
    // Null, empty or whitespace-only input throws ArgumentException before any dot search.
    ArgumentException.ThrowIfNullOrWhiteSpace(qualifiedName);
    int dot = qualifiedName.IndexOf('.', StringComparison.Ordinal);
    // A leading or trailing dot would leave an empty part, so ".Orders" and "dbo." are rejected
    // like a missing dot.
    if (dot <= 0 || dot == qualifiedName.Length - 1)
      throw new FormatException($"'{qualifiedName}' is not a schema-qualified table name (expected 'schema.name').");
    // Splits at the first dot only: "dbo.Order.Lines" gives schema "dbo" and name "Order.Lines".
    return new TableName(qualifiedName[..dot], qualifiedName[(dot + 1)..]);
  }

  /// <summary>Case-insensitive on both parts — the engines compare identifiers that way
  /// (a collation note, not a guarantee, but matching them keeps lookups consistent).</summary>
  public bool Equals(TableName other)
    => string.Equals(Schema, other.Schema, StringComparison.OrdinalIgnoreCase)
       && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Must fold case exactly as Equals does, or equal names could land in different hash buckets.
  /// </summary>
  public override int GetHashCode()
    => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(Schema ?? string.Empty),
                        StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? string.Empty));

  /// <summary>Schema first, then name — a stable document order for the report.</summary>
  public int CompareTo(TableName other)
  {
    // Ordinal, not culture-aware, so the report order does not shift with the machine's locale.
    int bySchema = string.Compare(Schema, other.Schema, StringComparison.OrdinalIgnoreCase);
    return bySchema != 0 ? bySchema : string.Compare(Name, other.Name, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>The schema-qualified name (<c>Schema.Name</c>) — what the app logs and prints.</summary>
  public override string ToString() => $"{Schema}.{Name}";
}
