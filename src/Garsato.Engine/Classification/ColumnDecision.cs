using Garsato.Core.Profiles;

namespace Garsato.Engine.Classification;

public sealed record ColumnDecision(RuleDefinition? Rule, string Reason)
{
    /// <summary>True once a rule has been chosen for the column.</summary>
    public bool IsDecided => Rule is not null;
}
