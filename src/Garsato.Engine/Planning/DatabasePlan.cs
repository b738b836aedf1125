using Garsato.Core.Profiles;
using Garsato.Core.Schema;
using Garsato.Core.Validation;
using Garsato.Providers.Abstractions;

namespace Garsato.Engine.Planning;

/// <summary>The plan for one profile's database: ordered steps plus hashes of its inputs.</summary>
public sealed record DatabasePlan(
    string ProfilePath,
    Profile Profile,
    string ProfileHash,
    ServerConnection Connection,
    DatabaseSchema Schema,
    string SchemaHash,
    ProfileReconciliation Reconciliation,
    IReadOnlyList<PlanStep> Steps,
    IReadOnlyList<ValidationIssue> Issues)
{
    /// <summary>Convenience: the profile's target server.</summary>
    public string ServerName => Profile.Target.Server;

    /// <summary>Convenience: the profile's database name.</summary>
    public string DatabaseName => Profile.Target.Database;
}
