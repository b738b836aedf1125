/*
 * Covers AppSettings: typed reads with defaults, list values, custom settings kept as secrets, and
 * environment overrides. Also covers the secret store used when the OS offers none, and moving app
 * data out of a legacy folder.
 */
using Garsato.Storage;
using Garsato.Storage.Secrets;
using Garsato.Storage.Settings;

namespace Garsato.Tests.Storage;

public class SettingsAndSecretsTests
{
    [Fact]
    public async Task ReadsAndWritesSettings()
    {
        var ct = TestContext.Current.CancellationToken;
        var database = TempAppDatabase.Create();
        var secrets = new InMemorySecretStore();
        var settings = new AppSettings(database, secrets);

        // BatchSize reads 5000 until it is set. A second set replaces the first, and setting null
        // removes the stored value so the default returns.
        Assert.Equal(5000, await settings.GetIntAsync(KnownSettings.BatchSize, ct));
        await settings.SetAsync(KnownSettings.BatchSize, "250", ct);
        await settings.SetAsync(KnownSettings.BatchSize, "300", ct);
        Assert.Equal(300, await settings.GetIntAsync(KnownSettings.BatchSize, ct));
        await settings.SetAsync(KnownSettings.BatchSize, null, ct);
        Assert.Equal(5000, await settings.GetIntAsync(KnownSettings.BatchSize, ct));

        Assert.Empty(await settings.GetListAsync(KnownSettings.BlockedServers, ct));
        // List values round-trip in their given order.
        await settings.SetListAsync(KnownSettings.BlockedServers, ["Prod1", "Prod2"], ct);
        Assert.Equal(["Prod1", "Prod2"], await settings.GetListAsync(KnownSettings.BlockedServers, ct));

        Assert.False(await settings.GetBoolAsync(KnownSettings.AllowProdDatabaseNames, ct));
        // "True" reads as true here, and WorkflowTests stores "true", so the parse ignores case.
        await settings.SetAsync(KnownSettings.AllowProdDatabaseNames, "True", ct);
        Assert.True(await settings.GetBoolAsync(KnownSettings.AllowProdDatabaseNames, ct));

        // A key resolved as "hr.key" is written to the secret store under SecretKeys.Setting and
        // reads back through SettingDefinition.Custom.
        await settings.SetAsync(KnownSettings.Resolve("hr.key"), "k3y", ct);
        Assert.Equal("k3y", secrets.Snapshot[SecretKeys.Setting("hr.key")]);
        Assert.Equal("k3y", await settings.GetAsync(SettingDefinition.Custom("hr.key"), ct));

        // A GARSATO_SETTING__ variable supplies the value when no value is stored.
        var fromEnvironment = new AppSettings(database, secrets, new EnvironmentVariables(
            new Dictionary<string, string> { ["GARSATO_SETTING__BATCHSIZE"] = "42" }));
        Assert.Equal(42, await fromEnvironment.GetIntAsync(KnownSettings.BatchSize, ct));
    }

    [Fact]
    public async Task FallsBackToEnvironmentVariablesWithoutAnOsStore()
    {
        var ct = TestContext.Current.CancellationToken;
        var store = new EnvironmentOnlySecretStore();
        // With no OS store, reads return null and deletes return false, but writes throw
        // SecretStoreUnavailableException.
        Assert.Null(await store.GetAsync("server/x/password", ct));
        Assert.False(await store.DeleteAsync("server/x/password", ct));
        await Assert.ThrowsAsync<SecretStoreUnavailableException>(() => store.SetAsync("server/x/password", "p", ct));
        // A key containing a space is rejected as an invalid argument.
        await Assert.ThrowsAsync<ArgumentException>(() => store.GetAsync("bad key", ct));
    }

    [Fact]
    public void MovesDataFromTheLegacyFolder()
    {
        var legacy = TempAppDatabase.Folder();
        var target = Path.Combine(TempAppDatabase.Folder(), "new");
        File.WriteAllText(Path.Combine(legacy, AppPaths.DatabaseFileName), "db");
        File.WriteAllText(Path.Combine(legacy, AppPaths.DatabaseFileName + "-wal"), "wal");
        Directory.CreateDirectory(Path.Combine(legacy, "secrets"));

        // The database file, its -wal file and the secrets folder move together, and the message
        // names the target folder.
        Assert.Equal($"Moved app database and secure storage to {target}.", LegacyDataMigration.Run(legacy, target));
        Assert.Equal("db", File.ReadAllText(Path.Combine(target, AppPaths.DatabaseFileName)));
        Assert.True(File.Exists(Path.Combine(target, AppPaths.DatabaseFileName + "-wal")));
        // Once the move is done, a second run returns null, as does a legacy folder that does not
        // exist.
        Assert.Null(LegacyDataMigration.Run(legacy, target));
        Assert.Null(LegacyDataMigration.Run(Path.Combine(legacy, "missing"), target));
    }
}
