using System;
using System.Collections.Generic;
using System.IO;

namespace Garsato.Storage;

// data that earlier releases kept directly under %LOCALAPPDATA%\Garsato moves into
// %LOCALAPPDATA%\Nukleus\Garsato, so the local database, its backups and the secrets a user
// already has are not stranded at the old path. a target that already holds data is never
// overwritten.
public static class LegacyDataMigration
{
    static readonly string[] DatabaseSuffixes = ["", "-wal", "-shm"];

    // returns a one-line human description of what moved, or null when there was nothing to do.
    public static string? Run() => Run(AppPaths.LegacyAppDataDirectory, AppPaths.AppDataDirectory);

    /// <summary>
    /// Safe to call on every start: each step is skipped when its source is gone or its target
    /// already exists.
    /// </summary>
    public static string? Run(string legacyDirectory, string targetDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(legacyDirectory);
        ArgumentException.ThrowIfNullOrEmpty(targetDirectory);

        if (!Directory.Exists(legacyDirectory)) return null; // nothing to migrate: fresh install, or already moved

        var moved = new List<string>();
        try
        {
            // Created before any move so File.Move and Directory.Move have a destination folder.
            Directory.CreateDirectory(targetDirectory);

            var legacyDatabase = Path.Combine(legacyDirectory, AppPaths.DatabaseFileName);
            var targetDatabase = Path.Combine(targetDirectory, AppPaths.DatabaseFileName);
            // The -wal and -shm companions move only together with the main file, keeping the
            // database and its journal consistent.
            if (File.Exists(legacyDatabase) && !File.Exists(targetDatabase))
            {
                foreach (var suffix in DatabaseSuffixes)
                {
                    var source = legacyDatabase + suffix;
                    if (File.Exists(source)) File.Move(source, targetDatabase + suffix);
                }
                moved.Add("app database");
            }

            // Backups move one by one; a name already at the target stays at the legacy path and
            // is not reported.
            foreach (var backup in Directory.EnumerateFiles(legacyDirectory, "garsato.db.bak-*"))
            {
                var destination = Path.Combine(targetDirectory, Path.GetFileName(backup));
                if (!File.Exists(destination)) File.Move(backup, destination);
            }

            var legacySecrets = Path.Combine(legacyDirectory, "secrets");
            var targetSecrets = Path.Combine(targetDirectory, "secrets");
            // The whole secrets folder moves at once, and only when the target has none, so
            // existing secrets are never merged or overwritten.
            if (Directory.Exists(legacySecrets) && !Directory.Exists(targetSecrets))
            {
                Directory.Move(legacySecrets, targetSecrets);
                moved.Add("secure storage");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // a precise next step, not a stack trace, for the thing most likely to go wrong:
            // the old database is still held open by another Garsato window.
            throw new IOException(
                $"Could not move Garsato data from '{legacyDirectory}' to '{targetDirectory}'. Close every Garsato window " +
                $"(and the garsato command line) and start Garsato again. {ex.Message}", ex);
        }

        // Example result: "Moved app database and secure storage to <target>." Backups alone give
        // null.
        return moved.Count == 0 ? null : $"Moved {string.Join(" and ", moved)} to {targetDirectory}.";
    }
}
