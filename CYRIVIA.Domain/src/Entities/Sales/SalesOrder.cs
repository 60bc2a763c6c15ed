using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.Sales;

/// <summary>
/// Satış siparişi. Tutarlar satırlardan toplanır (Subtotal = Σ LineTotal, TaxAmount = Σ satır
/// KDV'si); sevk ve fatura yüzdeleri satır miktarlarından türetilir.
/// </summary>
public class SalesOrder : AuditableEntity
{
    public string OrderNumber { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    /// <summary>Satış kanalı (ör. "Toptan").</summary>
    public string? SalesChannel { get; set; }

    public int CustomerId { get; set; }
    public virtual BusinessPartner? Customer { get; set; }
    /// <summary>Siparişin verildiği şube (BusinessPartner, tip Şube).</summary>
    public int? CustomerBranchId { get; set; }
    public virtual BusinessPartner? CustomerBranch { get; set; }
    public int ShippingAddressId { get; set; }
    public virtual Address? ShippingAddress { get; set; }
    public int? WarehouseId { get; set; }

    public string? SalespersonCode { get; set; }
    public string? SalespersonName { get; set; }
    public DateTime RequestedDeliveryDate { get; set; }
    public DateTime? ConfirmedDeliveryDate { get; set; }
    public int? PaymentTermId { get; set; }
    public virtual PaymentTerm? PaymentTerm { get; set; }
    public int CurrencyId { get; set; }
    public virtual Currency? Currency { get; set; }
    public decimal ExchangeRate { get; set; } = 1m;

    public decimal Subtotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public OrderStatus Status { get; set; }

    public string? CustomerPOReference { get; set; }
    public int? CostCenterId { get; set; }
    public string? Notes { get; set; }
    /// <summary>Siparişi müşteri tarafında onaylayan kişi.</summary>
    public int? ApprovedByContactId { get; set; }
    public string? ApprovedByName { get; set; }
    public string? ApprovedByTitle { get; set; }
    public string? ApprovedByPhone { get; set; }
    public string? ApprovedByEmail { get; set; }
    /// <summary>Siparişin üretildiği teklif.</summary>
    public int? SourceQuotationId { get; set; }
    /// <summary>İstemcinin aynı siparişi iki kez göndermesini önleyen tekil anahtar.</summary>
    public string? ClientOperationKey { get; set; }

    public decimal ShippedPercentage { get; set; }
    public bool IsFullyShipped { get; set; }
    public decimal InvoicedPercentage { get; set; }
    public bool IsFullyInvoiced { get; set; }

    public virtual ICollection<SalesOrderDetail> Details { get; set; } = new List<SalesOrderDetail>();
}

/// <summary>
/// Sipariş satırı. LineTotal = miktar × birim fiyat − iskonto; LineTotalWithTax = LineTotal + KDV.
/// Discount1Pct..Discount5Pct kademeli iskontoların oranlarıdır, DiscountPercentage birleşik orandır.
/// </summary>
public class SalesOrderDetail : BaseEntity
{
    public int SalesOrderId { get; set; }
    public virtual SalesOrder SalesOrder { get; set; } = null!;
    public int LineNumber { get; set; }
    public int ProductId { get; set; }
    public virtual Product? Product { get; set; }
    public int UnitId { get; set; }
    public virtual Unit? Unit { get; set; }
    public int? WarehouseId { get; set; }
    public DateTime? RequestedDeliveryDate { get; set; }

    public decimal OrderedQuantity { get; set; }
    /// <summary>Koli adedi ve koli içi miktar; ambalaj tanımından gelir.</summary>
    public decimal? CaseQuantity { get; set; }
    public int? UnitsPerCase { get; set; }
    public int? PackageDefinitionId { get; set; }
    /// <summary>Bedelsiz (ek) miktar.</summary>
    public decimal ExtraQuantity { get; set; }
    public decimal ShippedQuantity { get; set; }
    public decimal InvoicedQuantity { get; set; }
    public bool IsFullyInvoiced { get; set; }

    public decimal UnitPrice { get; set; }
    public decimal DiscountPercentage { get; set; }
    public decimal Discount1Pct { get; set; }
    public decimal Discount2Pct { get; set; }
    public decimal Discount3Pct { get; set; }
    public decimal Discount4Pct { get; set; }
    public decimal Discount5Pct { get; set; }
    public decimal DiscountAmount { get; set; }
    /// <summary>Uygulanan iskonto kademelerinin kaydı (JSON).</summary>
    public string? DiscountDetails { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }
    public decimal LineTotalWithTax { get; set; }
}
