/*
 * Resolves named settings from three sources in order: an environment override, then either the
 * secret store for sensitive settings or the Setting table for all others, then the definition's
 * default. Writes go only to the secret store or the table, so while an environment override
 * exists it hides any value written here. The integer, boolean and list readers all go through
 * GetAsync, and lists are stored as JSON arrays. Passing null to SetAsync deletes the stored
 * value.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Garsato.Core.Servers;
using Garsato.Storage.Database;
using Garsato.Storage.Secrets;

namespace Garsato.Storage.Settings;

/// <summary>
/// Reads and writes setting values.
///
/// A value set through an environment variable takes precedence over whatever is stored.
/// Sensitive values are kept in the secret store; all others are kept in the database.
/// </summary>
public sealed class AppSettings
{
    private readonly AppDatabase _database;
    private readonly ISecretStore _secrets;
    private readonly EnvironmentVariables _environment;

    public AppSettings(AppDatabase database, ISecretStore secrets, EnvironmentVariables? environment = null)
    {
        _database = database;
        _secrets = secrets;
        // A null environment becomes Empty, so later lookups need no null check.
        _environment = environment ?? EnvironmentVariables.Empty;
    }

    public async Task<string?> GetAsync(SettingDefinition setting, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(setting);

        // The environment override wins for sensitive settings too, before the secret store is
        // consulted.
        if (_environment.Setting(setting.Name) is { } fromEnvironment)
        {
            return fromEnvironment;
        }

        string? stored;
        if (setting.IsSensitive)
        {
            stored = await _secrets.GetAsync(SecretKeys.Setting(setting.Name), cancellationToken).ConfigureAwait(false);
        }
        else
        {
            using var connection = _database.Open();

            const string Sql = "SELECT Value FROM Setting WHERE Key = @Key";

            stored = await connection.QuerySingleOrDefaultAsync<string?>(
                new CommandDefinition(Sql, new { Key = setting.Name }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        // A missing row or secret falls back to DefaultValue, which may itself be null.
        return stored ?? setting.DefaultValue;
    }

    public async Task SetAsync(SettingDefinition setting, string? value, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(setting);

        if (setting.IsSensitive)
        {
            var key = SecretKeys.Setting(setting.Name);
            if (value is null)
            {
                await _secrets.DeleteAsync(key, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _secrets.SetAsync(key, value, cancellationToken).ConfigureAwait(false);
            }

            return;
        }

        using var connection = _database.Open();

        // Upserts on Key, so setting the same key again overwrites its value.
        const string SetSql = "INSERT INTO Setting (Key, Value) VALUES (@Key, @Value) ON CONFLICT (Key) DO UPDATE SET Value = excluded.Value";

        const string DeleteSql = "DELETE FROM Setting WHERE Key = @Key";

        // A null value picks the delete statement, which ignores the Value parameter.
        await connection.ExecuteAsync(new CommandDefinition(
            value is null ? DeleteSql : SetSql,
            new { Key = setting.Name, Value = value },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task<int> GetIntAsync(SettingDefinition setting, CancellationToken cancellationToken = default)
    {
        var value = await GetAsync(setting, cancellationToken).ConfigureAwait(false);
        // A null value reads as 0, while a non-numeric value makes int.Parse throw.
        return int.Parse(value ?? "0", CultureInfo.InvariantCulture);
    }

    public async Task<bool> GetBoolAsync(SettingDefinition setting, CancellationToken cancellationToken = default)
    {
        var value = await GetAsync(setting, cancellationToken).ConfigureAwait(false);
        // Null or unparsable text yields false. TryParse ignores case, so "TRUE" gives true.
        return bool.TryParse(value, out var parsed) && parsed;
    }

    public async Task<IReadOnlyList<string>> GetListAsync(SettingDefinition setting, CancellationToken cancellationToken = default)
    {
        var json = await GetAsync(setting, cancellationToken).ConfigureAwait(false);
        // Blank text or the JSON literal null gives an empty list, and malformed JSON makes the
        // deserializer throw.
        return string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<string[]>(json) ?? [];
    }

    /// <summary>
    /// An empty sequence stores "[]" instead of deleting, so the default value no longer applies.
    /// </summary>
    public Task SetListAsync(SettingDefinition setting, IEnumerable<string> values, CancellationToken cancellationToken = default)
        => SetAsync(setting, JsonSerializer.Serialize(values.ToArray()), cancellationToken);
}
