/*
 * Logs a quantity of one inventory lot moved onto a shelf location; a null FromLocationId means no
 * source shelf was recorded.
 */
namespace CYRIVIA.Domain.Entities.Warehouse;

/// <summary>
/// Lot bazlı raf hareketleri.
/// </summary>
public class LocationMovement
{
    public int Id { get; set; }
    public int InventoryLotId { get; set; }
    public int ProductId { get; set; }
    public int? FromLocationId { get; set; }
    public int ToLocationId { get; set; }
    public decimal Quantity { get; set; }
    public string? MovedBy { get; set; }
    /// <summary>Hareketin kaynağı</summary>
    public string? Source { get; set; }
    public DateTime CreatedAt { get; set; }
}
