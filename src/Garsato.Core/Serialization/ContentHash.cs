using System.Security.Cryptography;
using System.Text;

namespace Garsato.Core.Serialization;

/// <summary>
/// Stable content hashing for cache keys and schema change detection.
/// </summary>
public static class ContentHash
{
    /// <summary>SHA-256 hex of the UTF-8 content, line endings normalized to LF.</summary>
    public static string Of(string content)
    {
        ArgumentNullException.ThrowIfNull(content);

        // Only CRLF is folded; a lone CR stays, so "a\r\nb" and "a\nb" hash alike but "a\rb" does
        // not.
        var normalized = content.Replace("\r\n", "\n", StringComparison.Ordinal);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        // Always 64 lowercase hex characters.
        return Convert.ToHexStringLower(bytes);
    }
}
