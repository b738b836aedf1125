using Garsato.Core.Profiles;

namespace Garsato.Engine.Classification;

/// <summary>A suggested rule for one column, with the reason it was suggested.</summary>
public sealed record ColumnSuggestion(
    ColumnRef Column,
    RuleDefinition Rule,
    HintStrength Strength,
    string Reason);
