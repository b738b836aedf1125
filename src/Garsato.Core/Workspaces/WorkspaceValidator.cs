using Garsato.Core.Profiles;
using Garsato.Core.Validation;

namespace Garsato.Core.Workspaces;

/// <summary>
/// Validates a workspace and its profiles as a unit. Each profile is validated on its own first 
/// (<see cref="ProfileValidator"/>); this adds what only a group of profiles can know &mdash; whether 
/// two of them would allocate the same person &mdash; and checks the identity model itself.
/// </summary>
public static class WorkspaceValidator
{
	public static ValidationResult Validate(LoadedWorkspace loaded, Func<string,bool> isServerKnown)
	{
		ArgumentNullException.ThrowIfNull(loaded);
		ArgumentNullException.ThrowIfNull(isServerKnown);

		var issues = new List<ValidationIssue>();
		var workspace = loaded.Workspace;

		if (string.IsNullOrWhiteSpace(workspace.Name))
			issues.Add(Error("MissingName", "The workspace has no name."));

		if (workspace.Profiles.Count == 0)
			issues.Add(Error("NoProfiles", "The workspace contains no profiles."));

		// Paths are compared with backslashes as slashes and case ignored, so "a\\p.json" and
		// "A/p.json" count as one profile.
		foreach (var duplicate in workspace.Profiles.GroupBy(p => p.Path.Replace('\\', '/'), StringComparer.OrdinalIgnoreCase)
			.Where(g => g.Count() > 1))
		{
			issues.Add(Error("DuplicateProfile", $"Profile '{duplicate.Key}' is listed {duplicate.Count()} times."));
		}

		// Order is compared exactly; two profiles with Order 3 are reported once, naming both
		// paths.
		foreach (var duplicate in workspace.Profiles.GroupBy(p => p.Order).Where(g => g.Count() > 1))
		{
			issues.Add(Error("DuplicateOrder", $"Order {duplicate.Key} is used by {string.Join(", ", duplicate.Select(p => p.Path))}."));
		}

		foreach (var profile in loaded.Profiles.Where(p => p.Profile is null))
		{
			issues.Add(Error("ProfileLoadFailed", $"Profile '{profile.Reference.Path}' could not be loaded: {profile.LoadError}"));
		}

		// Later checks run only on profiles that loaded; failed ones were already reported above.
		var loadedProfiles = loaded.Profiles.Where(p => p.Profile is not null).ToList();

		foreach (var profile in loadedProfiles)
		{
			var server = profile.Profile!.Target.Server;

			if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(profile.Profile.Target.Database))
			{
				issues.Add(Error("MissingTarget", $"Profile '{profile.Reference.Path}' has no target server or database."));
				// Skips the server check, since an empty server name cannot be looked up.
				continue;
			}

			if (!isServerKnown(server))
			{
				issues.Add(Error("UnknownServer",
					$"Profile '{profile.Reference.Path}' targets server '{server}', which is not registered and not provided by environment variables."));
			}
		}

		// Two profiles targeting the same database is always a mistake. It is an error rather than a 
		// warning because there is no legitimate case for it.
		// Profiles without a target were reported as MissingTarget above and are left out here.
		foreach (var duplicate in loadedProfiles
			.Where(p => !string.IsNullOrWhiteSpace(p.Profile!.Target.Server) && !string.IsNullOrWhiteSpace(p.Profile.Target.Database))
			.GroupBy(p => (Server: p.Profile!.Target.Server.ToUpperInvariant(), Database: p.Profile!.Target.Database.ToUpperInvariant()))
			.Where(g => g.Count() > 1))
		{
			var target = duplicate.First().Profile!.Target;

			issues.Add(Error("DuplicateTarget",
				$"{target.Server} / {target.Database} is targeted by {string.Join(", ", duplicate.Select(p => p.Reference.Path))}."));
		}

		ValidatePersonSets(loaded, loadedProfiles, issues);

		return new ValidationResult(issues);
	}

	private static void ValidatePersonSets(
		LoadedWorkspace loaded, List<LoadedProfile> profiles, List<ValidationIssue> issues)
	{
		var sets = loaded.Workspace.PersonSets;

		foreach (var duplicate in sets.GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
		{
			issues.Add(Error("DuplicatePersonSet", $"Person set '{duplicate.Key}' is defined {duplicate.Count()} times."));
		}

		foreach (var set in sets)
		{
			var source = set.IdentitySource;
			// Looked up through the loaded workspace, so a profile that failed to load may still
			// be found, with a null Profile.
			var identityProfile = loaded.FindByPath(source.Profile);

			if (identityProfile is null)
			{
				issues.Add(Error("IdentityProfileMissing",
					$"Person set '{set.Name}' uses profile '{source.Profile}' as identity source, but it is not part of the workspace."));

				// Without an identity profile the key and anchor checks have nothing to compare
				// against.
				continue;
			}

			if (string.IsNullOrWhiteSpace(source.KeyColumn))
				issues.Add(Error("IdentityKeyMissing", $"Person set '{set.Name}' has no key column."));

			// A person set drawn from a single database equals that database's persons only if the anchor the profile 
			// allocates on matches what the set reads. When they differ, the two directories number the same people 
			// differently.
			var personSource = identityProfile.Profile?.PersonSource;

			// Only compared when the identity profile allocates for this same set. The table uses
			// the type's own equality while the key column ignores case.
			if (personSource is not null
				&& string.Equals(personSource.PersonSet, set.Name, StringComparison.OrdinalIgnoreCase)
				&& (personSource.AnchorTable != source.Table
					|| !string.Equals(personSource.KeyColumn, source.KeyColumn, StringComparison.OrdinalIgnoreCase)))
			{
				issues.Add(Warning("IdentityAnchorMismatch",
					$"Person set '{set.Name}' reads identities from {source.Table}.{source.KeyColumn}, "
					+ $"but profile '{source.Profile}' anchors persons on {personSource.AnchorTable}.{personSource.KeyColumn}."));
			}
		}

		// Case-insensitive to match the duplicate-set check, so a profile naming "Staff" finds a
		// set named "staff".
		var setNames = new HashSet<string>(sets.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);

		foreach (var profile in profiles)
		{
			var personSet = profile.Profile!.PersonSource?.PersonSet;

			// A profile with no person source or no set name is not checked.
			if (personSet is not null && !setNames.Contains(personSet))
			{
				issues.Add(Error("UnknownPersonSet",
					$"Profile '{profile.Reference.Path}' refers to person set '{personSet}', which the workspace does not define."));
			}
		}
	}

	private static ValidationIssue Error(string code, string message)
		=> new(IssueSeverity.Error, code, message);

	private static ValidationIssue Warning(string code, string message)
		=> new(IssueSeverity.Warning, code, message);
}
