using System;
using System.Collections.Generic;
using System.Linq;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Sevkiyat Faturası Önizlemesi — kullanıcı onaylamadan hiçbir akış
/// (stok, e-Fatura/e-Arşiv, muhasebe) tetiklenmemiş olur.
/// </summary>
public class BulkInvoicePreview
{
    public List<BulkInvoiceCustomerGroup> Groups { get; set; } = new();
    public List<string> SkippedNotes { get; set; } = new();
    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// Sums the estimated totals of the groups, so it is as approximate as they are; with no groups
    /// it is 0.
    /// </summary>
    public decimal TotalAmount => Groups.Sum(g => g.EstimatedTotal);
}

/// <summary>Tek bir müşteri için gruplanan, henüz faturaya çevrilmemiş irsaliyeler.</summary>
public class BulkInvoiceCustomerGroup
{
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    /// <summary>
    /// Kept in step with DeliveryNoteNumbers by position; nothing here enforces equal length.
    /// </summary>
    public List<int> DeliveryNoteIds { get; set; } = new();
    public List<string> DeliveryNoteNumbers { get; set; } = new();
    public int LineCount { get; set; }
    public decimal EstimatedNet { get; set; }
    public decimal EstimatedTax { get; set; }
    public decimal EstimatedTotal { get; set; }
}

/// <summary>Toplu faturalama işlemi sonucu — müşteri başına bir satır.</summary>
public class BulkInvoiceResult
{
    public List<BulkInvoiceCustomerResult> CustomerResults { get; set; } = new();
    public List<string> SkippedNotes { get; set; } = new();
    public List<string> Warnings { get; set; } = new();

    public int SuccessCount => CustomerResults.Count(r => r.InvoiceId.HasValue);
    /// <summary>
    /// Any customer with no InvoiceId counts as failed; unlike the order result there is no
    /// exception for marker rows.
    /// </summary>
    public int FailedCount => CustomerResults.Count(r => !r.InvoiceId.HasValue);

    /// <summary>
    /// Dolu ise işlem engellendi — hiçbir şey oluşturulmadı, kullanıcı eylemi gerekli.
    /// </summary>
    public string? BlockedReason { get; set; }
    /// <summary>
    /// Blocked means BlockedReason is non-empty; an empty string is treated like null.
    /// </summary>
    public bool IsBlocked => !string.IsNullOrEmpty(BlockedReason);
}

/// <summary>Tek bir müşteri için fatura oluşturma sonucu.</summary>
public class BulkInvoiceCustomerResult
{
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public int? InvoiceId { get; set; }
    public string? InvoiceNumber { get; set; }
    public decimal InvoiceTotal { get; set; }
    public int DeliveryNoteCount { get; set; }
    public string? Message { get; set; }
}
