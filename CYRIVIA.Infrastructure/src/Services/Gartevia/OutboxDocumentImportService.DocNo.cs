namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>Belge numarası eşleştirme yardımcıları (gelen ve giden irsaliye aktarımında ortak).</summary>
public partial class OutboxDocumentImportService
{
    internal static string NormalizeDocNo(string? s) =>
        new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Matches on normalized numbers, for example "ab-499" becomes "AB499". An exact match wins.
    /// Otherwise a suffix match in either direction is tried, so "499" can match
    /// "MOW2026000000499". Inputs shorter than 4 characters are rejected, and suffix candidates
    /// shorter than 6 are ignored, to keep short numbers from matching unrelated notes.
    /// </summary>
    internal static EDespatchSummary? FindDespatchByNumber(
        IEnumerable<EDespatchSummary> list, string number)
    {
        var rn = NormalizeDocNo(number);
        if (rn.Length < 4) return null;
        // 1) tam eşleşme  2) firma kısaltmalı farklı formatlar (499 vs MOW2026000000499)
        return list.FirstOrDefault(x => NormalizeDocNo(x.DespatchNumber) == rn)
            ?? list.FirstOrDefault(x =>
            {
                var a = NormalizeDocNo(x.DespatchNumber);
                return a.Length >= 6 && (a.EndsWith(rn) || rn.EndsWith(a));
            });
    }
}
