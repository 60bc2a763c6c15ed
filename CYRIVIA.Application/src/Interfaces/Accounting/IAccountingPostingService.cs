namespace CYRIVIA.Application.Interfaces.Accounting;

/// <summary>
/// Operasyonel belgelerden (fatura, makbuz, gider fişi, virman, çek) çift kayıt muhasebe fişi üretir.
/// Aynı belge ikinci kez muhasebeleşmez; iptalde storno fişi yazılır.
/// </summary>
public interface IAccountingPostingService
{
    Task<AccountingPostingResult> PostPurchaseInvoiceAsync(int invoiceId, int userId, CancellationToken ct = default);
    Task<AccountingPostingResult> PostSalesInvoiceAsync(int invoiceId, int userId = 0, CancellationToken ct = default);
    Task<AccountingPostingResult> PostPaymentReceiptAsync(int receiptId, CancellationToken ct = default, int? userId = null);
    Task<AccountingPostingResult> PostExpenseVoucherAsync(int expenseVoucherId, int userId, CancellationToken ct = default);
    /// <summary>Çekin/senedin güncel durumunun (giriş, tahsile verme, tahsil, ciro, karşılıksız...) fişi.</summary>
    Task<AccountingPostingResult> PostCheckEventAsync(int checkId, int userId, CancellationToken ct = default);
    Task<AccountingPostingResult> PostPosSettlementAsync(int receiptId, string targetBankCode, int userId, CancellationToken ct = default);
    /// <summary>Belgenin fişini ters kayıtla (storno) iptal eder.</summary>
    Task<AccountingPostingResult> ReverseVoucherAsync(string sourceModule, int sourceDocId, int userId, CancellationToken ct = default);
    /// <summary>Dönemde muhasebeleşmemiş belgeleri toplu muhasebeleştirir (önizlemede kaydetmez).</summary>
    Task<AccountingPostingResult> MuhasebelestirAsync(int year, int month, bool preview, int userId, CancellationToken ct = default);
    /// <summary>Dönem sonu: KDV mahsubu, kur farkı değerlemesi, kapanış; istenirse dönemi kapatır.</summary>
    Task<AccountingPostingResult> DonemSonuMahsupAsync(int year, int month, bool preview, bool closePeriod, int userId, CancellationToken ct = default);
}
