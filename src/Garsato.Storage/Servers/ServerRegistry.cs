/*
 * Stores server definitions as SQLite rows through Dapper and keeps passwords and connection
 * strings in an ISecretStore under keys derived from the server id. It also layers
 * environment-variable overrides on top when a server is resolved. The write methods each open a
 * short-lived connection from AppDatabase and keep the row's SecretRef in step with writes to the
 * secret store. ToRow and FromRow convert between ServerDefinition and the flat ServerRow, storing
 * enums by name and the certificate flag as 0 or 1. ResolveAsync combines stored rows, secrets and
 * the EnvironmentVariables instance into a ResolvedServer.
 */
using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;
using Garsato.Core.Servers;
using Garsato.Storage.Database;
using Garsato.Storage.Secrets;

namespace Garsato.Storage.Servers;

/// <summary>
/// Persists the servers a user connects to. Secrets never reach the database: passwords and connection
/// strings live in the secret store, keyed by the server id, and rows only carry the reference.
/// </summary>
public sealed class ServerRegistry
{
    /// <summary>
    /// SQLite's primary result code for constraint violations; the exception filters use it so only
    /// constraint failures become ServerAlreadyExistsException while other SQLite errors propagate
    /// unchanged.
    /// </summary>
    private const int SqliteConstraintError = 19;

    private readonly AppDatabase _database;
    private readonly ISecretStore _secrets;
    private readonly EnvironmentVariables _environment;
    private readonly TimeProvider _clock;

    public ServerRegistry(
        AppDatabase database,
        ISecretStore secrets,
        EnvironmentVariables? environment = null,
        TimeProvider? clock = null)
    {
        _database = database;
        _secrets = secrets;
        // Substituting the Empty instance and the system clock here means no later member needs a
        // null check on these fields.
        _environment = environment ?? EnvironmentVariables.Empty;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Adds a server. A password, when supplied, goes to the secret store and is never persisted on the row.
    /// </summary>
    /// <exception cref="ServerAlreadyExistsException">A server with that name is already registered.</exception>
    public async Task<RegisteredServer> RegisterAsync(ServerDefinition definition, string? password = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ValidateDefinition(definition);

        // The id is generated before any write so the password key can be derived from it before
        // the row exists.
        var id = StorageFormat.NewId();
        var now = _clock.GetUtcNow();
        // Any SecretRef on the incoming definition is discarded, so the row ends up with either
        // null or the key created just below for this id.
        var stored = definition with { SecretRef = null };

        if (password is not null)
        {
            var reference = SecretKeys.ServerPassword(id);
            // The password is written before the insert, so a duplicate-name failure must undo it
            // in the catch below.
            await _secrets.SetAsync(reference, password, cancellationToken).ConfigureAwait(false);
            stored = stored with { SecretRef = reference };
        }

        try
        {
            using var connection = _database.Open();
            await connection.ExecuteAsync(new CommandDefinition("""
                INSERT INTO Server (Id, Name, Provider, Host, Port, DefaultDatabase, AuthType, UserName, EnvironmentLabel,
                    SecretRef, TrustServerCertificate, CreatedAt, UpdatedAt)
VALUES (@Id, @Name, @Provider, @Host, @Port, @DefaultDatabase, @AuthType, @UserName, @EnvironmentLabel,
        @SecretRef, @TrustServerCertificate, @CreatedAt, @UpdatedAt)
""", ToRow(id, stored, now, now), cancellationToken: cancellationToken)).ConfigureAwait(false);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == SqliteConstraintError)
        {
            // The name is unique, so a constraint failure here is a duplicate registration.
            // Roll back the orphaned password rather than leaving it in the store.
            if (stored.SecretRef is not null)
            {
                // CancellationToken.None keeps this cleanup from being cancelled by the caller's
                // token while the exception is being translated.
                await _secrets.DeleteAsync(stored.SecretRef, CancellationToken.None).ConfigureAwait(false);
            }

            throw new ServerAlreadyExistsException(definition.Name);
        }

        // Both timestamps are the same instant, and the result is built from in-memory values
        // rather than re-read from the row.
        return new RegisteredServer(id, stored, now, now);
    }

    /// <summary>
    /// Replaces the definition of an existing server. Its password, if any, is left untouched; passwords
    /// are changed through <see cref="SetPasswordAsync"/>.
    /// </summary>
    public async Task<RegisteredServer> UpdateAsync(string id, ServerDefinition definition, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ValidateDefinition(definition);

        // The lookup supplies CreatedAt and the current SecretRef; an unknown id throws before
        // anything is written.
        var existing = await GetByIdAsync(id, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Server '{id}' is not registered.");

        // The existing SecretRef is carried forward and any value in the new definition is
        // ignored, so an update cannot detach or redirect the password.
        var stored = definition with { SecretRef = existing.Definition.SecretRef };
        var now = _clock.GetUtcNow();

        try
        {
            using var connection = _database.Open();
            // CreatedAt is passed in the parameters but not in the SET list, so the original
            // creation time is preserved.
            await connection.ExecuteAsync(new CommandDefinition("""
                UPDATE Server SET Name = @Name, Provider = @Provider, Host = @Host, Port = @Port, DefaultDatabase = @DefaultDatabase,
       AuthType = @AuthType, UserName = @UserName, EnvironmentLabel = @EnvironmentLabel, SecretRef = @SecretRef,
       TrustServerCertificate = @TrustServerCertificate, UpdatedAt = @UpdatedAt
WHERE Id = @Id
""", ToRow(id, stored, existing.CreatedAt, now), cancellationToken: cancellationToken)).ConfigureAwait(false);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == SqliteConstraintError)
        {
            throw new ServerAlreadyExistsException(definition.Name);
        }

        return existing with { Definition = stored, UpdatedAt = now };
    }

    /// <summary>
    /// Replaces the stored password: a non-null value stores it, null removes it.
    /// </summary>
    public async Task SetPasswordAsync(string id, string? password, CancellationToken cancellationToken = default)
    {
        var existing = await GetByIdAsync(id, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Server '{id}' is not registered.");

        // The key depends only on the id, the same one RegisterAsync uses, so a reference written
        // here matches one written at registration.
        var key = SecretKeys.ServerPassword(id);
        if (password is null)
        {
            await _secrets.DeleteAsync(key, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await _secrets.SetAsync(key, password, cancellationToken).ConfigureAwait(false);
        }

        // Example: a server registered without a password has SecretRef null, so setting "x"
        // stores the secret and updates the row; setting a second password then finds the
        // reference already equal and returns early, changing only the store and leaving UpdatedAt
        // as it was.
        var reference = password is null ? null : key;
        if (existing.Definition.SecretRef == reference)
        {
            return;
        }

        using var connection = _database.Open();
        await connection.ExecuteAsync(new CommandDefinition(
            "UPDATE Server SET SecretRef = @SecretRef, UpdatedAt = @UpdatedAt WHERE Id = @Id",
            new { Id = id, SecretRef = reference, UpdatedAt = StorageFormat.Timestamp(_clock.GetUtcNow()) },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes a server and every secret stored for it.
    /// </summary>
    public async Task<bool> RemoveAsync(string id, CancellationToken cancellationToken = default)
    {
        int removed;
        // The row is deleted first, and every key from SecretKeys.ForServer is deleted afterwards
        // even when no row matched. The result is true only when a row was actually removed.
        using (var connection = _database.Open())
        {
            removed = await connection.ExecuteAsync(new CommandDefinition(
                "DELETE FROM Server WHERE Id = @Id", new { Id = id }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        foreach (var key in SecretKeys.ForServer(id))
        {
            await _secrets.DeleteAsync(key, cancellationToken).ConfigureAwait(false);
        }

        return removed > 0;
    }

    /// <summary>
    /// Lists registered servers only. Environment-variable servers are runtime state and are
    /// never shown here or migrated into this store.
    /// </summary>
    public async Task<IReadOnlyList<RegisteredServer>> ListAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _database.Open();
        // NOCASE is SQLite's built-in collation that folds only ASCII letters, so names differing
        // only in ASCII letter case sort together.
        var rows = await connection.QueryAsync<ServerRow>(new CommandDefinition(
            "SELECT * FROM Server ORDER BY Name COLLATE NOCASE", cancellationToken: cancellationToken)).ConfigureAwait(false);

        return [.. rows.Select(FromRow)];
    }

    public async Task<RegisteredServer?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        using var connection = _database.Open();
        var row = await connection.QuerySingleOrDefaultAsync<ServerRow>(new CommandDefinition(
            "SELECT * FROM Server WHERE Id = @Id", new { Id = id }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return row is null ? null : FromRow(row);
    }

    public async Task<RegisteredServer?> GetByNameAsync(string name, CancellationToken cancellationToken = default)
    {
        using var connection = _database.Open();
        // QuerySingleOrDefaultAsync returns null when no row matches and throws if more than one
        // does.
        var row = await connection.QuerySingleOrDefaultAsync<ServerRow>(new CommandDefinition(
            "SELECT * FROM Server WHERE Name = @Name", new { Name = name }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return row is null ? null : FromRow(row);
    }

    /// <summary>
    /// Builds a check that accepts the name of a registered server, or of one defined
    /// through environment variables alone.
    /// </summary>
    public async Task<Func<string, bool>> GetServerNameCheckAsync(CancellationToken cancellationToken = default)
    {
        // Both sets are captured once, so the returned delegate does not see servers registered or
        // environment variables changed after this call.
        var registered = (await ListAsync(cancellationToken).ConfigureAwait(false))
            .Select(server => server.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fromEnvironment = _environment.ServerNames().ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Registered names are matched case-insensitively as given, while environment names are
        // matched only after Normalize is applied to the candidate.
        return name => registered.Contains(name) || fromEnvironment.Contains(EnvironmentVariables.Normalize(name));
    }

    /// <summary>
    /// The single authority on which definition and connection string a server uses at runtime;
    /// environment variables take precedence over stored values.
    /// </summary>
    public async Task<ResolvedServer?> ResolveAsync(string name, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        var registered = await GetByNameAsync(name, cancellationToken).ConfigureAwait(false);

        // Values are looked up per server name; the error message below shows the variable form, a
        // GARSATO_SERVER__ prefix, the normalized name and a double-underscore suffix.
        var provider = _environment.ServerValue(name, "PROVIDER");
        var connectionString = _environment.ServerValue(name, "CONNECTIONSTRING");
        var environmentPassword = _environment.ServerValue(name, "PASSWORD");

        // The environment wins only when both provider and connection string are set. Example:
        // with PROVIDER set but CONNECTIONSTRING unset, control falls through to the stored path
        // and the provider value is ignored, though PASSWORD still applies.
        if (provider is not null && connectionString is not null)
        {
            if (!Enum.TryParse<ProviderKind>(provider, ignoreCase: true, out var kind))
            {
                throw new InvalidOperationException($"GARSATO_SERVER__{EnvironmentVariables.Normalize(name)}__PROVIDER has unknown provider '{provider}'.");
            }

            // A registered server keeps its stored definition with only the provider replaced;
            // otherwise a synthetic definition with placeholder host "(environment)" and the
            // Development label is built, and the resolved Id is null.
            var definition = registered is not null
                ? registered.Definition with { Provider = kind }
                : new ServerDefinition
                {
                    Name = name,
                    Provider = kind,
                    Host = "(environment)",
                    EnvironmentLabel = EnvironmentLabel.Development,
                };

            // In this branch the password comes only from the environment; the secret store is not
            // consulted.
            return new ResolvedServer(registered?.Id, definition, environmentPassword, connectionString, FromEnvironment: true);
        }

        if (registered is null)
        {
            return null;
        }

        // An environment password takes precedence; the stored one is read only when the row has a
        // reference.
        var password = environmentPassword
            ?? (registered.Definition.SecretRef is { } reference ? await _secrets.GetAsync(reference, cancellationToken).ConfigureAwait(false) : null);

        // The stored connection string is looked up under its own id-derived key regardless of
        // SecretRef and may be null.
        var storedConnection = await _secrets.GetAsync(SecretKeys.ServerConnectionString(registered.Id), cancellationToken).ConfigureAwait(false);

        // FromEnvironment is true here when only the password came from the environment.
        return new ResolvedServer(registered.Id, registered.Definition, password, storedConnection, environmentPassword is not null);
    }

    private static void ValidateDefinition(ServerDefinition definition)
    {
        // Both checks name the whole definition as the offending parameter, since the failing
        // value is one of its properties.
        ArgumentException.ThrowIfNullOrWhiteSpace(definition.Name, nameof(definition));
        ArgumentException.ThrowIfNullOrWhiteSpace(definition.Host, nameof(definition));

        // SqlLogin needs a user name up front, because a password alone cannot authenticate.
        if (definition.AuthType == AuthenticationType.SqlLogin && string.IsNullOrWhiteSpace(definition.UserName))
        {
            throw new ArgumentException($"Server '{definition.Name}' uses user/password authentication but has no user name.", nameof(definition));
        }
    }

    /// <summary>
    /// Enums are written by name with ToString, which must stay in step with the Enum.Parse calls
    /// in FromRow. Only false is written as 0; any other value becomes 1.
    /// </summary>
    private static object ToRow(string id, ServerDefinition d, DateTimeOffset createdAt, DateTimeOffset updatedAt) => new
    {
        Id = id,
        d.Name,
        Provider = d.Provider.ToString(),
        d.Host,
        d.Port,
        d.DefaultDatabase,
        AuthType = d.AuthType.ToString(),
        d.UserName,
        EnvironmentLabel = d.EnvironmentLabel.ToString(),
        d.SecretRef,
        TrustServerCertificate = d.TrustServerCertificate is false ? 0 : 1,
        CreatedAt = StorageFormat.Timestamp(createdAt),
        UpdatedAt = StorageFormat.Timestamp(updatedAt),
    };

    /// <summary>
    /// Enum.Parse throws if a stored name no longer matches an enum member, so renaming a
    /// ProviderKind, AuthenticationType or EnvironmentLabel member breaks reading existing rows.
    /// </summary>
    private static RegisteredServer FromRow(ServerRow r) => new(
        r.Id,
        new ServerDefinition
        {
            Name = r.Name,
            Provider = Enum.Parse<ProviderKind>(r.Provider),
            Host = r.Host,
            Port = r.Port is { } port ? (int)port : null,
            DefaultDatabase = r.DefaultDatabase,
            AuthType = Enum.Parse<AuthenticationType>(r.AuthType),
            UserName = r.UserName,
            EnvironmentLabel = Enum.Parse<EnvironmentLabel>(r.EnvironmentLabel),
            SecretRef = r.SecretRef,
            TrustServerCertificate = r.TrustServerCertificate != 0,
        },
        StorageFormat.ParseTimestamp(r.CreatedAt),
        StorageFormat.ParseTimestamp(r.UpdatedAt));

    /// <summary>
    /// Dapper maps the SELECT * columns onto these properties by name; SQLite integers arrive as
    /// 64-bit values, which is why Port and TrustServerCertificate are long.
    /// </summary>
    private sealed class ServerRow
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Provider { get; set; } = "";
        public string Host { get; set; } = "";
        public long? Port { get; set; }
        public string? DefaultDatabase { get; set; }
        public string AuthType { get; set; } = "";
        public string? UserName { get; set; }
        public string EnvironmentLabel { get; set; } = "";
        public string? SecretRef { get; set; }
        public long TrustServerCertificate { get; set; }
        public string CreatedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
    }
}
