using MdmWarehouse = CYRIVIA.Domain.Entities.MDM.Warehouse;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>Depo ComboBox'ı için stok bilgisi gösteren item</summary>
public class WarehouseStockItem
{
    public MdmWarehouse Warehouse { get; set; } = null!;
    public int LotCount { get; set; }
    /// <summary>
    /// A zero or negative LotCount counts as no stock; this flag reads LotCount on every access and
    /// is never stored.
    /// </summary>
    public bool HasStock => LotCount > 0;
}
