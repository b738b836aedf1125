/*
 * Keeps a SQLite database file at the schema version set by a numbered list of SQL migrations.
 * Migration loads the list from assembly resources named NNN_name.sql and checks that it runs 1..N
 * without gaps. Initialize reads the stored version, rejects a file newer than the list, and backs
 * up an existing file. It then applies each newer migration and its SchemaVersion row in one
 * transaction. Open supplies every connection.
 */
using System.Globalization;
using System.Reflection;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Garsato.Storage.Database;

public sealed record MigrationResult(int PreviousVersion, int CurrentVersion, string? BackupPath)
{
  public bool Applied => CurrentVersion > PreviousVersion;
}

public sealed class AppDatabaseVersionException(string message) : Exception(message);

public sealed record Migration(int Version, string Name, string Sql)
{
  public static IReadOnlyList<Migration> Embedded { get; } = LoadEmbedded();

  private static IReadOnlyList<Migration> LoadEmbedded()
  {
    var assembly = typeof(Migration).Assembly;
    var prefix = assembly.GetName().Name + ".Migrations.";
    var migrations = new List<Migration>();
    foreach (var resourceName in assembly.GetManifestResourceNames().Where(r => r.StartsWith(prefix, StringComparison.Ordinal)))
    {
      var file = resourceName[prefix.Length..];
      // The three digits become Version, so "007_add_runs.sql" gives version 7 and name
      // "add_runs".
      var match = System.Text.RegularExpressions.Regex.Match(file, "^(\\d{3})_(.+)\\.sql$");
      if (!match.Success) throw new InvalidOperationException($"Migration '{file}' must be named NNN_name.sql.");
      using var stream = assembly.GetManifestResourceStream(resourceName)!;
      using var reader = new StreamReader(stream);
      migrations.Add(new Migration(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), match.Groups[2].Value, reader.ReadToEnd()));
    }
    Validate(migrations);
    return migrations.OrderBy(m => m.Version).ToList().AsReadOnly();
  }

  public static void Validate(IReadOnlyCollection<Migration> migrations)
  {
    ArgumentNullException.ThrowIfNull(migrations);
    // Each sorted version must equal its index plus one, so {1,3} fails at index 1 and {1,2,2}
    // fails at index 2; an empty list passes.
    var versions = migrations.Select(m => m.Version).OrderBy(v => v).ToList();
    for (var i = 0; i < versions.Count; i++)
      if (versions[i] != i + 1)
        throw new InvalidOperationException($"Migrations must be numbered 1..{versions.Count} without gaps; found {string.Join(", ", versions)}.");
  }
}

public sealed class AppDatabase
{
  private readonly IReadOnlyList<Migration> _migrations;

  public AppDatabase(string? path = null, IReadOnlyList<Migration>? migrations = null)
  {
    FilePath = Path.GetFullPath(path ?? AppPaths.DefaultDatabasePath);
    _migrations = migrations ?? Migration.Embedded;
    Migration.Validate(_migrations);
    ConnectionString = new SqliteConnectionStringBuilder { DataSource = FilePath, ForeignKeys = true, Pooling = false }.ToString();
  }

  public string FilePath { get; }
  public string ConnectionString { get; }
  /// <summary>
  /// Takes the last element, so a list passed to the constructor must already be in ascending
  /// order.
  /// </summary>
  public int LatestVersion => _migrations.Count == 0 ? 0 : _migrations[^1].Version;

  public SqliteConnection Open()
  {
    var connection = new SqliteConnection(ConnectionString);
    connection.Open();
    // Waits up to 5000 ms on a locked database instead of failing at once.
    connection.Execute("PRAGMA busy_timeout = 5000;");
    return connection;
  }

  public MigrationResult Initialize()
  {
    var directory = Path.GetDirectoryName(FilePath);
    if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
    // An empty file counts as version 0 and gets no backup.
    var exists = File.Exists(FilePath) && new FileInfo(FilePath).Length > 0;
    var current = exists ? ReadVersion() : 0;
    if (current > LatestVersion) throw new AppDatabaseVersionException($"The app database '{FilePath}' has version {current}, but this Garsato supports up to {LatestVersion}. Update Garsato.");
    // Returns without opening a connection and with no backup path.
    if (current == LatestVersion) return new MigrationResult(current, current, null);
    string? backup = null;
    if (exists)
    {
      // The name carries the old version, such as "app.db.bak-3", and replaces any earlier backup
      // of that version.
      backup = $"{FilePath}.bak-{current}";
      File.Copy(FilePath, backup, overwrite: true);
    }
    using var connection = Open();
    // If any migration throws, disposing without Commit rolls back the schema changes and their
    // version rows, and the backup stays in place.
    using var transaction = connection.BeginTransaction();
    connection.Execute("CREATE TABLE IF NOT EXISTS SchemaVersion (Version INTEGER NOT NULL PRIMARY KEY, AppliedAt TEXT NOT NULL);", transaction: transaction);
    foreach (var migration in _migrations.Where(m => m.Version > current))
    {
      connection.Execute(migration.Sql, transaction: transaction);
      connection.Execute("INSERT INTO SchemaVersion (Version, AppliedAt) VALUES (@Version, @AppliedAt);", new { migration.Version, AppliedAt = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture) }, transaction);
    }
    transaction.Commit();
    return new MigrationResult(current, LatestVersion, backup);
  }

  public int ReadVersion()
  {
    using var connection = Open();
    // A database without the SchemaVersion table reads as version 0.
    if (connection.ExecuteScalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'SchemaVersion';") == 0) return 0;
    return (int)connection.ExecuteScalar<long>("SELECT COALESCE(MAX(Version), 0) FROM SchemaVersion;");
  }
}
