/*
 * Checks the check-digit helpers for IBANs, JMBG numbers, German tax IDs and Luhn numbers: known
 * values pass, one changed digit fails, and generated values are valid.
 */
using Garsato.Core.Anonymization;
using Garsato.Core.Identity;

namespace Garsato.Tests.Core;

public class IdentityNumberTests
{
    [Fact]
    public void ChecksIdentityNumbers()
    {
        Assert.True(Iban.IsValid("DE89 3704 0044 0532 0130 00"));
        Assert.False(Iban.IsValid("DE88 3704 0044 0532 0130 00"));
        Assert.True(Iban.IsValid(Iban.Create("BA", "1290079401028494")));

        // TryCreate can return null, so serials from 600 upward are tried until one gives a
        // number.
        var jmbg = Enumerable.Range(600, 20).Select(s => Jmbg.TryCreate(new DateOnly(1990, 5, 1), 17, s)).First(j => j is not null)!;
        Assert.True(Jmbg.IsValid(jmbg));
        Assert.Equal(Gender.Female, Jmbg.GetGender(jmbg));
        Assert.True(Jmbg.TryGetBirthDate(jmbg, out var born) && born == new DateOnly(1990, 5, 1));
        Assert.False(Jmbg.IsValid("31029" + jmbg[5..]));
        // Raises the last digit by one, wrapping 9 to 0, so the check digit no longer fits.
        Assert.False(Jmbg.IsValid(jmbg[..12] + (char)('0' + (jmbg[12] - '0' + 1) % 10)));

        Assert.True(GermanTaxId.IsValid("65929970489"));
        Assert.False(GermanTaxId.IsValid("65929970488"));
        var key = MaskingKey.Generate();
        Assert.True(GermanTaxId.IsValid(GermanTaxId.Create(key.Stream("x"))));

        Assert.True(Luhn.IsValid("4111 1111 1111 1111"));
        Assert.False(Luhn.IsValid("4111 1111 1111 1112"));
        Assert.Equal(1, Luhn.ComputeCheckDigit("411111111111111"));
        // Spaces are ignored, so the grouped form gives the same digit.
        Assert.Equal(1, Luhn.ComputeCheckDigit("4111 1111 1111 111"));
    }
}
