/*
 * Keeps a sales invoice and its lines as entities. The header holds the customer, the source order
 * or delivery notes, currency, totals, payment flags, e-invoice fields and export details, and it
 * owns its SalesInvoiceDetail lines through Details. Amounts and flags are stored columns set from
 * outside, and the only derived value is RemainingAmount, which is worked out on each read.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.Sales;

/// <summary>
/// Satış faturası. Bir siparişten ya da bir/çok irsaliyeden kesilir; e-Fatura/e-Arşiv olarak
/// entegratöre gönderilir. Açık tutar = TotalAmount - PaidAmount.
/// </summary>
public class SalesInvoice : AuditableEntity
{
    public string InvoiceNumber { get; set; } = string.Empty;
    /// <summary>
    /// InvoiceDate and DueDate both default to the local date at creation, and nothing here derives
    /// DueDate from PaymentTermId.
    /// </summary>
    public DateTime InvoiceDate { get; set; } = DateTime.Today;
    public DateTime DueDate { get; set; } = DateTime.Today;

    public int CustomerId { get; set; }
    public int? CustomerBranchId { get; set; }
    public int? SalesOrderId { get; set; }
    /// <summary>
    /// DeliveryNoteId holds one note while DeliveryNoteIds holds a comma-separated list as text,
    /// and the code does not tie the two together.
    /// </summary>
    public int? DeliveryNoteId { get; set; }
    /// <summary>Birden çok irsaliyeden kesilen faturada irsaliye Id'leri (virgülle).</summary>
    public string? DeliveryNoteIds { get; set; }
    /// <summary>İade faturasının dayandığı iade fişi Id'leri (virgülle).</summary>
    public string? ReturnReceiptIds { get; set; }
    public int? BillingAddressId { get; set; }
    public int? PaymentTermId { get; set; }
    public int CurrencyId { get; set; }
    /// <summary>
    /// Defaults to 1m, so a rate left unset multiplies amounts by one.
    /// </summary>
    public decimal ExchangeRate { get; set; } = 1m;

    /// <summary>
    /// Header amounts are stored as given, and nothing in this class recomputes them from Details.
    /// </summary>
    public decimal Subtotal { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal PaidAmount { get; set; }
    /// <summary>
    /// Has no setter, so EF Core does not map it and it is computed on each read. For example,
    /// TotalAmount 1180 and PaidAmount 500 give 680, and a PaidAmount above the total gives a
    /// negative value.
    /// </summary>
    public decimal RemainingAmount => TotalAmount - PaidAmount;

    public InvoiceStatus Status { get; set; } = InvoiceStatus.Draft;
    /// <summary>
    /// Status and PaymentStatus start as Draft and Unpaid. IsPaid, IsPartiallyPaid and
    /// PartialPaymentRatio below are separate values that nothing here keeps in line with them or
    /// with PaidAmount.
    /// </summary>
    public PaymentStatus PaymentStatus { get; set; } = PaymentStatus.Unpaid;
    /// <summary>Ödeme kaydı ekranındaki işaretler: tamamı ödendi / kısmi ödendi ve kısmi oran.</summary>
    public bool IsPaid { get; set; }
    public bool IsPartiallyPaid { get; set; }
    public decimal PartialPaymentRatio { get; set; }
    /// <summary>Fatura çıktısı basıldı mı.</summary>
    public bool IsPrinted { get; set; }
    public string? Notes { get; set; }

    // e-Fatura
    public EInvoiceScenario EInvoiceScenario { get; set; }
    /// <summary>
    /// Defaults to "SATIS"; the e-invoice UUID, status and sent date stay null until they are
    /// filled.
    /// </summary>
    public string InvoiceTypeCode { get; set; } = "SATIS";
    public string? EInvoiceUUID { get; set; }
    public string? EInvoiceStatus { get; set; }
    public DateTime? EInvoiceSentDate { get; set; }
    public DateTime? DispatchDate { get; set; }
    public string? DispatchNumber { get; set; }
    public string? OriginalInvoiceNumber { get; set; }
    public DateTime? OriginalInvoiceDate { get; set; }
    /// <summary>
    /// Both withholding fields are nullable, so an invoice without withholding leaves them null.
    /// </summary>
    public string? WithholdingTaxCode { get; set; }
    public decimal? WithholdingTaxRate { get; set; }
    public bool IsAccounted { get; set; }

    // İhracat faturası
    public string? ExportIncoterm { get; set; }
    /// <summary>
    /// All export fields are nullable, so an invoice that does not use them leaves them null.
    /// </summary>
    public string? ExportOrigin { get; set; }
    public string? ExportPaymentMethod { get; set; }
    public int? ExportBankAccountId { get; set; }
    public string? ExportTransportMode { get; set; }
    public int? ExportPackageKap { get; set; }
    public int? ExportPackageKoli { get; set; }
    public decimal? ExportGrossWeight { get; set; }
    public decimal? ExportNetWeight { get; set; }
    public decimal? ExportFreightAmount { get; set; }

    public virtual BusinessPartner? Customer { get; set; }
    public virtual SalesOrder? SalesOrder { get; set; }
    public virtual DeliveryNote? DeliveryNote { get; set; }
    public virtual Address? BillingAddress { get; set; }
    public virtual PaymentTerm? PaymentTerm { get; set; }
    public virtual Currency? Currency { get; set; }
    /// <summary>
    /// Starts as an empty list, so lines can be added without a null check.
    /// </summary>
    public virtual ICollection<SalesInvoiceDetail> Details { get; set; } = new List<SalesInvoiceDetail>();
}

/// <summary>Satış faturası satırı. LineTotal = Quantity × UnitPrice − DiscountAmount (KDV hariç).</summary>
public class SalesInvoiceDetail : BaseEntity
{
    public int SalesInvoiceId { get; set; }
    /// <summary>
    /// LineNumber orders the lines within an invoice, and nothing here keeps it unique.
    /// </summary>
    public int LineNumber { get; set; }
    public int ProductId { get; set; }
    public int UnitId { get; set; }
    public int? SalesOrderDetailId { get; set; }
    public int? DeliveryNoteDetailId { get; set; }
    public int? PackageDefinitionId { get; set; }
    /// <summary>
    /// CaseQuantity and UnitsPerCase describe the amount in cases beside Quantity, and the class
    /// does not convert between them.
    /// </summary>
    public decimal? CaseQuantity { get; set; }
    public int? UnitsPerCase { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }
    public int? TaxId { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    /// <summary>
    /// Following the formula in the summary, 10 × 25.00 − 5.00 gives 245.00; TaxAmount is stored on
    /// its own and is not part of LineTotal.
    /// </summary>
    public decimal LineTotal { get; set; }
    public int? InventoryLotId { get; set; }
    public string? LotNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public string? Notes { get; set; }

    public virtual SalesInvoice? SalesInvoice { get; set; }
    public virtual Product? Product { get; set; }
    public virtual Unit? Unit { get; set; }
    public virtual Tax? Tax { get; set; }
    public virtual DeliveryNoteDetail? DeliveryNoteDetail { get; set; }
}
