/*
 * Sales invoice read model carrying the header, customer and delivery references, billing address,
 * amounts, payment and e-invoice state, export details and lines. Only IsOverdue is computed;
 * every amount and status text is stored as filled, so totals, texts and enums are not checked
 * against each other here.
 */
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Application.DTOs.Sales;

/// <summary>
/// Satış faturası başlığı, fatura adresi, ihracat bilgileri, e-Fatura durumu ve kalemleri.
/// </summary>
public class SalesInvoiceDto
{
    public int Id { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public DateTime DueDate { get; set; }

    public int? SalesOrderId { get; set; }
    /// <summary>
    /// Defaults to empty text even when SalesOrderId is null.
    /// </summary>
    public string SalesOrderNumber { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    public int? CustomerBranchId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string? CustomerCode { get; set; }
    public string? CustomerTaxNumber { get; set; }
    /// <summary>
    /// A single DeliveryNoteId and the DeliveryNoteIds text are both carried; nothing here keeps
    /// them consistent.
    /// </summary>
    public int? DeliveryNoteId { get; set; }
    public string? DeliveryNoteNumber { get; set; }
    public string? DeliveryNoteIds { get; set; }

    // Liste görünümü: kalem sayısı, toplam miktar, muhasebe fişi, gelen (alış tarafı) e-Fatura mı
    public int LineCount { get; set; }
    public decimal TotalQty { get; set; }
    public int? VoucherId { get; set; }
    public string? VoucherNumber { get; set; }
    public bool IsIncoming { get; set; }

    public int? BillingAddressId { get; set; }
    public string BillingAddressText { get; set; } = string.Empty;
    public string? BillingStreet { get; set; }
    public string? BillingDistrict { get; set; }
    public string? BillingCity { get; set; }
    public string? BillingPostalCode { get; set; }
    public string? BillingCountryName { get; set; }
    public string? BillingCountryCode { get; set; }

    public decimal Subtotal { get; set; }
    /// <summary>
    /// DiscountPercent and DiscountAmount are both stored; neither is derived from the other.
    /// </summary>
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }
    public string? WithholdingTaxCode { get; set; }
    public decimal? WithholdingTaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    /// <summary>
    /// TotalAmount is not computed here from Subtotal, DiscountAmount and TaxAmount.
    /// </summary>
    public decimal TotalAmount { get; set; }

    public InvoiceStatus Status { get; set; }
    public string StatusText { get; set; } = string.Empty;
    public PaymentStatus PaymentStatus { get; set; }
    public string PaymentStatusText { get; set; } = string.Empty;
    /// <summary>
    /// PaidAmount and RemainingAmount are stored separately, not derived from TotalAmount.
    /// </summary>
    public decimal PaidAmount { get; set; }
    public decimal RemainingAmount { get; set; }
    /// <summary>Ödenmemiş ve vadesi (yerel saatle) geçmiş fatura.</summary>
    public bool IsOverdue => PaymentStatus != PaymentStatus.Paid && DueDate < DateTime.Now;

    public int? CurrencyId { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1 while CurrencyId stays null and CurrencyCode empty.
    /// </summary>
    public decimal ExchangeRate { get; set; } = 1m;

    public string? ExportIncoterm { get; set; }
    public string? ExportOrigin { get; set; }
    public string? ExportPaymentMethod { get; set; }
    public int? ExportBankAccountId { get; set; }
    public int? ExportPackageKap { get; set; }
    public int? ExportPackageKoli { get; set; }
    public decimal? ExportGrossWeight { get; set; }
    public decimal? ExportNetWeight { get; set; }
    public decimal? ExportFreightAmount { get; set; }
    public string? ExportTransportMode { get; set; }

    public int? PaymentTermId { get; set; }
    public string? PaymentTermName { get; set; }
    /// <summary>
    /// Defaults to "SATIS" when nothing else is set.
    /// </summary>
    public string InvoiceTypeCode { get; set; } = "SATIS";
    public int EInvoiceScenario { get; set; }
    public DateTime? DispatchDate { get; set; }
    public string? DispatchNumber { get; set; }
    public string? Notes { get; set; }

    /// <summary>
    /// All three e-invoice fields are nullable and stay empty until filled.
    /// </summary>
    public string? EInvoiceUUID { get; set; }
    public DateTime? EInvoiceSentDate { get; set; }
    public string? EInvoiceStatus { get; set; }

    public DateTime CreatedDate { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public DateTime? ModifiedDate { get; set; }
    public string? ModifiedBy { get; set; }

    /// <summary>
    /// Starts as an empty list, never null unless set so.
    /// </summary>
    public List<SalesInvoiceDetailDto> Details { get; set; } = new();
}
