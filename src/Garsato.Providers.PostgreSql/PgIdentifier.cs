using Garsato.Core.Schema;

namespace Garsato.Providers.PostgreSql;

/// <summary>Quotes PostgreSQL identifiers with double quotes.</summary>
public static class PgIdentifier
{
    public static string Quote(string identifier)
    {
        ArgumentException.ThrowIfNullOrEmpty(identifier);
        // Doubling embedded double quotes keeps the name a single identifier; a"b becomes "a""b".
        return "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Schema and name are quoted separately so a dot inside either part stays literal.
    /// </summary>
    public static string Quote(TableName table) => Quote(table.Schema) + "." + Quote(table.Name);

    /// <summary>
    /// Quotes a free-text reference: a CTE alias (<c>#name</c>) quotes as a bare identifier; anything
    /// else is parsed as a possibly schema-qualified table name.
    /// </summary>
    public static string QuoteTableReference(string table)
    {
        ArgumentException.ThrowIfNullOrEmpty(table);
        // Only the leading # is stripped; "#cte" quotes as "cte", never schema-qualified.
        return table.StartsWith('#') ? Quote(table[1..]) : Quote(TableName.Parse(table));
    }
}
