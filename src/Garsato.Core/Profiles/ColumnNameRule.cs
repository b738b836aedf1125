namespace Garsato.Core.Profiles;

/// <summary>One column that cannot be matched by its table-qualified path.</summary>
public sealed record ColumnNameRule(string Column, RuleDefinition Rule);
