using CYRIVIA.Domain.Entities.Finance;

namespace CYRIVIA.Application.Interfaces.Finance;

/// <summary>
/// Tek bir kasa/banka/senet → cari alacak satırı; ödeme türüne göre uygun alanlar doldurulur.
/// </summary>
public class MultiLineReceiptLineDto
{
    public PaymentMethod PaymentMethod { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Non-nullable, so it is 0 when not sent.
    /// </summary>
    public decimal CommissionAmount { get; set; }

    /// <summary>Kasaya girenler için.</summary>
    public int? CashRegisterId { get; set; }

    /// <summary>Bankaya girenler için.</summary>
    public int? BankAccountId { get; set; }

    public string? GlAccountCode { get; set; }
    public string? ReferenceNo { get; set; }
    public int? InstallmentCount { get; set; }

    // ── Çek / Senet / Promissory alanları ──
    public string? InstrumentNumber { get; set; }
    public string? BankName { get; set; }
    public string? BranchName { get; set; }
    public string? PortfolioNumber { get; set; }
    public string? Phone { get; set; }
    public string? DrawerName { get; set; }
    /// <summary>
    /// These instrument fields stay null for methods that do not use them.
    /// </summary>
    public DateTime? DueDate { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Null and an empty list both mean no endorsers are given.
    /// </summary>
    public List<string>? Endorsers { get; set; }
}
