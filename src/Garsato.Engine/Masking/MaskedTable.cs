namespace Garsato.Engine.Masking;

/// <summary>One masked batch together with its masker and the rows it was masked from.</summary>
public sealed record MaskedTable(
    StepMasker Masker,
    IReadOnlyList<object?[]> Rows,
    MaskedRows Masked);
