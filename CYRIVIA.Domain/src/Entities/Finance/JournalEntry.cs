/*
 * Models a journal voucher as a header and its lines, linked one-to-many through Details on the
 * header and through JournalEntryId plus the JournalEntry navigation on each line. The header
 * carries the totals, fiscal period, status and an optional reference. Each line posts a debit or
 * credit amount to one account and can carry currency, cost center and partner dimensions.
 */
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Finance;

/// <summary>Yevmiye fişi (muhasebe fişi başlığı); satırları <see cref="Details"/>.</summary>
public class JournalEntry : BaseEntity
{
    public string EntryNumber { get; set; } = string.Empty;
    public DateTime EntryDate { get; set; }
    public JournalEntryType EntryType { get; set; }
    public JournalEntrySource Source { get; set; }
    public JournalEntryStatus Status { get; set; }
    /// <summary>
    /// These totals are stored values. Nothing here computes them from Details, so any code that
    /// adds or edits lines has to rewrite them to match the lines' sums.
    /// </summary>
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public string? Description { get; set; }
    public int FiscalYear { get; set; }
    public int FiscalMonth { get; set; }
    public string? ReferenceType { get; set; }
    public int? ReferenceId { get; set; }
    public string? ReferenceNumber { get; set; }
    public DateTime? ApprovedDate { get; set; }
    public int? ApprovedBy { get; set; }
    public bool IsReversed { get; set; }
    /// <summary>
    /// Starts as an empty list, so lines can be added to a new header without a null check.
    /// </summary>
    public ICollection<JournalEntryDetail> Details { get; set; } = new List<JournalEntryDetail>();
}

/// <summary>Yevmiye fişi satırı: bir hesaba borç veya alacak.</summary>
public class JournalEntryDetail : BaseEntity
{
    public int JournalEntryId { get; set; }
    /// <summary>
    /// Declared non-null with null! although nothing sets it here. It is expected to be filled by
    /// loading or by attaching the line to a header.
    /// </summary>
    public JournalEntry JournalEntry { get; set; } = null!;
    public int LineNumber { get; set; }
    public int AccountId { get; set; }
    public Account? Account { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public int? CurrencyId { get; set; }
    public Currency? Currency { get; set; }
    /// <summary>
    /// Defaults to 1, so a line built without a rate carries a neutral multiplier.
    /// </summary>
    public decimal ExchangeRate { get; set; } = 1m;
    public decimal AmountInForeignCurrency { get; set; }
    public int? CostCenterId { get; set; }
    public CostCenter? CostCenter { get; set; }
    public int? CustomerId { get; set; }
    public BusinessPartner? Customer { get; set; }
    public int? SupplierId { get; set; }
    public BusinessPartner? Supplier { get; set; }
    public string? Description { get; set; }
}
