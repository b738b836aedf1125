namespace Garsato.Core.Anonymization;

/// <summary>
/// Partial masking — keeps the ends of a value readable and hides the middle.
/// </summary>
public static class PartialMasker
{
    /// <summary>
    /// Masks the middle of <paramref name="value"/>, keeping its first
    /// <paramref name="keepStart"/> and its last <paramref name="keepEnd"/>
    /// letters and digits readable. With <paramref name="keepDomain"/> the part
    /// from the last '@' on is left untouched – a masked address should still
    /// say which provider it is.
    /// </summary>
    /// <param name="keepStart">Count to keep at the front.</param>
    /// <param name="keepEnd">Count to keep at the end.</param>
    /// <param name="maskChar">Mask character.</param>
    /// <param name="keepDomain">Leave the part from the last "@" on untouched.</param>
    public static string Apply(string value, int keepStart, int keepEnd, char maskChar, bool keepDomain)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentOutOfRangeException.ThrowIfNegative(keepStart);
        ArgumentOutOfRangeException.ThrowIfNegative(keepEnd);

        var split = keepDomain ? value.LastIndexOf('@') : -1;
        // An '@' at index 0 does not split, so a value like "@host" is masked as a whole.
        var (local, domain) = split > 0 ? (value[..split], value[split..]) : (value, "");

        // Only letters and digits count. A local part of <= keepStart + keepEnd
        // of them is masked whole, since keeping the ends would reveal it all.
        var len = local.Count(char.IsLetterOrDigit);
        // When false, every letter and digit becomes maskChar. For keepStart 2 and keepEnd 2,
        // "abcd" becomes "****", while "abcde" becomes "ab*de".
        var masking = len > keepStart + keepEnd;

        var sb = new System.Text.StringBuilder(value.Length);
        var index = 0;
        foreach (var c in local)
        {
            // Separators such as '.', '-' or spaces are copied as they are and do not advance
            // index, so the kept ends count only letters and digits.
            if (!char.IsLetterOrDigit(c))
            {
                sb.Append(c);
                continue;
            }
            var keep = masking && (index < keepStart || index >= len - keepEnd);
            sb.Append(keep ? c : maskChar);
            index++;
        }
        return sb.Append(domain).ToString();
    }
}
