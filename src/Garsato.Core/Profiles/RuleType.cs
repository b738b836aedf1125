namespace Garsato.Core.Profiles;

/// <summary>
/// The kind of anonymization a rule applies to a column; <see cref="Anonymization.ColumnMasker"/>
/// implements each one.
/// </summary>
public enum RuleType
{
    Keep,
    Null,
    FixedValue,
    PersonFirstName,
    PersonLastName,
    JmbgFromPerson,
    DateShift,
    NumericNoise,
    FakeEmail,
    FakePhone,
    FakeAddress,
    FakeIban,
    FakeTaxId,
    Derived,
    GenericText,
    Hash,
    PartialMask,
    Pattern,
    RedactText,
    Shuffle,
}
