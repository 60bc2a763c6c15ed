/*
 * Records one stock movement for a product in a warehouse, with an optional lot, source document
 * reference and cost; the sign of Quantity tells a receipt from an issue.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.Warehouse;

/// <summary>Stok hareketi (Pozitif=giriş, Negatif=çıkış)</summary>
public class InventoryTransaction : BaseEntity
{
    /// <summary>
    /// Defaults to the UTC time at object creation, so a row saved without setting it carries its
    /// construction time.
    /// </summary>
    public DateTime TransactionDate { get; set; } = DateTime.UtcNow;
    public InventoryTransactionType TransactionType { get; set; }
    public int WarehouseId { get; set; }
    public int ProductId { get; set; }
    public string? LotNumber { get; set; }
    public decimal Quantity { get; set; }
    public int UnitId { get; set; }
    public string? ReferenceType { get; set; }
    public int? ReferenceId { get; set; }
    public int TransactedBy { get; set; }
    public decimal? UnitCost { get; set; }
    public decimal? TotalCost { get; set; }
    public bool IsAccounted { get; set; }


    public virtual Entities.MDM.Warehouse Warehouse { get; set; } = null!;
    public virtual Product Product { get; set; } = null!;
    public virtual Unit Unit { get; set; } = null!;
}
