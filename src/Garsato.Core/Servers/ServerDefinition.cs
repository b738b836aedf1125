namespace Garsato.Core.Servers;

/// <summary>
/// A named SQL Server connection. This describes the server instance only, not which database is targeted; 
/// the database is selected by each profile.
/// </summary>
/// <remarks>
/// A server definition never contains a password. <see cref="SecretRef"/> is an environment variable name;
/// it is resolved server-side into the process environment and never travels back to the browser.
/// </remarks>
public sealed record ServerDefinition
{
	public required string Name { get; init; }
	public required ProviderKind Provider { get; init; }
	public required string Host { get; init; }
	/// <summary>
	/// Null leaves the port to the provider's default.
	/// </summary>
	public int? Port { get; init; }
	public string? DefaultDatabase { get; init; }
	/// <summary>
	/// SqlLogin by default, which is the case that uses UserName together with the password named
	/// by SecretRef.
	/// </summary>
	public AuthenticationType AuthType { get; init; } = AuthenticationType.SqlLogin;
	public string? UserName { get; init; }
	/// <summary>
	/// Defaults to Development when a definition does not say otherwise.
	/// </summary>
	public EnvironmentLabel EnvironmentLabel { get; init; } = EnvironmentLabel.Development;

	/// <summary>
	/// Environment variable name that holds the password. The variable lives outside the repository and is 
	/// resolved server-side.
	/// </summary>
	public string? SecretRef { get; init; }

	/// <summary>
	/// Self-signed certificates are common on development targets; production connections normally leave this false.
	/// </summary>
	public bool TrustServerCertificate { get; init; }
}
