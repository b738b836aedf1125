using Garsato.Core.Risk;
using Garsato.Engine.DryRun;
using Garsato.Engine.Execution;
using Garsato.Reporting;

namespace Garsato.Workflow;

/// <summary>Result of a dry-run: the analysis plus the optional report written for it.</summary>
public sealed record DryRunOutcome(
    DryRunResult Result,
    ReportFiles? Report,
    bool BlockedTarget);

/// <summary>Result of an executed anonymisation: the outcome plus the optional report written for it.</summary>
public sealed record ExecutionOutcome(
    ExecutionResult Result,
    ReportFiles? Report,
    IReadOnlyList<string> RefusedReasons,
    bool BlockedTarget,
    ReportFiles? Compliance = null,
    string? ComplianceError = null,
    RiskVerdict? ResidualRisk = null);
