namespace Garsato.Engine.Masking;

/// <summary>The masked form of one read step.</summary>
public sealed record MaskedRows(
    IReadOnlyList<object?[]> NewValues,
    IReadOnlyList<bool> Allowlisted,
    IReadOnlyList<(int Count, string? FirstMessage)> Errors);
