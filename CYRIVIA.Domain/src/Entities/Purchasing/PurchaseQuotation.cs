using CYRIVIA.Domain.Entities.MDM;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.Purchasing;

/// <summary>
/// Alım Teklifi (Satın Alma Teklifi)
/// Tedarikçiden gelen fiyat teklifi
/// </summary>
public class PurchaseQuotation : AuditableEntity
{
    /// <summary>
    /// RequisitionId is required, so every quotation belongs to a purchase requisition.
    /// </summary>
    public int RequisitionId { get; set; }
    /// <summary>
    /// Null for a quotation entered through a link with no registered supplier; the Company* and
    /// Contact* fields then identify who made the offer.
    /// </summary>
    public int? SupplierId { get; set; }

    // ── Sessiz Teklif (Gizli Anket) Alanları ──
    // Kayıtlı tedarikçi olmadan, manuel teklif sahibi bilgisi.
    // SupplierId doluysa kayıtlı tedarikçi tercih edilir.
    public string? CompanyName { get; set; }
    public string? CompanyTaxNumber { get; set; }  // Vergi No (opsiyonel)
    public string? ContactName { get; set; }
    public string? ContactPhone { get; set; }
    public string? ContactEmail { get; set; }

    // Sessiz teklif linki ile girildiyse ilgili link (Silme iadesi / dedupe için)
    public int? QuoteRequestLinkId { get; set; }
    public string QuotationNumber { get; set; }
    public DateTime QuotationDate { get; set; }
    public QuotationStatus Status { get; set; }
    public DateTime? ValidUntil { get; set; }
    public int? DeliveryDays { get; set; }
    public string? PaymentTerms { get; set; }
    public string? DeliveryTerms { get; set; }
    public int? CurrencyId { get; set; }

    // İskonto
    public decimal? DiscountPercent { get; set; }
    public decimal? DiscountAmount { get; set; }

    // Təkliflərdən ölps / Calculated
    public decimal TotalAmount { get; set; }
    public decimal VatAmount { get; set; }
    public decimal GrandTotal { get; set; }

    // Seçim Bilgisi
    public bool IsSelected { get; set; }
    public DateTime? SelectionDate { get; set; }
    public string? SelectionReason { get; set; }
    public int? SelectedByUserId { get; set; }

    // Puanlama (Scoring)
    public int? EvaluationScore { get; set; }        // 0-100
    public string? EvaluationNotes { get; set; }
    public int? EvaluatedByUserId { get; set; }
    public DateTime? EvaluatedAt { get; set; }

    // Revizyon (Revision)
    public int RevisionNumber { get; set; }           // 0=original, 1+=revised

    // Puanlama + Değerlendirme
    public short? RequesterRating { get; set; }
    public string? RequesterNote { get; set; }
    public DateTime? RatedAt { get; set; }
    public int? RatedById { get; set; }

    public string? Notes { get; set; }

    // Navigation
    public virtual PurchaseRequisition Requisition { get; set; }
    public virtual BusinessPartner? Supplier { get; set; }
    public virtual Currency? Currency { get; set; }

    // Görünüm için tedarikçi/firma adı (UI'da tekrar etmesin diye)
    [NotMapped]
    public string DisplayCompany => Supplier?.CompanyName ?? CompanyName ?? "(firma belirtilmedi)";
    public virtual ICollection<PurchaseQuotationItem> Items { get; set; } = new List<PurchaseQuotationItem>();
}

public class PurchaseQuotationItem : BaseEntity
{
    public int QuotationId { get; set; }
    /// <summary>
    /// Null when the item was quoted outside the requisition lines, for example as a free-text
    /// ItemName.
    /// </summary>
    public int? RequisitionDetailId { get; set; }
    public int? ProductId { get; set; }
    public string? ItemName { get; set; }
    public decimal Quantity { get; set; }
    public int UnitId { get; set; }
    public decimal UnitPrice { get; set; }
    public int? DeliveryDays { get; set; }
    public string? Brand { get; set; }
    public string? Model { get; set; }
    public decimal LineTotal { get; set; }
    // Fiyat teklifi kalemi KDV'ye tabidir (teklif toplami DB'de KDV dahil tutuluyor)
    public decimal VatRate { get; set; } = 20m;
    public string? Notes { get; set; }

    // Navigation
    public virtual PurchaseQuotation Quotation { get; set; }
    public virtual PurchaseRequisitionDetail? RequisitionDetail { get; set; }
    public virtual Product? Product { get; set; }
    public virtual Unit Unit { get; set; }
}

// ──────────────────────────────────────────────────────────────────
// Teklif Sürüm Geçmişi (Quotation Revision History)
//
// Tedarikçi revize teklif girdiğinde önceki değerler otomatik olarak
// bu tabloya kaydedilir. PurchaseQuotation satırı üzerine yazılır,
// ama eski değerler görünür kalır → SAP / Coupa seviyesinde takip.
// ──────────────────────────────────────────────────────────────────
public class PurchaseQuotationRevision : BaseEntity
{
    /// <summary>
    /// Stores the quotation's values from before a revision; the live PurchaseQuotation row is
    /// overwritten.
    /// </summary>
    public int QuotationId { get; set; }
    public int RevisionNumber { get; set; }            // 1, 2, 3...

    // Önceki değerler (revize edilmeden önceki snapshot)
    public decimal PreviousTotalAmount { get; set; }
    public decimal PreviousVatAmount { get; set; }
    public decimal PreviousGrandTotal { get; set; }
    public int? PreviousCurrencyId { get; set; }
    public int? PreviousDeliveryDays { get; set; }
    public string? PreviousPaymentTerms { get; set; }
    public string? PreviousDeliveryTerms { get; set; }
    public string? PreviousNotes { get; set; }
    public decimal? PreviousDiscountPercent { get; set; }
    public decimal? PreviousDiscountAmount { get; set; }
    /// <summary>
    /// Holds the item lines as JSON text, so they are not linked to PurchaseQuotationItem rows and
    /// are not checked for schema.
    /// </summary>
    public string? PreviousItemsJson { get; set; }     // JSON array of {itemName, qty, unitPrice, lineTotal,...}

    // Talep bilgisi
    public int? RequestedById { get; set; }            // Alıcı ID
    public DateTime RequestedAt { get; set; }          // Talep tarihi
    public string? RevisionRequestNote { get; set; }   // Alıcının revize sebebi

    // Revize teklif giriş kaydı
    public DateTime? RevisedAt { get; set; }           // Tedarikçi kaydı
    /// <summary>
    /// Free text; AppliedPercentage and AppliedDiscountAmount apply only to the automatic methods
    /// and stay null for a manual revision.
    /// </summary>
    public string? RevisionMethod { get; set; }        // "SupplierManual", "AutoPercent", "AutoDiscount"
    public decimal? AppliedPercentage { get; set; }    // Otomatik modda uygulanan %
    public decimal? AppliedDiscountAmount { get; set; } // Otomatik modda uygulanan sabit TL

    // Tedarikçi notu (revize sebebi)
    public string? SupplierRevisionNote { get; set; }

    // Navigation
    public virtual PurchaseQuotation Quotation { get; set; }
}
