/*
 * Loads a JSON document of type T in stages. It parses the text loosely into a node tree, reads
 * the version number, runs the registered migrations one version at a time up to the current
 * version, and only then binds the tree with the shared GarsatoJson options. Each migration is
 * keyed by the version it upgrades from and edits the tree in place. A document newer than the
 * current version, or a gap in the migration chain, raises DocumentVersionException, and errors
 * name the source document.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garsato.Core.Serialization;

/// <summary>
/// Opens and saves versioned JSON documents.
/// On open, the raw JSON is upgraded step by step (v1→v2→…) before the typed bind.
/// A file created with a newer Garsato than the installed one is refused — never saved back destructively.
/// </summary>
public sealed class VersionedJson<T> where T : class
{
    private readonly string _versionProperty;
    private readonly int _currentVersion;
    private readonly Dictionary<int, IJsonMigration> _migrations;

    public VersionedJson(string versionProperty, int currentVersion, IEnumerable<IJsonMigration>? migrations = null)
    {
        _versionProperty = versionProperty;
        _currentVersion = currentVersion;
        // Migrations are keyed by FromVersion, so two migrations with the same FromVersion make
        // ToDictionary throw.
        _migrations = (migrations ?? []).ToDictionary(m => m.FromVersion);
    }

    public T Deserialize(string json, string? sourceName = null)
    {
        ArgumentNullException.ThrowIfNull(json);

        var source = sourceName ?? typeof(T).Name;

        JsonObject root;
        try
        {
            root = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            }) as JsonObject ?? throw new JsonException("The root must be a JSON object.");
        }
        catch (JsonException ex)
        {
            throw new JsonException($"{source} is not valid JSON: {ex.Message}", ex);
        }

        var version = ReadVersion(root, source);

        if (version > _currentVersion)
        {
            throw new DocumentVersionException(
                $"{source} has {_versionProperty} {version}, but this Garsato supports up to {_currentVersion}. Update Garsato to open it.");
        }

        // With version 1 and a current version of 3, the migrations from 1 and from 2 run in turn
        // and the version property ends as 3; an up-to-date document skips the loop.
        for (var from = version; from < _currentVersion; from++)
        {
            if (!_migrations.TryGetValue(from, out var migration))
            {
                throw new DocumentVersionException($"No migration from {_versionProperty} {from} to {from + 1} for {source}.");
            }

            migration.Apply(root);
            root[_versionProperty] = from + 1;
        }

        try
        {
            return root.Deserialize<T>(GarsatoJson.Options)
                ?? throw new JsonException($"{source} is empty.");
        }
        catch (JsonException ex) when (!ex.Message.StartsWith(source, StringComparison.Ordinal))
        {
            throw new JsonException($"{source} is invalid: {ex.Message}", ex);
        }
    }

    public string Serialize(T value)
    {
        ArgumentNullException.ThrowIfNull(value);

        return System.Text.Json.JsonSerializer.Serialize(value, GarsatoJson.Options) + Environment.NewLine;
    }

    private int ReadVersion(JsonObject document, string source)
    {
        var property = document.FirstOrDefault(p => string.Equals(p.Key, _versionProperty, StringComparison.OrdinalIgnoreCase));
        // The property lookup ignores case; a missing property yields a default pair with a null
        // value, and anything other than an integer of at least 1 is rejected.
        if (property.Value is JsonValue value && value.TryGetValue<int>(out var version) && version >= 1)
        {
            return version;
        }

        throw new DocumentVersionException($"{source} has no valid '{_versionProperty}'.");
    }
}

/// <summary>A document has an unknown or newer version and must not be read by this installation.</summary>
public sealed class DocumentVersionException : Exception
{
    public DocumentVersionException(string message)
        : base(message)
    {
    }
}
