/*
 * Holds customer and supplier account movements and a balance summary per account and currency. A
 * movement carries debit and credit, currency data, a loose link to its document and open-item
 * fields, while the summary keeps totals, counts and overdue figures. All values are stored, not
 * computed in these classes.
 */
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Finance;

/// <summary>
/// Cari hareket: müşteri ya da tedarikçi hesabında bir belge (fatura, tahsilat, tediye...). Borç −
/// alacak cari bakiyeyi verir; kapatılan tutar açık kalem takibidir.
/// </summary>
public class CurrentAccountTransaction : BaseEntity
{
    public string? TransactionNumber { get; set; }
    public DateTime TransactionDate { get; set; }
    public CurrentAccountType AccountType { get; set; }
    /// <summary>
    /// CustomerId and SupplierId are both optional, and nothing here checks them against
    /// AccountType.
    /// </summary>
    public int? CustomerId { get; set; }
    public BusinessPartner? Customer { get; set; }
    public int? SupplierId { get; set; }
    public BusinessPartner? Supplier { get; set; }
    public CurrentTransactionType TransactionType { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public decimal BalanceAfter { get; set; }
    public int CurrencyId { get; set; }
    public Currency? Currency { get; set; }
    /// <summary>
    /// ExchangeRate defaults to 1 when no rate is set, while AmountInLocalCurrency remains a
    /// separate stored field.
    /// </summary>
    public decimal ExchangeRate { get; set; } = 1m;
    public string? DocumentType { get; set; }
    public int? DocumentId { get; set; }
    public string? DocumentNumber { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// OpenAmount, ClosedAmount and IsClosed are independent stored fields, so code that matches
    /// payments must keep them consistent.
    /// </summary>
    public decimal OpenAmount { get; set; }
    public decimal ClosedAmount { get; set; }
    public bool IsClosed { get; set; }
    public bool IsAccounted { get; set; }
    public DateTime? DueDate { get; set; }
    public int? PaymentTermId { get; set; }
    public decimal AmountInLocalCurrency { get; set; }
}

/// <summary>Cari bakiye özeti (hareketlerden yeniden hesaplanır).</summary>
public class CurrentAccountBalance : BaseEntity
{
    public CurrentAccountType AccountType { get; set; }
    public int? CustomerId { get; set; }
    public BusinessPartner? Customer { get; set; }
    public int? SupplierId { get; set; }
    /// <summary>
    /// CurrencyId is required here, and SupplierId has no navigation property, unlike CustomerId.
    /// </summary>
    public int CurrencyId { get; set; }
    public Currency? Currency { get; set; }
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public decimal Balance { get; set; }
    public int TransactionCount { get; set; }
    public DateTime? LastTransactionDate { get; set; }
    /// <summary>Vadesi geçmiş açık tutar; CurrentAmount vadesi gelmemiş kısımdır.</summary>
    public decimal OverdueAmount { get; set; }
    public decimal CurrentAmount { get; set; }
    public int OverdueDays { get; set; }
}
