/*
 * Turns the optional export details for an invoice into one note string. The origin becomes its
 * own sentence. Delivery, transport, payment, bank, packing, weight and freight details that are
 * present become "Label: value" items joined by commas. The two parts are then joined with a
 * space. Blank, null or non-positive inputs are dropped. When nothing is left, the result is null
 * rather than an empty string.
 */
using System.Collections.Generic;
using System.Globalization;

namespace CYRIVIA.Shared.Extensions;

/// <summary>İhracat faturası için menşe, teslim/taşıma/ödeme şekli, banka, ambalaj,
/// ağırlık ve navlun bilgilerini tek bir not metnine çevirir; bilgi yoksa null döner.</summary>
public static class ExportNoteBuilder
{
    /// <summary>
    /// Numbers are formatted with Turkish separators, so 1234.5 with "#,##0.###" becomes "1.234,5".
    /// </summary>
    private static readonly CultureInfo Tr = new("tr-TR");
    /// <summary>
    /// currencyCode is only used after the freight amount. transportMode is last and optional so
    /// callers that do not pass it still compile.
    /// </summary>
    public static string? Build(string? origin, string? incoterm, string? paymentMethod, string? bankName, string? branchName, string? iban, int? packageKap, int? packageKoli, decimal? grossWeight, decimal? netWeight, decimal? freightAmount, string currencyCode, string? transportMode = null)
    {
        // parts holds at most two entries: the origin sentence and the single comma-joined terms
        // segment.
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(origin))
            parts.Add($"Ürünlerimiz {origin.Trim()} menşeilidir.");
        var terms = new List<string>();
        if (!string.IsNullOrWhiteSpace(incoterm)) terms.Add($"Teslim Şekli: {incoterm.Trim()}");
        if (!string.IsNullOrWhiteSpace(transportMode)) terms.Add($"Taşıma Şekli: {transportMode.Trim()}");
        if (!string.IsNullOrWhiteSpace(paymentMethod)) terms.Add($"Ödeme Şekli: {paymentMethod.Trim()}");
        // A bank entry is written only when a bank name or an IBAN is present; a branch name alone
        // does not add one.
        if (!string.IsNullOrWhiteSpace(bankName) || !string.IsNullOrWhiteSpace(iban))
        {
            var bank = (bankName ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(branchName)) bank += $" - {branchName.Trim()}";
            if (!string.IsNullOrWhiteSpace(iban)) bank += $" İban No: {iban.Trim()}";
            // The trim removes the leading " - " left when the bank name is empty. For example, an
            // empty name with branch "Merkez" gives "Banka: Merkez" instead of "Banka: - Merkez".
            terms.Add($"Banka: {bank.Trim(' ', '-')}");
        }
        if (packageKap.HasValue || packageKoli.HasValue)
        {
            // Both counts give "12 KAP (3 KOLİ)". Only one count gives "12 KAP" or "3 KOLİ".
            var pack = packageKap.HasValue && packageKoli.HasValue ? $"{packageKap} KAP ({packageKoli} KOLİ)"
                : packageKap.HasValue ? $"{packageKap} KAP" : $"{packageKoli} KOLİ";
            terms.Add($"Ambalaj: {pack}");
        }
        // A lifted comparison with a null nullable is false, so null weights are skipped just like
        // zero or negative ones.
        if (grossWeight > 0) terms.Add("Brüt Ağırlık " + grossWeight.Value.ToString("#,##0.###", Tr) + " KG");
        if (netWeight > 0) terms.Add("Net Ağırlık: " + netWeight.Value.ToString("#,##0.###", Tr) + " KG");
        // TrimEnd drops the trailing space when currencyCode is blank.
        if (freightAmount > 0) terms.Add(("Navlun Bedeli " + freightAmount.Value.ToString("#,##0.00", Tr) + " " + currencyCode).TrimEnd());
        if (terms.Count > 0) parts.Add(string.Join(", ", terms));
        // Null, not an empty string, signals that there is no note at all.
        return parts.Count == 0 ? null : string.Join(" ", parts);
    }
}
