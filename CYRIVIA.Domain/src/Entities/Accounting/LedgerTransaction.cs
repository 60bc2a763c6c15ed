/*
 * A voucher header and its debit and credit lines as plain records; each line points back through
 * TransactionId, and the header carries totals, status stamps and an optional link to the source
 * document.
 */
namespace CYRIVIA.Domain.Entities.Accounting;

/// <summary>
/// Yevmiye fişi (muhasebe fişi). Kaynak belgeden üretilenlerde SourceModule + SourceDocumentId belgeyi gösterir.
/// </summary>
public class LedgerTransaction : AuditableEntity
{
    public string VoucherNumber { get; set; } = "";
    public int PeriodId { get; set; }
    public AccountingPeriod? Period { get; set; }
    public DateTime TransactionDate { get; set; }
    public VoucherType VoucherType { get; set; }
    public VoucherStatus Status { get; set; }
    public string? Description { get; set; }
    public string? Reference { get; set; }
    /// <summary>Kaynak modül ("Satış-Fatura", "Finans-Tahsilat", ...); iptal fişinde "-İptal" ekli.</summary>
    public string? SourceModule { get; set; }
    public int? SourceDocumentId { get; set; }
    /// <summary>
    /// TotalDebit and TotalCredit are stored values, and nothing in this class sums Lines, so code
    /// that edits lines must update them too.
    /// </summary>
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public DateTime? PostedDate { get; set; }
    public int? PostedBy { get; set; }
    public DateTime? CancelledDate { get; set; }
    public ICollection<LedgerTransactionLine> Lines { get; set; } = new List<LedgerTransactionLine>();
}

/// <summary>Yevmiye fişi satırı: bir hesaba borç ya da alacak.</summary>
public class LedgerTransactionLine : BaseEntity
{
    public int TransactionId { get; set; }
    /// <summary>
    /// The null! initializer only silences the nullable warning; the property stays null until
    /// something assigns it.
    /// </summary>
    public LedgerTransaction Transaction { get; set; } = null!;
    public int LineNumber { get; set; }
    public int AccountId { get; set; }
    public LedgerAccount? Account { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public string? Description { get; set; }
    public int? CostCenterId { get; set; }
    public int? CurrencyId { get; set; }
    /// <summary>
    /// ExchangeRate and the foreign amounts are nullable, so lines in the local currency may leave
    /// all three empty.
    /// </summary>
    public decimal? ExchangeRate { get; set; }
    public decimal? ForeignDebitAmount { get; set; }
    public decimal? ForeignCreditAmount { get; set; }
}
