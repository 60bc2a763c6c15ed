/*
 * Holds the outcome of a posting run: per-kind voucher counts that VoucherCount sums, debit and
 * credit totals that Balanced compares, and free-text notes.
 */
namespace CYRIVIA.Application.Interfaces.Accounting;

/// <summary>
/// Muhasebeleştirme sonucu: belge türüne göre üretilen fiş sayıları, borç/alacak toplamları ve notlar.
/// Hatalar fırlatılmaz, Error'da döner.
/// </summary>
public class AccountingPostingResult
{
    /// <summary>
    /// Success and Error are set independently; nothing in this class keeps them consistent.
    /// </summary>
    public bool Success { get; set; }
    public string? Error { get; set; }
    /// <summary>Önizleme: hesaplandı, kaydedilmedi.</summary>
    public bool Preview { get; set; }
    public int? PeriodId { get; set; }
    public string? PeriodCode { get; set; }
    public bool PeriodClosed { get; set; }

    /// <summary>
    /// Each counter feeds VoucherCount, so a new voucher kind needs its own counter added to that
    /// sum as well.
    /// </summary>
    public int ConsumptionCount { get; set; }
    public int PackagingCount { get; set; }
    public int ConversionCount { get; set; }
    public int CogsCount { get; set; }
    public int ReturnCount { get; set; }
    public int InvoiceCount { get; set; }
    public int PurchaseCount { get; set; }
    public int PaymentCount { get; set; }
    public int SupplierPaymentCount { get; set; }
    public int TransferCount { get; set; }
    public int BankFeeCount { get; set; }
    public int MahsupCount { get; set; }
    public int FxRevalCount { get; set; }
    public int ClosingCount { get; set; }

    /// <summary>Üretilen tüm fişlerin sayısı.</summary>
    public int VoucherCount => ConsumptionCount + PackagingCount + ConversionCount + CogsCount + ReturnCount
        + InvoiceCount + PurchaseCount + PaymentCount + SupplierPaymentCount + TransferCount + BankFeeCount
        + MahsupCount + FxRevalCount + ClosingCount;

    /// <summary>
    /// Balanced rounds the difference to two places: a debit of 100.004 against a credit of 100.00
    /// leaves 0.004, which rounds to 0, so the totals count as balanced.
    /// </summary>
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    /// <summary>Borç ve alacak toplamı kuruşuna kadar eşit.</summary>
    public bool Balanced => Math.Round(TotalDebit - TotalCredit, 2) == 0m;

    /// <summary>
    /// The list cannot be replaced, so callers append their notes to it.
    /// </summary>
    public List<string> Messages { get; } = new();
}
