namespace Garsato.Engine.Classification;

/// <summary>How confident a classification hint is.</summary>
public enum HintStrength
{
    /// <summary>A possible match; the admin decides.</summary>
    Weak = 0,

    /// <summary>A confident match; its rule is applied as the suggestion.</summary>
    Strong = 1,
}
