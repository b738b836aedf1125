namespace Garsato.Core.Workspaces;

/// <summary>
/// A workspace: the single unit a team shares.
/// One file that reproduces everything — the ordered list of profiles to load, the locale that
/// governs interpretation, and the seed that controls the pseudonymiser.
/// Two people with the same workspace file and the same source data produce the same output.
/// </summary>
public sealed record Workspace
{
    /// <summary>
    /// New workspaces are stamped with this value through the WorkspaceVersion initialiser. Raising
    /// it changes what every newly created workspace records.
    /// </summary>
    public const int CurrentVersion = 2;

    /// <summary>
    /// The smallest group shown without suppression. A count of fewer than this is itself
    /// identifying, so results below it are withheld. Spanish practice, and the sane default.
    /// </summary>
    public const int DefaultMinGroupSize = 5;

    /// <summary>
    /// Defaults to CurrentVersion only when the value is not supplied. A deserialiser that sets the
    /// property keeps the file's number, so older workspaces still report their own version.
    /// </summary>
    public int WorkspaceVersion { get; init; } = CurrentVersion;

    /// <summary>Required. No default — a workspace without a name cannot be told apart from
    /// any other in a list of candidates for Browse.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// BCP-47, e.g. "es-ES". Governs number parsing (<c>"0,440"</c> → 0.44 under this locale,
    /// not 440) and the decimal separator in rendered output. The same string parses as two
    /// different numbers depending on this, so it is recorded rather than defaulted to the
    /// machine's ambient culture.
    /// </summary>
    public string Locale { get; init; } = "es-ES";

    /// <summary>
    /// Where the masking key comes from. <see cref="KeyMode.PerRun"/>: a random key per run, never
    /// stored, so the result cannot be linked back. <see cref="KeyMode.Stored"/>: a key kept in the
    /// secret store, so the same person gets the same fake identity on every refresh.
    /// </summary>
    public KeyMode KeyMode { get; init; } = KeyMode.PerRun;

    /// <summary>
    /// The minimum group size below which results are withheld.
    /// </summary>
    public int MinGroupSize { get; init; } = DefaultMinGroupSize;

    /// <summary>
    /// The individuals a person set may be drawn from. A cohort filtered from a person set is
    /// that set minus exclusions; nothing else. Each set answers "what is the whole" for a
    /// different predicate, which is why the universe a question is posed in is part of the
    /// question. Requires at least one.
    /// </summary>
    public IReadOnlyList<PersonSet> PersonSets { get; init; } = Array.Empty<PersonSet>();

    /// <summary>
    /// The profiles, in the order they are applied. Order matters: a later profile that writes
    /// a column an earlier one already wrote is two rules fighting. Each profile says <i>what
    /// is true</i>; this is where the truth can be over-determined, so it is where it gets
    /// checked.
    /// </summary>
    public IReadOnlyList<WorkspaceProfileRef> Profiles { get; init; } = Array.Empty<WorkspaceProfileRef>();
}

/// <summary>One set of individuals the workspace studies.</summary>
/// <param name="IdentitySource">Where the set's membership comes from.</param>
public sealed record PersonSet(string Name, IdentitySource IdentitySource);

/// <summary>
/// Where a person set's membership comes from: one row in one profile's table per person.
/// </summary>
/// <param name="BirthDateColumn">
/// When present, age is auditable from different population views. When absent, ages are as
/// reported by experienced testers and are not pooled with dated ages.
/// </param>
public sealed record IdentitySource(
    string Profile,
    Schema.TableName Table,
    string KeyColumn,
    string? GenderColumn = null,
    string? BirthDateColumn = null);

/// <summary>
/// A reproducible reference to a profile file within a workspace. Routes on the
/// relative path so the directory can be renamed without breaking the workspace.
///
/// Reference rather than embed: the profile stays a file people read and diff on
/// its own, one alteration shares with a different cohort — which is the point of
/// not folding them together.
/// </summary>
/// <param name="Path">From the workspace file's directory. For example: WAIS/Vocabulary.json.</param>
/// <param name="Order">Later profiles see the data as the earlier ones left it.</param>
public sealed record WorkspaceProfileRef(string Path, int Order);

/// <summary>
/// A workspace loaded from disk — held open for Browse, pass processing, and query. The
/// workspace file itself is not a dataset; it holds no measurements and no identities.
/// </summary>
/// <param name="Profiles">In <c>Order</c>, ascending.</param>
public sealed record LoadedWorkspace(
    Workspace Workspace,
    string FilePath,
    IReadOnlyList<LoadedProfile> Profiles)
{
    /// <summary>The directory that <c>Path</c> entries are relative to.</summary>
    public string Directory => Path.GetDirectoryName(FilePath) ?? ".";

    /// <summary>In <c>Order</c>, ascending. What a Browse preview applies.</summary>
    public IEnumerable<LoadedProfile> InOrder => Profiles.OrderBy(p => p.Reference.Order);

    /// <summary>
    /// Finds a profile by its workspace-relative path. Tolerant of separator and leading-dot
    /// noise because the command line is where paths get typed in by hand.
    /// </summary>
    public LoadedProfile? FindByPath(string relativePath) =>
        Profiles.FirstOrDefault(p => PathsEqual(p.Reference.Path, relativePath));

    /// <summary>
    /// Case-insensitive ordinal comparison after normalising both sides. "wais/Vocabulary.json"
    /// therefore matches "WAIS/vocabulary.json" even on file systems that treat those as different
    /// files. FindByPath returns the first such match in list order.
    /// </summary>
    internal static bool PathsEqual(string a, string b) =>
        string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Turns backslashes into forward slashes and then strips any leading run of dots and slashes.
    /// "./WAIS/x.json", ".\WAIS\x.json" and "WAIS/x.json" all become "WAIS/x.json".
    /// "../WAIS/x.json" becomes the same string too, so a parent-directory prefix is not told
    /// apart.
    /// </summary>
    private static string Normalize(string path) =>
        path.Replace('\\', '/').TrimStart('.', '/');
}

/// <summary>A referenced profile, loaded (or the reason it did not load).</summary>
/// <param name="FullPath">Set when the file was found, whether or not it loaded. Lets tooling
/// distinguish "not there" from "there but broken", which need different fixes.</param>
public sealed record LoadedProfile(
    WorkspaceProfileRef Reference,
    string FullPath,
    Profiles.Profile? Profile,
    string? LoadError);
