namespace Garsato.Workflow;

/// <summary>Options for one tool run.</summary>
public sealed record RunOptions(bool RecordHistory = true, string? ReportPath = null);
