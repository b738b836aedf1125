using System.Text.Json.Nodes;

namespace Garsato.Core.Serialization;

/// <summary>One upgrade step of a versioned JSON document, from <see cref="FromVersion"/> to the next.</summary>
public interface IJsonMigration
{
    /// <summary>The document version this step reads.</summary>
    int FromVersion { get; }

    /// <summary>Rewrites the raw document in place to the next version.</summary>
    void Apply(JsonObject document);
}
