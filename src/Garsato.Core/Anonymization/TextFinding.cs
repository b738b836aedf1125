using Garsato.Core.Profiles;

namespace Garsato.Core.Anonymization;

/// <summary>
/// A finding of personal data inside free text.
/// </summary>
public readonly record struct TextFinding(TextDetectors Kind, int Start, int Length, string? Fake = null);
