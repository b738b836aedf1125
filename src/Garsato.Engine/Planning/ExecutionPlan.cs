using Garsato.Core.Schema;
using Garsato.Core.Validation;
using Garsato.Core.Workspaces;

namespace Garsato.Engine.Planning;

/// <summary>The workspace-level execution plan: one <see cref="DatabasePlan"/> per profile.</summary>
public sealed record ExecutionPlan(
    LoadedWorkspace Workspace,
    string WorkspaceHash,
    IReadOnlyList<DatabasePlan> Databases,
    IReadOnlyList<ValidationIssue> Issues)
{
    /// <summary>Workspace issues plus every database's issues, for one combined report.</summary>
    public IEnumerable<ValidationIssue> AllIssues => Issues.Concat(Databases.SelectMany(d => d.Issues));

    /// <summary>True when the plan raised nothing at error severity.</summary>
    public bool CanExecute => AllIssues.All(i => i.Severity is not IssueSeverity.Error);
}
