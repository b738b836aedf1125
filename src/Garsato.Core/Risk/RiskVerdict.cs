namespace Garsato.Core.Risk;

/// <summary>The residual risk of a run, ordered from nothing measured to the worst.</summary>
public enum RiskVerdict
{
    NotMeasured,
    Low,
    Medium,
    High,
}
