using Microsoft.Data.SqlClient;
using Garsato.Core.Servers;
using Garsato.Providers.Abstractions;

namespace Garsato.Providers.SqlServer;

/// <summary>
/// Builds SQL Server connection strings from the server registry and, optionally, the
/// stored connection string on the <see cref="ServerConnection"/>.
/// </summary>
public static class SqlServerConnectionFactory
{
    /// <summary>Sent as Application Name so Garsato sessions stand out in sys.dm_exec_sessions.</summary>
    public const string ApplicationName = "Garsato";

    /// <summary>
    /// Resolves the full connection string. The database to address is supplied by the
    /// caller (the logical database name of the operation), which then overrides the
    /// 'Database=' of the supplied connection string or the server's default.
    /// </summary>
    public static string BuildConnectionString(ServerConnection connection, string? database)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var server = connection.Server;
        // A non-blank stored connection string takes over entirely, and the registry's host, port,
        // authentication and timeout are then ignored.
        var builder = string.IsNullOrWhiteSpace(connection.ConnectionString)
            ? FromDefinition(connection)
            : new SqlConnectionStringBuilder(connection.ConnectionString);

        // Database precedence: requested database, then the registry default, then what
        // the connection string brought; 'master' is the unambiguous fallback.
        builder.InitialCatalog = database
            ?? server.DefaultDatabase
            ?? (string.IsNullOrEmpty(builder.InitialCatalog) ? "master" : builder.InitialCatalog);
        // Overwrites any Application Name from the stored connection string, so sessions always
        // report "Garsato".
        builder.ApplicationName = ApplicationName;

        return builder.ConnectionString;
    }

    public static SqlConnection Create(ServerConnection connection, string? database) =>
        new(BuildConnectionString(connection, database));

    private static SqlConnectionStringBuilder FromDefinition(ServerConnection connection)
    {
        var server = connection.Server;
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = server.Port is { } port ? $"{server.Host},{port}" : server.Host,
            TrustServerCertificate = server.TrustServerCertificate,
            ConnectTimeout = 15
        };

        if (server.AuthType == AuthenticationType.Integrated)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            // Fails early with the server name rather than letting the login fail later without a
            // user.
            builder.UserID = server.UserName
                ?? throw new InvalidOperationException(
                    $"Server '{server.Name}' uses user/password authentication but has no user name.");
            // A missing password becomes an empty one, so the attempt still reaches the server.
            builder.Password = connection.Password ?? string.Empty;
        }

        return builder;
    }
}
