/*
 * Two validation issue severities. Warning is zero, so it is the enum's default value.
 */
namespace Garsato.Core.Validation;

public enum IssueSeverity
{
    Warning = 0,
    Error   = 1
}
