using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// Ürünlerin satın alma fiyat geçmişi.
/// Faturadan otomatik güncellenir (B5: otomatik fiyat yansıtma).
/// </summary>
public class ProductPurchasePriceHistory : BaseEntity
{
    /// <summary>
    /// One row per purchase price change.
    /// </summary>
    public int ProductId { get; set; }
    /// <summary>
    /// Navigation for ProductId.
    /// </summary>
    public virtual Product? Product { get; set; }

    /// <summary>
    /// Tedarikçi (SSM'den geliyorsa).
    /// </summary>
    public int? SupplierId { get; set; }

    /// <summary>
    /// Eski fiyat (null ise ilk alım).
    /// </summary>
    public decimal? OldPrice { get; set; }

    /// <summary>
    /// Yeni alım fiyatı.
    /// </summary>
    public decimal NewPrice { get; set; }

    /// <summary>
    /// Null means no currency is recorded.
    /// </summary>
    public int? CurrencyId { get; set; }

    /// <summary>
    /// InvoiceNumber and InvoiceDate identify the invoice the price came from.
    /// </summary>
    [MaxLength(50)]
    public string? InvoiceNumber { get; set; }

    /// <summary>
    /// The invoice date, which may be null.
    /// </summary>
    public DateTime? InvoiceDate { get; set; }
}
