using Garsato.Core.Serialization;

namespace Garsato.Core.Profiles;

/// <summary>
/// Persisted as versioned JSON with migrations between versions, so profiles stay shareable as the tool evolves.
/// </summary>
public static class ProfileSerializer
{
    public const string FileExtension = ".garsato.json";

    internal static IReadOnlyList<IJsonMigration> Migrations { get; } =
    [
        new AddColumnNameRules(),
        new AddRedactText(),
        new AddQuasiIdentifier(),
    ];

    /// <summary>
    /// The current version is 4; each migration steps one version up, so a version-1 file passes
    /// through all three in order.
    /// </summary>
    private static readonly VersionedJson<Profile> Json = new("profileVersion", 4, Migrations);

    public static Profile Deserialize(string json, string? sourceName = null) => Json.Deserialize(json, sourceName);

    public static string Serialize(Profile profile) => Json.Serialize(profile);

    /// <summary>
    /// The file name is passed along so deserialization errors can name the offending profile.
    /// </summary>
    public static async Task<Profile> LoadAsync(string path, CancellationToken cancellationToken = default)
        => Deserialize(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false), Path.GetFileName(path));

    public static async Task SaveAsync(Profile profile, string path, CancellationToken cancellationToken = default)
    {
        // The target directory is created first when the path has one.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        // GetFullPath makes a bare file name resolve to the working directory, so a directory is
        // normally found; the empty check guards a root path.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The atomic write leaves the previous profile intact if writing fails partway.
        await AtomicFile.WriteAllTextAsync(path, Serialize(profile), cancellationToken).ConfigureAwait(false);
    }
}

// The profile's own schema gains columnNameRules in version 2; existing profiles have none yet.
internal sealed class AddColumnNameRules : IJsonMigration
{
    public int FromVersion => 1;

    public void Apply(System.Text.Json.Nodes.JsonObject document)
    {
        // nothing to migrate: columnNameRules is an optional collection, absent means none
    }
}

// The redactText rule type joins the schema in version 3; no existing profile has one to migrate.
internal sealed class AddRedactText : IJsonMigration
{
    public int FromVersion => 2;

    public void Apply(System.Text.Json.Nodes.JsonObject document)
    {
        // nothing to migrate: redactText is a new rule type, never stored before version 3
    }
}

// The quasiIdentifier rule type joins the schema in version 4; no existing profile has one to migrate.
internal sealed class AddQuasiIdentifier : IJsonMigration
{
    public int FromVersion => 3;

    public void Apply(System.Text.Json.Nodes.JsonObject document)
    {
        // nothing to migrate: quasiIdentifier is a new rule type, never stored before version 4
    }
}
