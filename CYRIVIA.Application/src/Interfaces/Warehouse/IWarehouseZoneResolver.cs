namespace CYRIVIA.Application.Interfaces.Warehouse
{
/// <summary>
/// Depo içindeki bir bölgeden (Zone) varsayılan raf/lokasyon ID'sini (LocationId) çözümleyen hizmet.
/// </summary>
public interface IWarehouseZoneResolver
{
        /// <summary>
        /// İlgili bölge için varsayılan depo içi konumu (Raf/Lokasyon) belirler ve ID'sini döndürür.
        /// <param name="warehouseId">Depo kimliği.</param>
        /// <param name="zone">Bölge.</param>
        /// <param name="floor">Opsiyonel kat bilgisi.</param>
        /// <param name="ct">İptal belirteci.</param>
        /// </summary>
        global::System.Threading.Tasks.Task<int?> ResolveDefaultLocationIdAsync(int warehouseId, string zone, int? floor = null, global::System.Threading.CancellationToken ct = default);
}
}
