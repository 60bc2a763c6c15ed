/*
 * Models a collection or payment receipt as a header with payment legs, plus allocations that
 * spread its amount over invoices. The header keeps ids of related current account, bank, cash and
 * ledger transactions, along with POS value-date reconciliation fields. Each line and each
 * allocation points back to the header through PaymentReceiptId. Each allocation records both
 * exchange rates, so an FX difference is kept per invoice.
 */
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Finance;

/// <summary>
/// Tahsilat / tediye makbuzu. Satırlar ödeme ayaklarıdır (kasa, banka, POS, çek, senet).
/// </summary>
public class PaymentReceipt : BaseEntity
{
    public string ReceiptNumber { get; set; } = "";
    public DateTime ReceiptDate { get; set; }
    public PaymentReceiptType ReceiptType { get; set; }
    public PaymentReceiptStatus Status { get; set; }
    /// <summary>
    /// CustomerId has a navigation property and SupplierId does not, so only the customer can be
    /// loaded together with the receipt.
    /// </summary>
    public int? CustomerId { get; set; }
    public BusinessPartner? Customer { get; set; }
    public int? SupplierId { get; set; }
    /// <summary>İlk satırın ödeme şekli.</summary>
    public PaymentMethod PaymentMethod { get; set; }
    /// <summary>Makbuz para birimindeki toplam.</summary>
    public decimal Amount { get; set; }
    public decimal CommissionAmount { get; set; }
    public int? CurrencyId { get; set; }
    public decimal ExchangeRate { get; set; } = 1m;
    public decimal? AmountInLocalCurrency { get; set; }
    public int? BankAccountId { get; set; }
    public int? CashRegisterId { get; set; }
    public string? DocumentType { get; set; }
    public int? DocumentId { get; set; }
    public string? DocumentNumber { get; set; }
    public string? Description { get; set; }
    public string? Notes { get; set; }
    public int? CurrentAccountTransactionId { get; set; }
    public int? BankTransactionId { get; set; }
    public int? CashTransactionId { get; set; }
    /// <summary>Makbuzun yevmiye fişi.</summary>
    public int? LedgerTransactionId { get; set; }

    // POS valör takibi
    public DateTime? PlannedValueDate { get; set; }
    public bool IsReconciled { get; set; }
    public int? ReconciledBy { get; set; }
    public DateTime? ReconciledAt { get; set; }
    public string? ReconciliationNotes { get; set; }
    public int? SettlementBankAccountId { get; set; }
    public int? SettlementTransferId { get; set; }

    /// <summary>
    /// Starts as an empty list, so legs can be added to a new receipt without a null check.
    /// </summary>
    public ICollection<PaymentReceiptLine> Lines { get; set; } = new List<PaymentReceiptLine>();
}

/// <summary>Makbuzun bir ödeme ayağı.</summary>
public class PaymentReceiptLine : BaseEntity
{
    public int PaymentReceiptId { get; set; }
    public PaymentReceipt? PaymentReceipt { get; set; }
    public int LineNumber { get; set; }
    public PaymentMethod PaymentMethod { get; set; }
    public decimal Amount { get; set; }
    public decimal CommissionAmount { get; set; }
    public int? CashRegisterId { get; set; }
    public int? BankAccountId { get; set; }
    /// <summary>Satırın borç/alacak hesabı; boşsa ödeme şeklinin varsayılan hesabı.</summary>
    public string? GlAccountCode { get; set; }
    public string? ReferenceNo { get; set; }
    public int? InstallmentCount { get; set; }
    // Çek / senet
    public string? InstrumentNumber { get; set; }
    public string? BankName { get; set; }
    public string? BranchName { get; set; }
    public string? PortfolioNumber { get; set; }
    public string? Phone { get; set; }
    public string? DrawerName { get; set; }
    public DateTime? DueDate { get; set; }
    /// <summary>Cirantalar, satır satır.</summary>
    public string? Endorsers { get; set; }
    /// <summary>
    /// Nullable, so legs that are not checks or notes can leave it empty.
    /// </summary>
    public int? CheckId { get; set; }
    public string? Description { get; set; }
}

/// <summary>Makbuz tutarının bir faturaya dağıtımı (kur farkı ile).</summary>
public class PaymentReceiptAllocation : BaseEntity
{
    /// <summary>
    /// Links by id only; unlike PaymentReceiptLine, this class has no navigation property back to
    /// the receipt.
    /// </summary>
    public int PaymentReceiptId { get; set; }
    /// <summary>"SALES_INVOICE" ya da "PURCHASE_INVOICE".</summary>
    public string DocumentType { get; set; } = "";
    public int DocumentId { get; set; }
    public string? DocumentNumber { get; set; }
    /// <summary>Fatura para birimindeki tutar.</summary>
    public decimal ForeignAmount { get; set; }
    /// <summary>Fatura kuruyla TL karşılık.</summary>
    public decimal AmountAtInvoiceRate { get; set; }
    /// <summary>Makbuz kuruyla TL karşılık.</summary>
    public decimal AmountAtReceiptRate { get; set; }
    /// <summary>
    /// Both rates are stored next to the converted amounts, so each TL amount can be checked as
    /// ForeignAmount times its rate.
    /// </summary>
    public decimal InvoiceExchangeRate { get; set; }
    public decimal ReceiptExchangeRate { get; set; }
    /// <summary>Makbuz kuruyla TL karşılık − fatura kuruyla TL karşılık.</summary>
    public decimal FxDifference { get; set; }
    /// <summary>
    /// The account code and both flags are kept per allocation, so they can differ between the
    /// invoices one receipt settles.
    /// </summary>
    public string? FxAccountCode { get; set; }
    public bool IsExportDocument { get; set; }
    public bool IsSameYear { get; set; }
}
