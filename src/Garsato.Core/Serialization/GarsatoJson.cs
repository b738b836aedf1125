/*
 * Builds the single shared, read-only set of serializer options for persisted documents, plus the
 * converter that stores a TableName as one string. Reading is lenient, with case-insensitive
 * names, comments and trailing commas, but constructor parameters marked required must be present.
 * Output is indented camelCase with relaxed escaping, so non-ASCII text is not turned into escape
 * sequences.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garsato.Core.Schema;

namespace Garsato.Core.Serialization;

/// <summary>
/// Central serializer options for every persisted Garsato document.
/// Enum values are written as strings, null properties are omitted.
/// </summary>
public static class GarsatoJson
{
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            RespectRequiredConstructorParameters = true,
        };

        options.Converters.Add(new JsonStringEnumConverter());
        options.Converters.Add(new TableNameJsonConverter());
        // Freezing stops callers from changing the shared instance, and filling in the default
        // resolver lets it handle types without further setup; SchemaJson copies it before
        // changing a setting.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}

/// <summary>Serializes <see cref="TableName"/> as "schema.name".</summary>
public sealed class TableNameJsonConverter : JsonConverter<TableName>
{
    public override TableName Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // GetString returns null for a JSON null token, which is rejected here, and throws for a
        // token that is not a string.
        var text = reader.GetString() ?? throw new JsonException("Table name must not be null.");
        try
        {
            return TableName.Parse(text);
        }
        catch (FormatException ex)
        {
            // Turning the parse failure into a JsonException makes it surface like any other
            // malformed-JSON error, which VersionedJson then wraps with the document name.
            throw new JsonException(ex.Message, ex);
        }
    }

    public override void Write(Utf8JsonWriter writer, TableName value, JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(writer);

        writer.WriteStringValue(value.ToString());
    }
}
