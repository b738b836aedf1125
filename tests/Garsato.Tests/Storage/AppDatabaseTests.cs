/*
 * Takes one app database file through its version lifecycle: creation at version 1, a reopen that
 * applies nothing, an upgrade that writes a backup first, and refusal once the file is newer than
 * the known migrations.
 */
using Dapper;
using Garsato.Storage.Database;

namespace Garsato.Tests.Storage;

public class AppDatabaseTests
{
    [Fact]
    public void CreatesMigratesAndRefusesNewerFiles()
    {
        var path = Path.Combine(TempAppDatabase.Folder(), "garsato.db");
        var first = new AppDatabase(path).Initialize();
        // A new file moves from version 0 to 1 and needs no backup.
        Assert.Equal((0, 1, null), (first.PreviousVersion, first.CurrentVersion, first.BackupPath));
        using (var connection = new AppDatabase(path).Open())
            Assert.Equal(10, connection.ExecuteScalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name <> 'SchemaVersion'"));
        Assert.False(new AppDatabase(path).Initialize().Applied);

        // Appending migration 2 upgrades the file from 1 to 2, first copying it to path +
        // ".bak-1", named after the version it left.
        var newer = new AppDatabase(path, [.. Migration.Embedded, new Migration(2, "extra", "CREATE TABLE Extra (Id INTEGER);")]);
        var upgraded = newer.Initialize();
        Assert.Equal((1, 2, path + ".bak-1"), (upgraded.PreviousVersion, upgraded.CurrentVersion, upgraded.BackupPath));
        Assert.True(File.Exists(upgraded.BackupPath));

        // The embedded migrations stop at 1, so a file already at version 2 is refused.
        Assert.Throws<AppDatabaseVersionException>(() => new AppDatabase(path).Initialize());
        // A migration list that starts at 2 leaves a gap, so it is rejected at construction.
        Assert.Throws<InvalidOperationException>(() => new AppDatabase(path, [new Migration(2, "gap", "")]));
    }
}
