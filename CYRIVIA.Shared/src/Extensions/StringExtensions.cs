/*
 * String extension helpers: null checks that can be called on a null reference, first-letter
 * capitalization, mapping of Turkish letters to ASCII, and truncation with a suffix. ToAscii feeds
 * NameSimilarity's normalization.
 */
namespace CYRIVIA.Shared.Extensions;

public static class StringExtensions
{
    public static bool IsNullOrEmpty(this string? value)
    {
        return string.IsNullOrEmpty(value);

    }

    public static bool IsNullOrWhiteSpace(this string? value)
    {
        return string.IsNullOrWhiteSpace(value);
    }

    public static string ToTitleCase(this string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // The first character is uppercased and the rest lowercased with current-culture rules:
        // "hELLO" gives "Hello".
        return char.ToUpper(value[0]) + value[1..].ToLower();
    }

    /// <summary>
    /// Null and empty input come back unchanged. Otherwise twelve Turkish letters map to ASCII
    /// one-for-one and every other character is kept, so the length never changes.
    /// </summary>
    public static string ToAscii(this string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // The map is rebuilt on every call.
        var turkishChars = new Dictionary<char, char>
        {
            { 'ş', 's' }, { 'Ş', 'S' },
            { 'ğ', 'g' }, { 'Ğ', 'G' },
            { 'ü', 'u' }, { 'Ü', 'U' },
            { 'ı', 'i' }, { 'İ', 'I' },
            { 'ö', 'o' }, { 'Ö', 'O' },
            { 'ç', 'c' }, { 'Ç', 'C' }
        };

        var result = new char[value.Length];
        for (var i = 0; i < value.Length; i++)
        {
            result[i] = turkishChars.TryGetValue(value[i], out var replacement)
                ? replacement
                : value[i];
        }

        return new string(result);
    }

    public static string Truncate(this string value, int maxLength, string suffix = "...")
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
        {
            return value;
        }

        // The result is exactly maxLength characters including the suffix: "abcdefghij" with 8
        // gives "abcde...".
        return value[..(maxLength - suffix.Length)] + suffix;
    }

}
