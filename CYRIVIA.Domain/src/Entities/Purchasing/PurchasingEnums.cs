/*
 * Purchasing enums for requisition status and priority, supplier quotation status, supplier
 * invoice status and invoice-order-receipt matching, all numbered from 0. The two invoice enums
 * add alias names that share existing numbers.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.Purchasing;

/// <summary>
/// Alınan satın alma talebi durumu
/// </summary>
public enum RequisitionStatus
{
    [Description("Taslak")]
    Draft = 0,
    [Description("Gönderildi")]
    Submitted = 1,
    [Description("Onaylandı")]
    Approved = 2,
    [Description("Reddedildi")]
    Rejected = 3,
    [Description("İptal")]
    Cancelled = 4,
    /// <summary>
    /// Converted, 5, is labelled as turned into an order and is numbered after Cancelled, 4.
    /// </summary>
    [Description("Siparişe Dönüştürüldü")]
    Converted = 5
}

/// <summary>
/// Satın alma talebi öncelik düzeyi
/// </summary>
public enum RequisitionPriority
{
    [Description("Düşük")]
    Low = 0,
    [Description("Normal")]
    Normal = 1,
    [Description("Yüksek")]
    High = 2,
    [Description("Acil")]
    Urgent = 3
}

/// <summary>
/// Teklif durumu
/// </summary>
public enum QuotationStatus
{
    [Description("Taslak")]
    Draft = 0,
    [Description("Alındı")]
    Received = 1,
    [Description("Değerlendirmede")]
    UnderEvaluation = 2,
    [Description("Revizyon İstendi")]
    RevisionRequested = 3,
    [Description("Revize Edildi")]
    Revised = 4,
    [Description("Seçildi")]
    Selected = 5,
    [Description("Reddedildi")]
    Rejected = 6,
    [Description("Süresi Doldu")]
    Expired = 7,
    [Description("İptal")]
    Cancelled = 8
}

/// <summary>
/// Tedarikçi faturası durumu
/// </summary>
public enum PurchaseInvoiceStatus
{
    [Description("Taslak")]
    Draft = 0,
    [Description("Beklemede")]
    Pending = 1,
    [Description("Onaylandı")]
    Approved = 2,
    [Description("Kısmi Ödendi")]
    PartiallyPaid = 3,
    [Description("Ödendi")]
    Paid = 4,
    /// <summary>
    /// Overdue 5 sits between Paid 4 and Cancelled 6, so the numeric order does not follow payment
    /// progress.
    /// </summary>
    [Description("Vadesi Geçti")]
    Overdue = 5,
    [Description("İptal Edildi")]
    Cancelled = 6,
    /// <summary>
    /// Reversed, 7, has no Description attribute, so a label lookup through that attribute finds
    /// none for it.
    /// </summary>
    Reversed = 7,
    /// <summary>Fatura onay akışındaki adlar.</summary>
    Iptal = Cancelled,
    /// <summary>
    /// Onaylandi equals Approved (2) and Iptal equals Cancelled (6), so either name parses to the
    /// same number.
    /// </summary>
    Onaylandi = Approved,
}

/// <summary>
/// Fatura-sipariş-teslim alma eşleştirme durumu
/// </summary>
public enum InvoiceMatchingStatus
{
    [Description("Eşleştirilmedi")]
    NotMatched = 0,
    [Description("Kısmen Eşleştirildi")]
    PartiallyMatched = 1,
    [Description("Tam Eşleştirildi")]
    FullyMatched = 2,
    [Description("Tutarsızlık")]
    Discrepancy = 3,
    /// <summary>Fatura onay akışındaki adlar.</summary>
    FullMatch = FullyMatched,
    /// <summary>
    /// MismatchOrWarning equals Discrepancy (3) and FullMatch equals FullyMatched (2), so only one
    /// name of each pair may appear as a switch case.
    /// </summary>
    MismatchOrWarning = Discrepancy
}
