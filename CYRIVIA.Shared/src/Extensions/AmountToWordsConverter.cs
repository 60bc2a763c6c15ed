/*
 * Spells a decimal amount as Turkish words for an invoice note. ToInvoiceNote rounds the amount
 * and splits it into a whole part and hundredths, then looks up the unit names for the currency
 * code. It spells each part through NumberToTurkishWords, which peels off trillion, billion,
 * million and thousand groups in turn. Each group of at most three digits goes to
 * ThreeDigitsToWords.
 */
using System;
using System.Collections.Generic;

namespace CYRIVIA.Shared.Extensions;

/// <summary>Tutarı Türkçe yazıya çevirir (fatura "Yalnız ..." notu).</summary>
public static class AmountToWordsConverter
{
    static readonly string[] Ones = new[] { "", "Bir", "İki", "Üç", "Dört", "Beş", "Altı", "Yedi", "Sekiz", "Dokuz" };
    static readonly string[] Tens = new[] { "", "On", "Yirmi", "Otuz", "Kırk", "Elli", "Altmış", "Yetmiş", "Seksen", "Doksan" };

    /// <summary>ISO döviz kodu → ana/alt birim adları. Bilinmeyen kodda kodun
    /// kendisi ve boş alt birim döner.</summary>
    static (string Major, string Minor) CurrencyNames(string? currencyCode) => currencyCode?.Trim().ToUpperInvariant() switch
    {
        "TRY" or "TL" => ("Türk Lirası", "Kuruş"),
        "USD" => ("Dolar", "Sent"),
        "EUR" => ("Avro", "Sent"),
        "GBP" => ("Sterlin", "Peni"),
        "CHF" => ("İsviçre Frangı", "Santim"),
        _ => (currencyCode?.Trim().ToUpperInvariant() ?? "", ""),
    };

    /// <summary>Tutar + döviz → fatura notu: "Yalnız #X Türk Lirası# #Y Kuruş#"
    /// ya da "Yalnız #X Dolar# #Y Sent#". Alt birimi bilinmeyen dövizde yalnız
    /// ana kısım yazılır.</summary>
    public static string ToInvoiceNote(decimal amount, string? currencyCode)
    {
        var (major, minor) = CurrencyNames(currencyCode);
        // The sign is dropped here, so a negative amount reads like its absolute value. Rounding
        // first keeps kurus within 0..99: for example, 1234.56 gives TL 1234 and kurus 56.
        var abs = Math.Abs(Math.Round(amount, 2));
        var TL = (long)decimal.Truncate(abs);
        var kurus = (int)((abs - decimal.Truncate(abs)) * 100m);

        var tlSpell = TL == 0 ? "Sıfır" : NumberToTurkishWords(TL);
        var note = $"Yalnız #{tlSpell} {major}#".TrimEnd();
        // An unknown currency code yields an empty minor name, so only the major part is written.
        if (!string.IsNullOrEmpty(minor))
        {
            var ksSpell = kurus == 0 ? "Sıfır" : NumberToTurkishWords(kurus);
            note += $" #{ksSpell} {minor}#";
        }
        return note;
    }

    public static string NumberToTurkishWords(long number)
    {
        if (number == 0) return "Sıfır";
        if (number < 0) return "Eksi " + NumberToTurkishWords(-number);

        var parts = new List<string>();
        foreach (var (value, name) in new (long, string)[] { (1_000_000_000_000L, "Trilyon"), (1_000_000_000L, "Milyar"), (1_000_000L, "Milyon"), (1_000L, "Bin") })
        {
            if (number >= value)
            {
                var count = number / value;
                number %= value;
                // A single thousand is written as "Bin", not "Bir Bin", while a single million
                // still reads "Bir Milyon". For example, with 1234 the count is 1, which adds
                // "Bin", and the remaining 234 becomes "İki Yüz Otuz Dört".
                if (value == 1000L && count == 1L) parts.Add(name);
                else parts.Add(ThreeDigitsToWords((int)count) + " " + name);
            }
        }
        if (number > 0)
            parts.Add(ThreeDigitsToWords((int)number));
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Expects 0..999. Zero yields an empty string, and a hundreds digit of 1 is written as plain
    /// "Yüz".
    /// </summary>
    static string ThreeDigitsToWords(int number)
    {
        var parts = new List<string>();
        var hundreds = number / 100;
        var rest = number % 100;

        if (hundreds > 0)
            parts.Add(hundreds == 1 ? "Yüz" : Ones[hundreds] + " Yüz");
        if (rest >= 10)
        {
            parts.Add(Tens[rest / 10]);
            if (rest % 10 > 0) parts.Add(Ones[rest % 10]);
        }
        else if (rest > 0)
            parts.Add(Ones[rest]);
        return string.Join(" ", parts);
    }
}
