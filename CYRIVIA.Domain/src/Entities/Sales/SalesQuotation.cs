/*
 * Stores a sales quote and its lines. The header carries the customer, validity, currency, totals,
 * status and the ids of the delivery note or invoice the quote was turned into, and it owns its
 * SalesQuotationDetail lines through Details. Amounts are plain stored values that nothing here
 * computes or checks.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.Sales;

/// <summary>
/// Satış teklifi: müşteri/şube, geçerlilik, ödeme koşulu, tutarlar ve durum. Kabul edilen teklif
/// irsaliyeye dönüştürülebilir (ConvertedToDeliveryNoteId).
/// </summary>
public class SalesQuotation : BaseEntity
{
    /// <summary>
    /// Unlike DispatchList and SalesInvoice, this class derives from BaseEntity rather than
    /// AuditableEntity.
    /// </summary>
    public string QuotationNumber { get; set; } = string.Empty;
    /// <summary>
    /// QuotationDate and Status have no default, so an unset quote holds DateTime.MinValue and the
    /// enum's zero value.
    /// </summary>
    public DateTime QuotationDate { get; set; }
    public DateTime? ValidUntil { get; set; }
    public int CustomerId { get; set; }
    public virtual BusinessPartner? Customer { get; set; }
    public int? CustomerBranchId { get; set; }
    public string? ContactPerson { get; set; }
    public string? CustomerReference { get; set; }
    public int? PaymentTermId { get; set; }
    public int? CurrencyId { get; set; }
    public QuotationStatus Status { get; set; }
    public decimal Subtotal { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public DateTime? AcceptedDate { get; set; }
    /// <summary>
    /// Both conversion ids are plain ints with no navigation, and they stay null until a conversion
    /// is recorded.
    /// </summary>
    public int? ConvertedToDeliveryNoteId { get; set; }
    public int? ConvertedToInvoiceId { get; set; }
    public string? Notes { get; set; }
    public virtual ICollection<SalesQuotationDetail> Details { get; set; } = new List<SalesQuotationDetail>();
}

/// <summary>
/// Satış teklifi satırı: ürün, birim, miktar (koli bilgisiyle), fiyat, iskonto ve vergi.
/// </summary>
public class SalesQuotationDetail : BaseEntity
{
    public int SalesQuotationId { get; set; }
    public virtual SalesQuotation? SalesQuotation { get; set; }
    public int LineNumber { get; set; }
    public int ProductId { get; set; }
    public virtual Product? Product { get; set; }
    public int UnitId { get; set; }
    public virtual Unit? Unit { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// ExtraQuantity is held apart from Quantity, and the class never adds the two together.
    /// </summary>
    public decimal ExtraQuantity { get; set; }
    public int? PackageDefinitionId { get; set; }
    public decimal? CaseQuantity { get; set; }
    public int? UnitsPerCase { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    /// <summary>
    /// LineTotal is stored as given and is not derived from the fields above.
    /// </summary>
    public decimal LineTotal { get; set; }
    public string? Notes { get; set; }
}
