namespace Garsato.Providers.Abstractions;

/// <param name="Success">Whether the probe connected and authenticated.</param>
/// <param name="ServerVersion">Engine version string when <see cref="Success"/> is <c>true</c>.</param>
/// <param name="ErrorMessage">Human-readable detail when <see cref="Success"/> is <c>false</c>.</param>
public sealed record ConnectionTestResult(bool Success, string? ServerVersion, string? ErrorMessage)
{
    /// <summary>Builds a passing result with the engine version string.</summary>
    public static ConnectionTestResult Ok(string serverVersion) =>
        new(true, serverVersion, null);

    /// <summary>Builds a failing result with a user-presentable error message.</summary>
    /// <param name="error">Human-readable reason for the probe failure.</param>
    public static ConnectionTestResult Failed(string error) =>
        new(false, null, error);
}

/// <param name="Name">Physical database name.</param>
/// <param name="SizeMb">Reported size in mebibytes, or <c>null</c> when unavailable (e.g. snapshots).</param>
/// <param name="State">Provider-specific lifecycle string (for example <c>ONLINE</c>).</param>
public sealed record DatabaseInfo(
    string Name,
    decimal? SizeMb,
    string? State)
{
    /// <summary>When the engine recorded creation of this database, or <c>null</c> when unavailable.</summary>
    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>When this database was last restored, or <c>null</c> when it has never been restored.</summary>
    public DateTimeOffset? LastRestoreAt { get; init; }

    /// <summary>Engine-reported recovery model or equivalent.</summary>
    public string? RecoveryModel { get; init; }

    /// <summary>Whether the database is read-only.</summary>
    public bool IsReadOnly { get; init; }

    /// <summary>Engine-reported user-access mode (for example MULTI_USER, SINGLE_USER).</summary>
    public string? UserAccess { get; init; }

    /// <summary>Whether change data capture is enabled.</summary>
    public bool IsCdcEnabled { get; init; }

    /// <summary>Whether the database is published or replicated by the engine.</summary>
    public bool IsReplicated { get; init; }
}

/// <param name="Product">Engine product name, or <c>null</c> when unavailable.</param>
/// <param name="Version">Engine version reported by the server.</param>
/// <param name="Edition">Engine edition.</param>
/// <param name="Collation">Server default collation.</param>
/// <param name="Login">Authenticated login, when the adapter can determine it.</param>
/// <param name="IsAdmin">Elevation flag when the adapter exposes one; otherwise <c>null</c>.</param>
public sealed record ServerInfo(
    string? Product,
    string Version,
    string Edition,
    string Collation,
    string? Login,
    bool? IsAdmin);

/// <param name="CreatedAt">When the adapter recorded creation of the physical database file/store, or <c>null</c> when unavailable.</param>
/// <param name="LastBackupAt">Last adapter-known full backup time for the inspected database, or <c>null</c> when unavailable.</param>
/// <param name="LastRestoreAt">Last adapter-known supported restore time for the inspected database, or <c>null</c> when unavailable.</param>
/// <param name="RestoredFromBackupAt">Source backup timestamp associated with the last adapter-known restore, or <c>null</c> when unavailable.</param>
public sealed record DatabaseDetails(
    DateTimeOffset? CreatedAt,
    DateTimeOffset? LastBackupAt,
    DateTimeOffset? LastRestoreAt,
    DateTimeOffset? RestoredFromBackupAt)
{
    /// <summary>Empty metadata, for engines that expose no per-database provenance.</summary>
    public static DatabaseDetails None { get; } = new(null, null, null, null);
}
