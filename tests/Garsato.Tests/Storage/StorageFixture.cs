/*
 * Gives storage tests a new app database file inside a fresh temporary folder, initialised before
 * it is returned.
 */
using Garsato.Storage.Database;

namespace Garsato.Tests.Storage;

/// <summary>A new app database in a temporary folder.</summary>
public static class TempAppDatabase
{
    public static string Folder() => Directory.CreateTempSubdirectory("garsato-").FullName;

    public static AppDatabase Create()
    {
        // Each call creates its own uniquely named folder, so separate tests never share one
        // database file.
        var database = new AppDatabase(Path.Combine(Folder(), "garsato.db"));
        database.Initialize();
        return database;
    }
}
