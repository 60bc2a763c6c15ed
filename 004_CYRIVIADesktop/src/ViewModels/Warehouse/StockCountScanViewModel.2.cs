using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Warehouse;

namespace CYRIVIA.Desktop.ViewModels.Warehouse
{
    public partial class StockCountScanViewModel : PageViewModel
    {
        /// <summary>
        /// Returns zero when no active lot matches; a null lot number matches only lots recorded
        /// without one.
        /// </summary>
        private async Task<decimal> LookupPredictedQtyAsync(int productId, string? lotNumber)
        {
            // A fresh context per scan reads current quantities.
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            return await ctx.InventoryLots
                .Where(il => il.ProductId == productId
                          && il.WarehouseId == StockCount.WarehouseId
                          && il.LotNumber == lotNumber
                          && il.IsActive)
                .SumAsync(il => il.Quantity);
        }
    }
}
