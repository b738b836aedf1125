using Garsato.Core.Identity;

namespace Garsato.Core.Anonymization;

/// <summary>
/// One row of the identity source: the source data the <c>name</c> strategy
/// picks from.
/// </summary>
public sealed record PersonRecord(
    string Key,
    Gender Gender = Gender.Unknown,
    DateOnly? BirthDate = null,
    string? FirstName = null,
    string? LastName = null);

/// <summary>
/// A person with generated values standing in for a real one;
/// <see cref="FromIdentitySource"/> tells whether it was taken from the
/// identity source.
/// </summary>
public sealed record FakePerson(
    string Key,
    string? FirstName,
    string? LastName,
    Gender Gender,
    DateOnly BirthDate,
    string? Jmbg,
    string? Username,
    bool FromIdentitySource);
