using Npgsql;
using Garsato.Core.Servers;
using Garsato.Providers.Abstractions;

namespace Garsato.Providers.PostgreSql;

/// <summary>
/// Builds PostgreSQL connection strings, always setting the database and application name.
///
/// Default database when <c>null</c> is given: the server's configured one, else the one in the
/// connection string, else the maintenance database.
/// </summary>
public static class PostgreSqlConnectionFactory
{
    public const string ApplicationName = "Garsato";
    public const string MaintenanceDatabase = "postgres";

    public static string BuildConnectionString(ServerConnection connection, string? database)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var server = connection.Server;
        var builder = string.IsNullOrWhiteSpace(connection.ConnectionString)
            ? FromDefinition(connection)
            : new NpgsqlConnectionStringBuilder(connection.ConnectionString);

        // An explicit database wins, then the server entry, then the connection string, then the
        // maintenance database.
        builder.Database = database
                           ?? server.DefaultDatabase
                           ?? (string.IsNullOrEmpty(builder.Database) ? MaintenanceDatabase : builder.Database);

        // Set last so it overrides any application name given in a raw connection string.
        builder.ApplicationName = ApplicationName;
        return builder.ConnectionString;
    }

    public static NpgsqlConnection Create(ServerConnection connection, string? database) =>
        new(BuildConnectionString(connection, database));

    private static NpgsqlConnectionStringBuilder FromDefinition(ServerConnection connection)
    {
        var server = connection.Server;
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host            = server.Host,
            Port            = server.Port ?? 5432,
            Timeout         = 15,
            SslMode         = SslMode.Prefer,
        };

        // Integrated mode keeps a configured user name and only falls back to the OS user when it
        // is blank.
        if (server.AuthType == AuthenticationType.Integrated)
        {
            // No Integrated Security in PostgreSQL: fall back to the local OS user.
            builder.Username = string.IsNullOrWhiteSpace(server.UserName) ? Environment.UserName : server.UserName;
        }
        else
        {
            // Null fails here, but an empty or blank user name is passed through.
            builder.Username = server.UserName
                ?? throw new InvalidOperationException($"Server '{server.Name}' uses user/password authentication but has no user name.");
            // A missing password becomes empty, leaving the server to reject or accept it.
            builder.Password = connection.Password ?? string.Empty;
        }

        return builder;
    }
}
