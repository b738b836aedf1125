using System.Text.Json.Nodes;
using Garsato.Core.Profiles;
using Garsato.Core.Serialization;

namespace Garsato.Core.Workspaces;

/// <summary>
/// Reads and writes <c>*.garsato-workspace.json</c> files. A workspace is a single file 
/// that references any number of profiles by path and names the identity sets they are 
/// matched across.
/// </summary>
public static class WorkspaceSerializer
{
	public const string FileExtension = ".garsato-workspace.json";

	/// <summary>
	/// The chain holds one step per older version; AddMinGroupSize covers version 1, so a document
	/// at version 1 or 2 can be read.
	/// </summary>
	internal static IReadOnlyList<IJsonMigration> Migrations { get; } = [new AddMinGroupSize()];

	private static readonly VersionedJson<Workspace> Json = new("workspaceVersion", currentVersion: 2, Migrations);

	public static Workspace Deserialize(string json, string? sourceName = null) => Json.Deserialize(json, sourceName);

	public static string Serialize(Workspace workspace) => Json.Serialize(workspace);

	public static async Task SaveAsync(Workspace workspace, string path, CancellationToken cancellationToken = default)
	{
		// GetFullPath first so a bare file name like "a.garsato-workspace.json" still yields its
		// working directory instead of an empty string.
		var directory = Path.GetDirectoryName(Path.GetFullPath(path));

		// An empty directory means the path has no parent part, and CreateDirectory would throw on
		// it.
		if (!string.IsNullOrEmpty(directory))
			Directory.CreateDirectory(directory);

		await AtomicFile.WriteAllTextAsync(path, Serialize(workspace), cancellationToken)
			.ConfigureAwait(false);
	}

	/// <summary>
	/// Loads a workspace and every profile it references. Profile references are resolved relative to the 
	/// workspace's own directory, so an entire set &mdash; workspace, profiles, schema mappings and 
	/// person mappings &mdash; can be referenced and copied as a unit.
	/// </summary>
	/// <remarks>
	/// A referenced profile that cannot be loaded is not fatal here; validation reports it as an error. 
	/// The failure is recorded on the <see cref="LoadedProfile"/> rather than thrown.
	/// </remarks>
	public static async Task<LoadedWorkspace> LoadAsync(string path, CancellationToken cancellationToken = default)
	{
		var fullPath = Path.GetFullPath(path);
		var json = await File.ReadAllTextAsync(fullPath, cancellationToken).ConfigureAwait(false);
		// Only the file name is passed as the source name, so messages name the file without its
		// full location.
		var workspace = Deserialize(json, Path.GetFileName(fullPath));
		// Falls back to "." when the full path is a root, so relative profile paths still combine.
		var baseDirectory = Path.GetDirectoryName(fullPath) ?? ".";

		var profiles = new List<LoadedProfile>();

		foreach (var reference in workspace.Profiles)
		{
			// Relative references resolve against the workspace directory, not the working
			// directory; absolute references are taken as they stand because Combine ignores the
			// base then.
			var profilePath = Path.GetFullPath(Path.Combine(baseDirectory, reference.Path));

			try
			{
				var profile = await ProfileSerializer.LoadAsync(profilePath, cancellationToken)
					.ConfigureAwait(false);

				profiles.Add(new LoadedProfile(reference, profilePath, profile, LoadError: null));
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
				or System.Text.Json.JsonException or DocumentVersionException)
			{
				// Every reference yields one entry, loaded or not, so the list keeps the
				// workspace's profile order and count.
				profiles.Add(new LoadedProfile(reference, profilePath, Profile: null, ex.Message));
			}
		}

		return new LoadedWorkspace(workspace, fullPath, profiles);
	}
}

/// <summary>
/// The v1 &rarr; v2 body step, kept as a named type rather than an inline lambda so the chain reads as 
/// a list of what each version changed.
/// </summary>
internal sealed class AddMinGroupSize : IJsonMigration
{
	/// <summary>
	/// Runs on documents at version 1 and carries them to version 2.
	/// </summary>
	public int FromVersion => 1;

	public void Apply(JsonObject document)
	{
		// Deliberately empty. The step is registered so that a v1 document is accepted and read 
		// with the model's defaults instead of being refused.
	}
}
