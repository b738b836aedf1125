using System;
using System.Globalization;

namespace Garsato.Storage;

// the wall clock is written as ISO-8601 round trip in UTC.
internal static class StorageFormat
{
    /// <summary>
    /// Converting to UTC first makes stored strings share an offset, e.g. 2024-…T10:00:00+02:00 is
    /// written as 08:00:00.0000000+00:00.
    /// </summary>
    public static string Timestamp(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Throws FormatException on malformed input; only the OrNull variant tolerates null or empty.
    /// </summary>
    public static DateTimeOffset ParseTimestamp(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    public static DateTimeOffset? ParseTimestampOrNull(string? value) =>
        string.IsNullOrEmpty(value) ? null : ParseTimestamp(value);

    // 32 lowercase hex digits and nothing else.
    public static string NewId() => Guid.NewGuid().ToString("N");
}
