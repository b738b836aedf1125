namespace Garsato.Core.Risk;

/// <summary>One quasi-identifier on a table: a column a person could be traced through.</summary>
/// <param name="Measured">True when the anonymizer's rule on it replaces values ‚ÄĒ only then
/// do the numbers over these columns describe the DATABASE rather than the raw file.</param>
public sealed record QuasiIdentifierColumn(string Name, string Kind, string Rule, bool Measured);
