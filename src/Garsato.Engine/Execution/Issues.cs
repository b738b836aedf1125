/*
 * Filters validation issues down to the messages of those with Error severity.
 */
using Garsato.Core.Validation;

namespace Garsato.Engine.Execution;

internal static class Issues
{
    /// <summary>
    /// Deferred query: each enumeration re-reads the source issues.
    /// </summary>
    public static IEnumerable<string> Errors(IEnumerable<ValidationIssue> issues) =>
        issues.Where(i => i.Severity == IssueSeverity.Error).Select(i => i.Message);
}
