/*
 * Input model for the account statement PDF: partner and period header facts, period totals, an
 * aging split and the statement lines, all filled in before rendering. The model does no
 * arithmetic, so totals, aging buckets and running balances must already agree when they are set.
 */
namespace CYRIVIA.Desktop.Services;

/// <summary>
/// Cari hesap ekstresi PDF'inin verisi: cari bilgisi, dönem, toplamlar, yaşlandırma ve satırlar.
/// </summary>
public class AccountStatementPdfData
{
    public string PartnerName { get; set; } = "";
    public string? PartnerCode { get; set; }
    public string? TaxInfo { get; set; }
    public string? ContactInfo { get; set; }
    public DateTime DateFrom { get; set; }
    public DateTime DateTo { get; set; }

    public decimal OpeningBalance { get; set; }
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public decimal ClosingBalance { get; set; }
    public decimal TotalOverdue { get; set; }

    /// <summary>
    /// The five aging buckets are separate properties, and nothing here checks that they add up to
    /// TotalOverdue or ClosingBalance.
    /// </summary>
    public decimal AgingNotYetDue { get; set; }
    public decimal Aging0to30 { get; set; }
    public decimal Aging31to60 { get; set; }
    public decimal Aging61to90 { get; set; }
    public decimal Aging91Plus { get; set; }

    public List<AccountStatementPdfLine> Lines { get; set; } = new();
}

/// <summary>Ekstre PDF'inin tek satırı.</summary>
public class AccountStatementPdfLine
{
    public int RowNumber { get; set; }
    public DateTime TransactionDate { get; set; }
    public string TransactionNumber { get; set; } = "";
    public string TransactionTypeText { get; set; } = "";
    public DateTime? DueDate { get; set; }
    public string Description { get; set; } = "";
    public string? BranchName { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public decimal RunningBalance { get; set; }
    public decimal OpenAmount { get; set; }
    /// <summary>
    /// Each line carries flags such as IsDevir for the renderer to act on. RunningBalance and
    /// OpenAmount are stored per line, not computed here.
    /// </summary>
    public bool IsDevir { get; set; }
    public bool IsPayment { get; set; }
    public bool IsOverdue { get; set; }
    /// <summary>
    /// Defaults to true, so a line built without setting this flag counts as financial.
    /// </summary>
    public bool IsFinancialTransaction { get; set; } = true;
}
