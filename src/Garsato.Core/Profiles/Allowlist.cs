namespace Garsato.Core.Profiles;

/// <summary>One frozen allowlist instance, applied by its column path.</summary>
public sealed record Allowlist(string Column, IReadOnlyList<string> Values);
