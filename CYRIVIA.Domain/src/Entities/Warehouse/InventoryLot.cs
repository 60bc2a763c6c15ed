/*
 * Holds one stock lot's dates and its quantity, split into available, reserved and quarantined
 * amounts, along with its quality status and cost. Each lot is linked to a warehouse, an optional
 * shelf location, a product and a unit.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.Warehouse;

/// <summary>Stok lotu (kimlik: Depo + Ürün + LotNo)</summary>
public class InventoryLot : AuditableEntity
{
    public int WarehouseId { get; set; }
    /// <summary>
    /// Null means the lot is not tied to a shelf location; the Location navigation is nullable to
    /// match.
    /// </summary>
    public int? LocationId { get; set; }
    public int ProductId { get; set; }
    public string? LotNumber { get; set; }
    public DateTime? ManufacturingDate { get; set; }
    /// <summary>
    /// RemainingShelfLifeDays counts from this value against local DateTime.Today and truncates
    /// toward zero. An expiry a day and a half ahead gives 1, one three days past gives -3, and a
    /// null here gives null.
    /// </summary>
    public DateTime? ExpiryDate { get; set; }
    public DateTime? BestBeforeDate { get; set; }
    public decimal Quantity { get; set; }
    public decimal AvailableQuantity { get; set; }
    public decimal ReservedQuantity { get; set; }
    public decimal QuarantineQuantity { get; set; }
    public int UnitId { get; set; }
    public QualityStatus QualityStatus { get; set; }
    public decimal? UnitCost { get; set; }
    public string? SourceType { get; set; }
    public int? SourceReferenceId { get; set; } // PO, Repacking, Production vb.
    public DateTime ReceivedDate { get; set; }


    public virtual Entities.MDM.Warehouse Warehouse { get; set; } = null!;
    public virtual WarehouseLocation? Location { get; set; }
    public virtual Product Product { get; set; } = null!;
    public virtual Unit Unit { get; set; } = null!;

    /// <summary>Kalan raf ömrü, gün cinsinden (ExpiryDate'e göre)</summary>
    public int? RemainingShelfLifeDays => ExpiryDate.HasValue
        ? (int)(ExpiryDate.Value - DateTime.Today).TotalDays
        : null;
}
