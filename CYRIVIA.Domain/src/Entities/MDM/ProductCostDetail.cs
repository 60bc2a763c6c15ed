using System.ComponentModel.DataAnnotations;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// One cost line under a ProductCost; TotalAmount is stored, not computed from Quantity × UnitPrice
/// in this class.
/// </summary>
public class ProductCostDetail : AuditableEntity
{
    /// <summary>Bagli maliyet kaydi referansi</summary>
    public int ProductCostId { get; set; }

    /// <summary>Navigation: ebeveyn maliyet kaydi</summary>
    public ProductCost? ProductCost { get; set; }

    /// <summary>Maliyet kalemi adi</summary>
    [Required]
    [MaxLength(100)]
    public string CostItemName { get; set; } = string.Empty;

    /// <summary>Maliyet kategorisi: Hammadde / Iscilik / vb.</summary>
    public CostCategory Category { get; set; }

    /// <summary>Miktar</summary>
    public decimal Quantity { get; set; }

    /// <summary>Birim fiyat</summary>
    public decimal UnitPrice { get; set; }

    /// <summary>Toplam tutar (Miktar x BirimFiyat)</summary>
    public decimal TotalAmount { get; set; }

    /// <summary>Malzeme referansi (opsiyonel)</summary>
    public int? MaterialId { get; set; }

    /// <summary>Is merkezi referansi (opsiyonel)</summary>
    public int? WorkCenterId { get; set; }

    /// <summary>Ekipman referansi (opsiyonel)</summary>
    public int? EquipmentId { get; set; }

    /// <summary>Aciklama</summary>
    [MaxLength(200)]
    public string? Notes { get; set; }
}
