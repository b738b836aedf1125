/*
 * Checks the parts of the SQL Server provider that need no live server: connection strings for
 * login, integrated and stored-string sign-in; identifier quoting; that every embedded .sql script
 * parses as T-SQL; and a connection test against a port with no listener. Server is a base
 * definition that each case changes with `with`, so the shared value itself is never altered.
 */
using System.Net;
using System.Net.Sockets;
using Garsato.Core.Schema;
using Garsato.Core.Servers;
using Garsato.Providers.Abstractions;
using Garsato.Providers.SqlServer;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Garsato.Tests.SqlServer;

public class SqlServerProviderTests
{
    private static readonly ServerDefinition Server = new()
    {
        Name = "Sql", Provider = ProviderKind.SqlServer, Host = "db.local", Port = 1433, UserName = "sa",
    };

    [Fact]
    public void BuildsConnectionStringsForEachWayOfSigningIn()
    {
        // With a login and a port, DataSource joins host and port with a comma, the SQL Server
        // form. Certificates are not trusted unless the definition asks for it.
        var login = new SqlConnectionStringBuilder(SqlServerConnectionFactory.BuildConnectionString(
            new ServerConnection { Server = Server, Password = "pw" }, "Hr"));
        Assert.Equal(("db.local,1433", "sa", "pw", false, "Hr", "Garsato", false),
            (login.DataSource, login.UserID, login.Password, login.IntegratedSecurity, login.InitialCatalog, login.ApplicationName, login.TrustServerCertificate));

        var integrated = new SqlConnectionStringBuilder(SqlServerConnectionFactory.BuildConnectionString(
            new ServerConnection { Server = Server with { AuthType = AuthenticationType.Integrated, Port = null, TrustServerCertificate = true, DefaultDatabase = "Crm" } }, null));
        Assert.Equal(("db.local", true, "", "Crm", true),
            (integrated.DataSource, integrated.IntegratedSecurity, integrated.UserID, integrated.InitialCatalog, integrated.TrustServerCertificate));

        // A stored connection string overrides the definition and the password passed alongside
        // it. ApplicationName is still forced to Garsato, and with no database given,
        // InitialCatalog falls back to master.
        var stored = new SqlConnectionStringBuilder(SqlServerConnectionFactory.BuildConnectionString(new ServerConnection
        {
            Server = Server, Password = "ignored", ConnectionString = "Server=other;User ID=app;Password=stored;Application Name=x",
        }, null));
        Assert.Equal(("other", "app", "stored", "master", "Garsato"),
            (stored.DataSource, stored.UserID, stored.Password, stored.InitialCatalog, stored.ApplicationName));

        // Login sign-in without a user name is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => SqlServerConnectionFactory.BuildConnectionString(
            new ServerConnection { Server = Server with { UserName = null } }, null));
    }

    [Fact]
    public void QuotesIdentifiers()
    {
        // A closing bracket inside a name is doubled, which is the T-SQL escape.
        Assert.Equal("[a]]b]", SqlIdentifier.Quote("a]b"));
        // The dot stays inside the brackets because TableName already keeps the schema and the
        // name apart.
        Assert.Equal("[dbo].[Order.Lines]", SqlIdentifier.Quote(new TableName("dbo", "Order.Lines")));
        Assert.Equal("[#map]", SqlIdentifier.QuoteTableReference("#map"));
        // QuoteTableReference splits a dotted string into schema and table, while a # temp name is
        // quoted as a single part.
        Assert.Equal("[hr].[Worker]", SqlIdentifier.QuoteTableReference("hr.Worker"));
        Assert.Throws<ArgumentException>(() => SqlIdentifier.Quote(""));
    }

    [Fact]
    public void ShipsEverySqlFileAsValidTransactSql()
    {
        var assembly = typeof(SqlServerProvider).Assembly;
        // Each name must exist as an embedded resource under Garsato.Providers.SqlServer.Sql.
        string[] files = ["ListDatabases", "ReadSchema", "ServerInfo", "RestoreHistory", "DatabaseDetails", "BackupHistory"];
        foreach (var file in files)
        {
            using var stream = assembly.GetManifestResourceStream($"Garsato.Providers.SqlServer.Sql.{file}.sql");
            Assert.NotNull(stream);
            // The parser collects errors instead of throwing, so the count is asserted with the
            // messages included in the failure text.
            new TSql160Parser(initialQuotedIdentifiers: true).Parse(new StreamReader(stream), out var errors);
            Assert.True(errors.Count == 0, file + ": " + string.Join("; ", errors.Select(e => e.Message)));
        }

        // A deliberately broken statement proves the parser does report errors, which gives
        // meaning to the empty lists above.
        new TSql160Parser(true).Parse(new StringReader("SELECT FROM WHERE"), out var broken);
        Assert.NotEmpty(broken);
    }

    [Fact]
    public async Task ReportsAServerThatIsNotThere()
    {
        // Binding to port 0 makes the OS choose a free port. Stopping the listener right away
        // leaves a port that nothing is expected to answer on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var result = await new SqlServerProvider().TestServerConnectionAsync(new ServerConnection
        {
            Server = Server with { Host = "localhost", Port = port }, Password = "pw",
        }, TestContext.Current.CancellationToken);

        // The provider reports an unreachable server in the result rather than throwing.
        Assert.False(result.Success);
        Assert.Contains("error", result.ErrorMessage, StringComparison.OrdinalIgnoreCase);
    }
}
