/*
 * Filter, payment, lot allocation and invoice line shapes for the sales area. The two list filters
 * share the same paging and sorting defaults (page 1, 50 rows, descending by a date column) and
 * otherwise use nullable fields, so an unset criterion stays distinct from false or zero. The lot
 * and invoice line classes store quantities and amounts as given and add read-only properties that
 * derive expiry flags, sufficiency and a tax-inclusive total from those stored values.
 */
namespace CYRIVIA.Application.DTOs.Sales;

/// <summary>
/// Fatura filtre parametreleri
/// </summary>
public class InvoiceFilterDto
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int? CustomerId { get; set; }
    public int? CustomerBranchId { get; set; }
    public string? CustomerSearchText { get; set; }
    public string? InvoiceNumber { get; set; }
    public string? InvoiceTypeCode { get; set; } // Satış, İade
    /// <summary>
    /// Kept separate from InvoiceTypeCode so a caller can include one type and exclude another;
    /// both may be set at once, and this type does not stop them from naming the same code.
    /// </summary>
    public string? ExcludeInvoiceTypeCode { get; set; } // Liste dışında tutulacak fatura tipi
    public Domain.Enums.InvoiceStatus? Status { get; set; }
    public Domain.Enums.PaymentStatus? PaymentStatus { get; set; }
    public int? SalesOrderId { get; set; }
    public string? SalesOrderNumber { get; set; }
    public int? DeliveryNoteId { get; set; }
    public bool? IsOverdue { get; set; } // Vadesi geçmiş
    public bool? IsPaid { get; set; }
    public decimal? MinAmount { get; set; }
    public decimal? MaxAmount { get; set; }

    // Sayfalama
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 50;
    /// <summary>
    /// The sort column is a free string that is not checked here; together with SortDescending the
    /// default sorts by invoice date, newest first.
    /// </summary>
    public string SortBy { get; set; } = "InvoiceDate";
    public bool SortDescending { get; set; } = true;
}

/// <summary>
/// Fatura ödeme DTO (Response)
/// </summary>
public class InvoicePaymentDto
{
    public int InvoiceId { get; set; }
    public string? InvoiceNumber { get; set; }
    /// <summary>
    /// DateTime.Now is read when the object is constructed, so an unset payment date holds the
    /// local time of construction, not of saving.
    /// </summary>
    public DateTime PaymentDate { get; set; } = DateTime.Now;
    public decimal PaymentAmount { get; set; }
    public int PaymentMethodId { get; set; }
    public string? PaymentMethodName { get; set; }
    public int? BankAccountId { get; set; }
    public string? BankAccountName { get; set; }
    public string? PaymentReference { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Fatura ödeme oluştur DTO (Request). <see cref="PaymentDate"/> payload'dan okunur.
/// </summary>
public class CreateInvoicePaymentDto
{
    public int InvoiceId { get; set; }
    /// <summary>
    /// If the request body omits this field, a deserializer that keeps initializer values leaves it
    /// at the local DateTime.Now taken at construction.
    /// </summary>
    public DateTime PaymentDate { get; set; } = DateTime.Now;
    public decimal PaymentAmount { get; set; }
    public int PaymentMethodId { get; set; }
    public int? BankAccountId { get; set; }
    public string? PaymentReference { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Lot tahsis DTO (FIFO/FEFO için)
/// </summary>
public class LotAllocationDto
{
    public int InventoryLotId { get; set; }
    public string? LotNumber { get; set; }
    public int ProductId { get; set; }
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }
    public int WarehouseId { get; set; }
    public string? WarehouseName { get; set; }
    public int? WarehouseLocationId { get; set; }
    public string? WarehouseLocationCode { get; set; }
    public DateTime ProductionDate { get; set; }
    public DateTime ExpiryDate { get; set; }
    public int DaysUntilExpiry { get; set; }
    public decimal AvailableQuantity { get; set; }
    public decimal AllocatedQuantity { get; set; }
    public decimal ReservedQuantity { get; set; }
    /// <summary>
    /// This value is stored, not computed, so the formula in the trailing note is not enforced.
    /// Whoever fills this DTO must keep it in step with the three quantities it comes from, because
    /// HasSufficientQuantity reads only this field.
    /// </summary>
    public decimal ActualAvailable { get; set; } // AvailableQuantity - AllocatedQuantity - ReservedQuantity
    public string? QualityStatus { get; set; }
    public decimal QuantityToAllocate { get; set; } // Bu lottan tahsis edilecek miktar

    // Computed properties
    public bool IsExpiringSoon => DaysUntilExpiry <= 30;
    /// <summary>
    /// Expired lots also count as expiring soon, since any negative day count is also &lt;= 30. At
    /// 0 days a lot is expiring soon but not yet expired.
    /// </summary>
    public bool IsExpired => DaysUntilExpiry < 0;
    /// <summary>
    /// The comparison is inclusive: 40 available against 40 to allocate is sufficient, while 39.5
    /// against 40 is not.
    /// </summary>
    public bool HasSufficientQuantity => ActualAvailable >= QuantityToAllocate;
}

/// <summary>
/// Lot seçim filtreleme DTO'su
/// </summary>
public class LotSelectionFilterDto
{
    public int ProductId { get; set; }
    public int WarehouseId { get; set; }
    public decimal RequiredQuantity { get; set; }
    /// <summary>
    /// Both exclusion flags start true, so a caller that wants expired or quarantined lots included
    /// must set them to false explicitly.
    /// </summary>
    public bool ExcludeExpired { get; set; } = true;
    public bool ExcludeQuarantined { get; set; } = true;
    public DateTime? MinExpiryDate { get; set; }
    public Domain.Enums.LotSelectionStrategy Strategy { get; set; }
    public int? ExcludeSalesOrderId { get; set; } // Bu siparişe bağlı lotları hariç tut
}

/// <summary>
/// Sipariş filtre parametreleri
/// </summary>
public class OrderFilterDto
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int? CustomerId { get; set; }
    /// <summary>Unvan/ticari ad veya cari kodu ile arama metni.</summary>
    public string? CustomerSearchText { get; set; }
    public string? OrderNumber { get; set; }
    public Domain.Enums.OrderStatus? Status { get; set; }
    public string? SalespersonCode { get; set; }
    /// <summary>
    /// Nullable bools give three states: null leaves the criterion unset, while true and false each
    /// select one side.
    /// </summary>
    public bool? IsFullyShipped { get; set; }
    public bool? IsFullyInvoiced { get; set; }
    public int? ProductId { get; set; }
    public int? WarehouseId { get; set; }

    // Sayfalama
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 50;
    public string SortBy { get; set; } = "OrderDate";
    public bool SortDescending { get; set; } = true;
}

/// <summary>
/// Satış faturası detay DTO'su
/// </summary>
public class SalesInvoiceDetailDto
{
    public int Id { get; set; }
    public int SalesInvoiceId { get; set; }
    public int LineNumber { get; set; }

    // Ilişkiler
    public int? SalesOrderDetailId { get; set; }
    public int? DeliveryNoteDetailId { get; set; }

    // Ürün bilgileri (denormalized)
    public int ProductId { get; set; }
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }
    public string? ProductDescription { get; set; }
    public string? Gtin { get; set; }

    // GTİP kodu (ürün master'ından denormalize edilir)
    public string? GtipCode { get; set; }

    // Miktar ve birim
    public decimal Quantity { get; set; }
    public int UnitId { get; set; }
    public string? UnitCode { get; set; }
    public string? UnitName { get; set; }
    public decimal? CaseQuantity { get; set; }
    public int? UnitsPerCase { get; set; }

    // Koli/ambalaj tanımı
    public int? PackageDefinitionId { get; set; }

    // Fiyat ve indirim
    public decimal UnitPrice { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }

    // KDV
    public int TaxId { get; set; }
    public string? TaxName { get; set; }
    /// <summary>
    /// Rate and amount are both stored, and nothing here recomputes TaxAmount from TaxRate, so the
    /// two can disagree if they are set independently.
    /// </summary>
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }

    // Toplamlar
    public decimal LineTotal { get; set; } // (Quantity * UnitPrice) - DiscountAmount
    /// <summary>
    /// Adds the stored tax to the stored net line total, e.g. LineTotal 100 and TaxAmount 20 give
    /// 120; the formula in LineTotal's note is not applied here.
    /// </summary>
    public decimal LineTotalWithTax => LineTotal + TaxAmount;

    // Notlar
    public string? Notes { get; set; }

    // Lot bilgileri
    public int? InventoryLotId { get; set; }
    public string? LotNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
}
