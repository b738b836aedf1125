using Garsato.Core.Schema;

namespace Garsato.Providers.SqlServer;

/// <summary>
/// Quoting for dynamically built SQL identifiers (SMO scripting, batch statements).
/// </summary>
public static class SqlIdentifier
{
    /// <summary>
    /// Wraps the name in brackets and doubles each closing bracket, so "a]b" becomes "[a]]b]" and
    /// cannot end the identifier early.
    /// </summary>
    public static string Quote(string identifier)
    {
        ArgumentException.ThrowIfNullOrEmpty(identifier);
        return "[" + identifier.Replace("]", "]]", StringComparison.Ordinal) + "]";
    }

    /// <summary>
    /// Schema and name are quoted separately, so a dot inside either stays part of that identifier.
    /// </summary>
    public static string Quote(TableName table) => Quote(table.Schema) + "." + Quote(table.Name);

    /// <summary>
    /// Quotes an object reference. Session temp tables ('#guid') cannot be split on
    /// dots like regular objects ('db.schema.name'), so they are quoted as one identifier.
    /// </summary>
    public static string QuoteTableReference(string table)
    {
        ArgumentException.ThrowIfNullOrEmpty(table);
        return table.StartsWith('#') ? Quote(table) : Quote(TableName.Parse(table));
    }
}
