using Garsato.Core.Profiles;
using Garsato.Core.Schema;

namespace Garsato.Engine.Planning;

/// <summary>
/// One column selected for emission in an <see cref="AnonymizeStep"/>. Pairs a resolved
/// <see cref="ColumnInfo"/> with the rule the profile assigned to it.
///
/// <para><b>Encryption</b> is non-null when the rule is an encryption rule rather than
/// a PII-replacement.</para>
/// </summary>
public sealed record ColumnPlan(
    ColumnInfo Column,
    RuleDefinition Rule,
    ColumnEncryption? Encryption = null);
