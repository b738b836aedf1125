namespace Garsato.Core.Profiles;

/// <summary>The kinds of personal data the RedactText rule finds inside free text.</summary>
[Flags]
public enum TextDetectors
{
    None = 0,
    Email = 1,
    Phone = 2,
    Iban = 4,
    CardNumber = 8,
    TaxId = 16,
    Jmbg = 32,
    IpAddress = 64,
    Address = 128,
    TaxNumber = 256,

    /// <summary>The name of the row's own person.</summary>
    KnownPerson = 512,

    /// <summary>Every detector except <see cref="IpAddress"/>.</summary>
    Default = Email | Phone | Iban | CardNumber | TaxId | Jmbg | Address | TaxNumber | KnownPerson,
}
