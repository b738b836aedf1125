using Garsato.Core;
using Garsato.Core.Risk;
using Garsato.Engine.Execution;

namespace Garsato.Reporting;

/// <summary>
/// Risk evidence for external stakeholders — DPO, client, data owner,
/// anyone entitled to know "these tables were analysed; here is
/// what risk remains". Self-contained artifact: the HTML results fully in
/// the single document (no external assets), presentable offline in a DPIA,
/// a client SOW, or a data owner meeting, in addition to the structured
/// JSON version (<see cref="ReportWriter.WriteComplianceAsync"/>).
///
/// Why a parallel representation and not Findings directly: a
/// <c>Finding</c> (Garsato.Core) is an internal engine type — it references
/// <c>TableRisk</c> from <c>DatabaseExecution</c>, with rule instances,
/// evidence, suppressed populations. External stakeholders do not see
/// any of this: a tentative operator story / internal note must NOT
/// leave in the compliance document. This file represents
/// only what an external reader is entitled to read — the verdict
/// (ADR-009), the applied recommendation, the policy in force, the groups at
/// risk (NOT the individual rows: a sensitive compliance document must not
/// multiply personal data by including the affected rows with full
/// cleartext — that would defeat the purpose), the operator's muting, and the
/// residual risk.
///
/// The HTML comes from the shared <see cref="ComplianceHtmlRenderer"/> (one
/// renderer for this artifact AND the trial-run screen — no second rendering).
/// JSON output remains in ComplianceReportWriter.
/// </summary>
public sealed record ComplianceReport(
    Guid ReportId,
    DateTimeOffset CreatedAt,
    RunOperator CreatedBy,
    string AppVersion,
    string Workspace,
    string WorkspacePath,
    string WorkspaceHash,
    string KeyMode,
    DateTimeOffset RunStartedAt,
    DateTimeOffset RunFinishedAt,
    string RunStatus,
    IReadOnlyList<ComplianceDatabase> Databases)
{
    /// <summary>Minimum group size applied by the analysis.</summary>
    public int MinGroupSize { get; init; } = 5;

    /// <summary>Overall residual risk (the most severe across all tables).</summary>
    public RiskVerdict ResidualRisk => RiskVerdicts.Of(Databases.SelectMany(d => d.ResidualRisk));

    /// <summary>
    /// Builds the compliance report from a successful engine execution.
    /// </summary>
    public static ComplianceReport From(
        ExecutionResult result, RunOperator createdBy, DateTimeOffset createdAt)
    {
        // Both arguments are dereferenced below; failing here raises ArgumentNullException with
        // the parameter name instead of a NullReferenceException partway through building the
        // report.
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(createdBy);

        // Workspace name, file path and minimum group size all come from the plan's workspace, and
        // the hash from the plan itself, so the report describes the configuration the run
        // actually executed with.
        var ws = result.Plan.Workspace;
        // Every database in the execution result is mapped through ComplianceDatabase.From and
        // materialised into a list, so the report keeps its own snapshot of the per-database
        // entries; an empty result yields an empty Databases list.
        var report = new ComplianceReport(
            ReportId: Guid.NewGuid(),
            CreatedAt: createdAt,
            CreatedBy: createdBy,
            AppVersion: GarsatoInfo.Version,
            Workspace: ws.Workspace.Name,
            WorkspacePath: ws.FilePath,
            WorkspaceHash: result.Plan.WorkspaceHash,
            KeyMode: result.KeyMode,
            RunStartedAt: result.StartedAt,
            RunFinishedAt: result.FinishedAt,
            RunStatus: result.Status.ToString(),
            Databases: [.. result.Databases.Select(ComplianceDatabase.From)])
        {
            MinGroupSize = ws.Workspace.MinGroupSize,
        };

        // MinGroupSize is set in the object initializer after construction, so the report carries
        // the workspace's value rather than the default of 5; ResidualRisk is computed on each
        // read from Databases, not stored.
        return report;
    }

    /// <summary>
    /// Renders the self-contained HTML version via the shared
    /// <see cref="ComplianceHtmlRenderer"/> (one renderer between the compliance
    /// artifact and the trial-run screen).
    /// </summary>
    public string RenderHtml() => ComplianceHtmlRenderer.Render(this);
}
