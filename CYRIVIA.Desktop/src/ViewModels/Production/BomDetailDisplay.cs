/*
 * Wraps a BOM detail row for display, showing component fields with "-" when the product or unit
 * is missing, plus lot, warehouse and consumption values set from outside.
 */
using CYRIVIA.Domain.Entities.Production;

namespace CYRIVIA.Desktop.ViewModels.Production;

public class BomDetailDisplay
{
    /// <summary>
    /// Must be assigned before any derived property is read, since those dereference it.
    /// </summary>
    public BOMDetail Detail { get; set; } = null!;
    public decimal CalculatedQuantity { get; set; }

    // Ürün Bilgileri
    public string ProductCode => Detail.ComponentProduct?.ProductCode ?? "-";
    public string ProductName => Detail.ComponentProduct?.ProductName ?? "-";
    /// <summary>
    /// A missing product yields "-", so the semi-finished check is false.
    /// </summary>
    public string ProductType => Detail.ComponentProduct?.ProductType ?? "-";
    public string UnitCode => Detail.Unit?.UnitCode ?? "-";
    public decimal OriginalQuantity => Detail.Quantity;
    public decimal ScrapPercentage => Detail.ScrapPercentage;

    // Derived State
    public bool IsYariMamul => ProductType == "YariMamul";

    // Lot/Depo Bilgileri
    public string? LotNumber { get; set; }        // Lot numarası
    public string? WarehouseName { get; set; }    // Depo adı
    /// <summary>
    /// Only positive values count as consumed.
    /// </summary>
    public decimal ConsumedQuantity { get; set; } // Tüketilen miktar

    // Tüketim durumu
    public bool IsConsumed => ConsumedQuantity > 0;
}
