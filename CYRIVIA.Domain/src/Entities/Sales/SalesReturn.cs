/*
 * Holds a sales return and its lines. The header may point to the order and the invoice it relates
 * to, and each SalesReturnDetail gives a product, quantity, price and optional lot.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.Sales;

/// <summary>
/// Satış iadesi belgesi: müşteri, bağlı sipariş/fatura, tarih, tutar ve muhasebe durumu.
/// </summary>
public class SalesReturn : BaseEntity
{
    public string ReturnNumber { get; set; } = string.Empty;
    /// <summary>
    /// ReturnDate and Status have no default, so unset values are DateTime.MinValue and the enum's
    /// zero value.
    /// </summary>
    public DateTime ReturnDate { get; set; }
    public int CustomerId { get; set; }
    public virtual BusinessPartner? Customer { get; set; }
    public int? SalesOrderId { get; set; }
    public int? SalesInvoiceId { get; set; }
    public int? CurrencyId { get; set; }
    public ReturnStatus Status { get; set; }
    /// <summary>
    /// TotalAmount is stored as given and is not summed from Details.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public bool IsAccounted { get; set; }
    public string? Notes { get; set; }
    public virtual ICollection<SalesReturnDetail> Details { get; set; } = new List<SalesReturnDetail>();
}

/// <summary>
/// Satış iadesi satırı.
/// </summary>
public class SalesReturnDetail : BaseEntity
{
    public int SalesReturnId { get; set; }
    public virtual SalesReturn? SalesReturn { get; set; }
    public int ProductId { get; set; }
    public virtual Product? Product { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// LineTotal is stored as given, and nothing here multiplies Quantity by UnitPrice.
    /// </summary>
    public decimal LineTotal { get; set; }
    /// <summary>İadenin girdiği stok lotu (varsa).</summary>
    public int? InventoryLotId { get; set; }
}
