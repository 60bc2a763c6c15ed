/*
 * Declares asynchronous queries over a warehouse map: the whole map, the lots in one cell, the
 * cells holding a product, and the empty cells.
 */
namespace CYRIVIA.Application.Interfaces.Warehouse
{
/// <summary>
/// Depo haritası ve raf/hücre sorgulama hizmeti.
/// </summary>
public interface IWarehouseMapService
{
/// <summary>
/// The nullable result means callers must handle a warehouse with no map.
/// </summary>
global::System.Threading.Tasks.Task<WarehouseMapInfo?> GetMapAsync(int warehouseId, global::System.Threading.CancellationToken ct = default);
global::System.Threading.Tasks.Task<global::System.Collections.Generic.List<MapCellLotInfo>> GetCellLotsAsync(int locationId, global::System.Threading.CancellationToken ct = default);
/// <summary>
/// A set is returned, so each matching cell id appears once.
/// </summary>
global::System.Threading.Tasks.Task<global::System.Collections.Generic.HashSet<int>> FindProductCellIdsAsync(int warehouseId, int productId, global::System.Threading.CancellationToken ct = default);
global::System.Threading.Tasks.Task<global::System.Collections.Generic.List<MapCellInfo>> GetEmptyCellsAsync(int warehouseId, int? floor, global::System.Threading.CancellationToken ct = default);
}
}
