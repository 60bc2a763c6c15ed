using System;
using System.Globalization;

namespace CYRIVIA.Shared.Extensions;

/// <summary>
/// Dövizli belgeler için fatura notuna yazılan kur satırı; fatura tutarı TL
/// kalır, döviz kuru not satırında yaşar.
/// </summary>
public static class ExchangeRateNoteBuilder
{
    /// <summary>
    /// Fixed tr-TR formatting gives a comma decimal separator and dot grouping whatever the server
    /// culture, e.g. 1234.5 prints as "1.234,5".
    /// </summary>
    static readonly CultureInfo Tr = new("tr-TR");

    /// <summary>
    /// Kur notu: 'Döviz Kuru: 1 USD = 42,8137 TL (08.05.2026)'. Döviz kodu boşsa,
    /// TRY/TRL ise ya da kur tam 1, sıfır veya eksiyse <see langword="null"/>.
    /// </summary>
    public static string? Build(string? currencyCode, decimal exchangeRate, DateTime invoiceDate)
    {
        var code = (currencyCode ?? "").Trim();
        if (code.Length == 0) return null;
        // The comparison is case-insensitive. Other codes are printed upper-cased.
        if (string.Equals(code, "TRY", StringComparison.OrdinalIgnoreCase)
            || string.Equals(code, "TRL", StringComparison.OrdinalIgnoreCase))
            return null;
        // A rate of exactly 1, of 0 or a negative one produces no note.
        if (exchangeRate <= 0m || exchangeRate == 1m) return null;
        // Up to six decimals are printed, with trailing zeros dropped, so 42.813700 prints as
        // "42,8137".
        return $"Döviz Kuru: 1 {code.ToUpperInvariant()} = {exchangeRate.ToString("#,##0.######", Tr)} TL "
             + $"({invoiceDate:dd.MM.yyyy})";
    }
}
