namespace Garsato.Core.Risk;

/// <summary>One quasi-identifier on a table: a column a person could be traced through.</summary>
/// <param name="Measured">True when its values, or a part of them, stay after the run (no rule,
/// Keep or a rule that keeps part of the value): only then do the numbers over these columns
/// describe the database rather than the replacement.</param>
public sealed record QuasiIdentifierColumn(string Name, string Kind, string Rule, bool Measured);
