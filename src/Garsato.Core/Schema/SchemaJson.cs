using System.Text.Json;
using System.Text.Json.Serialization;
using Garsato.Core.Serialization;

namespace Garsato.Core.Schema;

/// <summary>
/// Serializes <see cref="DatabaseSchema"/> snapshots as JSON
/// and computes change-detection hashes.
/// </summary>
public static class SchemaJson
{
    // Every property is written, including nulls and zeros.
    private static readonly JsonSerializerOptions Options = new(GarsatoJson.Options)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    public static string Serialize(DatabaseSchema schema) =>
        System.Text.Json.JsonSerializer.Serialize(schema, Options);

    public static DatabaseSchema Deserialize(string json) =>
        System.Text.Json.JsonSerializer.Deserialize<DatabaseSchema>(json, Options)
        ?? throw new System.IO.InvalidDataException("Schema JSON is empty.");

    /// <summary>
    /// SHA-256 of the schema content excluding RowCountEstimate.
    /// Used to detect "schema changed?" vs a fresh snapshot.
    /// </summary>
    public static string Hash(DatabaseSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);

        // Row counts drift with data, not structure; zeroing them keeps the hash stable when only
        // row numbers change.
        var normalized = schema with
        {
            Tables = schema.Tables
                .Select(t => t with { RowCountEstimate = 0 })
                .ToArray(),
        };

        // Depends on Serialize being deterministic; reordering tables or columns changes the hash
        // even with identical content.
        return ContentHash.Of(Serialize(normalized));
    }
}
