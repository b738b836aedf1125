/*
 * Collects validation findings, each with a severity, a code and a message, optionally tied to a
 * table and column; a result stays valid while no issue has Error severity.
 */
using Garsato.Core.Schema;

namespace Garsato.Core.Validation;

public sealed record ValidationIssue(
	IssueSeverity Severity,
	string Code,
	string Message)
{
	public TableName? Table { get; init; }
	public string? Column { get; init; }
}

public sealed record ValidationResult(IReadOnlyList<ValidationIssue> Issues)
{
	/// <summary>
	/// An empty issue list counts as valid, and warnings never make it invalid.
	/// </summary>
	public bool IsValid => Issues.All(i => i.Severity != IssueSeverity.Error);
	public IEnumerable<ValidationIssue> Errors => Issues.Where(i => i.Severity == IssueSeverity.Error);
	public IEnumerable<ValidationIssue> Warnings => Issues.Where(i => i.Severity == IssueSeverity.Warning);

	/// <summary>
	/// Codes are compared exactly and case-sensitively.
	/// </summary>
	public bool Has(string code) => Issues.Any(i => i.Code == code);
}
