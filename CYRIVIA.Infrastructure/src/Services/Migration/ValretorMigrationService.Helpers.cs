using System.Data;
using System.Globalization;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// Reading helpers shared by the VALRETOR readers: null-safe column reads and the legacy date text.
/// </summary>
public partial class ValretorMigrationService
{
    private static readonly string[] ValretorDateFormats = { "yyyyMMdd", "dd.MM.yyyy", "yyyy-MM-dd", "dd/MM/yyyy" };

    /// <summary>Column as text; a NULL column gives an empty string.</summary>
    private static string SafeGetString(IDataRecord reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? string.Empty : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>Column as decimal; a NULL or non-numeric column gives 0.</summary>
    private static decimal SafeGetDecimal(IDataRecord reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal)) return 0m;
        var value = reader.GetValue(ordinal);
        if (value is string s)
            return decimal.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;
        return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// VALRETOR keeps dates as text (yyyyMMdd, sometimes dd.MM.yyyy); an empty or unreadable
    /// value gives <paramref name="fallback"/>.
    /// </summary>
    private static DateTime ParseValretorDate(string? text, DateTime fallback)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        return DateTime.TryParseExact(text.Trim(), ValretorDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : fallback;
    }
    /// <summary>Currency id of a VALRETOR currency text, as seeded: 1 = TL, 2 = USD, 3 = EUR.</summary>
    private static int DetermineReceiptCurrency(string? para)
    {
        var p = (para ?? string.Empty).Trim().ToUpperInvariant();
        if (p.Contains("USD") || p.Contains("DOLAR") || p == "$") return 2;
        if (p.Contains("EUR")) return 3;
        return 1;
    }

    /// <summary>Payment method of a receipt's TIP text; a cash-box receipt (KMB/ODM and others) is cash.</summary>
    private static PaymentMethod DeterminePaymentMethod(string? tip)
    {
        var t = (tip ?? string.Empty).Trim().ToUpperInvariant();
        if (t.Contains("CEK") || t.Contains("ÇEK")) return PaymentMethod.CHECK;
        if (t.Contains("SENET") || t.Contains("SNT")) return PaymentMethod.PROMISSORY_NOTE;
        if (t.Contains("HAV") || t.Contains("EFT") || t.Contains("BANKA")) return PaymentMethod.BANK_TRANSFER;
        if (t.Contains("KK") || t.Contains("KRED") || t.Contains("POS")) return PaymentMethod.CREDIT_CARD;
        return PaymentMethod.CASH;
    }

    /// <summary>The receipt's two description lines joined; the number when both are empty.</summary>
    private static string BuildReceiptDescription(ValretorPaymentReceiptDto rec)
    {
        var parts = new[] { rec.ACIK1.Trim(), rec.ACIK2.Trim() }.Where(x => x.Length > 0).ToList();
        return parts.Count > 0 ? string.Join(" - ", parts) : $"VALRETOR makbuz: {rec.TrimmedNum}";
    }

    /// <summary>
    /// Check status of a VALRETOR result code: TAH collected, CIRO endorsed, KARS bounced,
    /// RED returned; anything else (CEK, BORC, ...) is still in the portfolio.
    /// </summary>
    private static CheckStatus MapCheckSonuc(string? sonuc) => (sonuc ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "TAH" => CheckStatus.COLLECTED,
        "CIRO" => CheckStatus.ENDORSED,
        "KARS" => CheckStatus.Karsiliksiz,
        "RED" => CheckStatus.RETURNED,
        _ => CheckStatus.IN_PORTFOLIO
    };

    /// <summary>The first yyyyMMdd date written in a portfolio number, if any.</summary>
    private static DateTime? ExtractDateFromPortfolioNumber(string? portfolioNo)
    {
        if (string.IsNullOrEmpty(portfolioNo)) return null;
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(portfolioNo, @"\d{8}"))
            if (DateTime.TryParseExact(m.Value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return d;
        return null;
    }

    /// <summary>Bank name of a bank account name: the text before the first separator (-, /, parenthesis).</summary>
    private static string ParseBankNameFromAccountName(string? accountName)
    {
        var name = (accountName ?? string.Empty).Trim();
        var cut = name.IndexOfAny(new[] { '-', '/', '(' });
        return (cut > 0 ? name[..cut] : name).Trim();
    }

    /// <summary>
    /// Transaction type of a current-account movement code: TH collection, TD payment, MF
    /// accounting entry; invoice codes (FT, FA) are sales invoices when <paramref name="reverseSign"/>
    /// (the customer side), purchase invoices otherwise.
    /// </summary>
    private static CurrentTransactionType MapCarharTipToTransactionType(string? tip, bool reverseSign) =>
        (tip ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "TH" => CurrentTransactionType.Collection,
            "TD" => CurrentTransactionType.Payment,
            "MF" => CurrentTransactionType.ADJUSTMENT,
            "DV" or "DEVIR" => CurrentTransactionType.OPENING_BALANCE,
            "FT" or "FA" => reverseSign ? CurrentTransactionType.SALES_INVOICE : CurrentTransactionType.PURCHASE_INVOICE,
            _ => CurrentTransactionType.OTHER
        };

    /// <summary>Document type text of a movement code, as the FISDATA import writes it.</summary>
    private static string MapCarharTipToDocumentType(string? tip) => (tip ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "TH" => "RECEIPT",
        "TD" => "PAYMENT",
        "MF" => "ACCOUNTING",
        "FT" or "FA" => "INVOICE",
        _ => "OTHER"
    };

    /// <summary>Transaction and document type of a FISDATA voucher number, by its two-letter prefix.</summary>
    private static (CurrentTransactionType Type, string DocumentType) MapFisdataKnumToTypes(string? knum, bool isCustomer)
    {
        var k = (knum ?? string.Empty).Trim().ToUpperInvariant();
        var prefix = k.Length >= 2 ? k[..2] : k;
        return (MapCarharTipToTransactionType(prefix, isCustomer), MapCarharTipToDocumentType(prefix));
    }
    /// <summary>Journal entry type of a VALRETOR voucher type text, keyed the way MapFisTurToVoucherType reads it.</summary>
    private static JournalEntryType MapFisTur(string? fisTur)
    {
        var upper = (fisTur ?? string.Empty).ToUpperInvariant();
        if (upper.Contains("ACIL") || upper.Contains("AÇIL") || upper.Contains("DEVIR")) return JournalEntryType.OPENING;
        if (upper.Contains("KAPAN")) return JournalEntryType.CLOSING;
        if (upper.Contains("DÜZELT") || upper.Contains("DUZELT")) return JournalEntryType.ADJUSTMENT;
        return JournalEntryType.GENERAL;
    }
    /// <summary>The IBAN in an account text (spaces dropped, upper case), or empty when it is not one.</summary>
    private static string NormalizeIban(string? text)
    {
        var compact = new string((text ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        return System.Text.RegularExpressions.Regex.IsMatch(compact, @"^[A-Z]{2}\d{2}[A-Z0-9]{11,30}$") ? compact : string.Empty;
    }

    /// <summary>
    /// The bank whose short name, code or name occurs in a bank account text (Turkish letters
    /// folded, longest short name first); null when none does.
    /// </summary>
    private static int? LookupBankId(string? accountName, IEnumerable<Bank> banks)
    {
        static string Fold(string? v) => (v ?? string.Empty).ToUpperInvariant()
            .Replace("İ", "I").Replace("Ş", "S").Replace("Ö", "O").Replace("Ü", "U").Replace("Ç", "C").Replace("Ğ", "G");
        var text = Fold(accountName);
        if (text.Length == 0) return null;
        return banks
            .Select(b => (b.Id, Keys: new[] { Fold(b.ShortName), Fold(b.Code), Fold(b.Name) }.Where(k => k.Length > 1)))
            .Where(b => b.Keys.Any(k => text.Contains(k)))
            .OrderByDescending(b => b.Keys.Max(k => k.Length))
            .Select(b => (int?)b.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Saves the queued new partners and puts each one's legacy codes into the code bridge,
    /// then empties the queue.
    /// </summary>
    private async Task PersistPendingMappingsAndClearAsync(List<(string[] ValretorCodes, BusinessPartner Entity)> pending,
        CyriviaDbContext context, CancellationToken ct)
    {
        if (pending.Count == 0) return;
        await context.SaveChangesAsync(ct);
        foreach (var (codes, entity) in pending)
            foreach (var code in codes.Where(c => !string.IsNullOrWhiteSpace(c)))
                _valretorCodeToPartnerId[code.Trim()] = entity.Id;
        pending.Clear();
    }
    /// <summary>The KDV taxes by rate (the default one first when a rate is held twice).</summary>
    private static async Task<Dictionary<decimal, int>> EnsureTaxRecordsAsync(CyriviaDbContext context, CancellationToken ct)
    {
        var taxes = await context.Set<Tax>().AsNoTracking()
            .Where(t => t.TaxType == "KDV" && !t.IsDeleted)
            .OrderByDescending(t => t.IsDefault).ThenBy(t => t.Id)
            .Select(t => new { t.Rate, t.Id })
            .ToListAsync(ct);
        var lookup = new Dictionary<decimal, int>();
        foreach (var t in taxes)
            lookup.TryAdd(t.Rate, t.Id);
        return lookup;
    }
}
