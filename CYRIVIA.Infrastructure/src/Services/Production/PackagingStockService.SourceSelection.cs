/*
 * Chooses where packaging draws its source product from and explains, in a user-facing Turkish
 * message, why source stock falls short. AutoSelectWarehouseForProductAsync walks candidate
 * warehouses in a fixed order and returns the first one holding approved stock.
 * GetApprovedLotsInConsumptionOrderAsync lists one warehouse's approved lots in the order they
 * should be consumed. EnsurePackagingSourceUnitCoveredAsync compares the selected warehouse's
 * quantity with approved and pending totals across all warehouses, then picks one message.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Infrastructure.Services.Production;

public partial class PackagingStockService : IPackagingStockService
{
    // Kaynak ürünün onaylı stoğu bulunan ilk uygun depo (önce sanal depolar, sonra depo koduna göre);
    // hiçbirinde yoksa ilk aday depo, aday yoksa 0.
    public async Task<int> AutoSelectWarehouseForProductAsync(CyriviaDbContext ctx, int sourceProductId, System.Threading.CancellationToken ct)
    {
        // Virtual warehouses sort first because true orders before false; ties are broken by
        // WarehouseCode. The scan below relies on this order.
        var candidateIds = await ctx.Warehouses.AsNoTracking()
            .Where(w => w.IsActive && (w.IsVirtual || w.WarehouseType == WarehouseType.Production || w.WarehouseType == WarehouseType.SemiFinished))
            .OrderByDescending(w => w.IsVirtual)
            .ThenBy(w => w.WarehouseCode)
            .Select(w => w.Id)
            .ToListAsync(ct);

        foreach (var whId in candidateIds)
        {
            // One existence query runs per candidate, in order, so the first warehouse with a
            // positive, quality-passed lot wins even if a later one holds more.
            if (await ctx.InventoryLots.AsNoTracking()
                .AnyAsync(l => l.ProductId == sourceProductId
                    && l.WarehouseId == whId
                    && l.AvailableQuantity > 0
                    && l.QualityStatus == QualityStatus.Passed, ct))
            {
                return whId;
            }
        }

        // Falls back to the first candidate even when it holds no stock; 0 means there were no
        // active virtual, production or semi-finished warehouses.
        return candidateIds.Count > 0 ? candidateIds[0] : 0;
    }

    // Depodaki onaylı partiler tüketim sırasıyla: strateji FIFO ise giriş tarihine,
    // değilse son kullanma tarihine göre.
    private async Task<List<InventoryLot>> GetApprovedLotsInConsumptionOrderAsync(CyriviaDbContext ctx, int productId, int warehouseId, bool stratejiyeUy, System.Threading.CancellationToken ct)
    {
        // The query keeps change tracking, unlike the others here, so the returned lots are
        // tracked by ctx.
        var query = ctx.InventoryLots
            .Where(l => l.ProductId == productId
                && l.WarehouseId == warehouseId
                && l.AvailableQuantity > 0
                && l.QualityStatus == QualityStatus.Passed);

        // The FIFO order by received date applies only when stratejiyeUy is true and the global
        // setting is FIFO; every other case falls back to earliest expiry. Manufacturing date and
        // then Id break ties.
        var ordered = stratejiyeUy && LotStrategySettings.ConsumptionStrategy == LotSelectionStrategy.FIFO
            ? query.OrderBy(l => l.ReceivedDate).ThenBy(l => l.ManufacturingDate).ThenBy(l => l.Id)
            : query.OrderBy(l => l.ExpiryDate).ThenBy(l => l.ManufacturingDate).ThenBy(l => l.Id);

        return await ordered.ToListAsync(ct);
    }

    // Kaynak (yarımamul) stoğu yetersizken kullanıcıya gösterilecek açıklama.
    public static async Task<string> EnsurePackagingSourceUnitCoveredAsync(CyriviaDbContext ctx, PackagingOrder order, int warehouseId, string srcUnitCode, decimal availableHere, decimal requiredQty, List<ProductUnitConversion> srcPucs, List<Unit> allUnits, System.Threading.CancellationToken ct)
    {
        var productName = order.SourceProduct?.ProductName ?? "Kaynak ürün";

        // Not filtered by warehouse, so every total below spans all warehouses.
        var lots = await ctx.InventoryLots.AsNoTracking()
            .Where(l => l.ProductId == order.SourceProductId && l.AvailableQuantity > 0)
            .Select(l => new { l.UnitId, l.AvailableQuantity, l.QualityStatus })
            .ToListAsync(ct);

        var approvedTotal = lots.Where(l => l.QualityStatus == QualityStatus.Passed).Sum(l => Warehouse.StockQuantityHelper.ElimizdekiDegerBirim(l.UnitId, l.AvailableQuantity, srcPucs, allUnits, order.SourceUnitId));
        var pendingTotal = lots.Where(l => l.QualityStatus == QualityStatus.Pending).Sum(l => Warehouse.StockQuantityHelper.ElimizdekiDegerBirim(l.UnitId, l.AvailableQuantity, srcPucs, allUnits, order.SourceUnitId));
        // Counts lots of any quality status, so rejected or other statuses also count as present.
        var anyPositive = lots.Count > 0;
        var grupNotu = string.Empty;

        // The alternative-group note is diagnostic only; any exception leaves grupNotu empty and
        // the message is still returned.
        try
        {
            var satirlar = await MDM.AlternativeGroupResolver.GrupStokuAsync(ctx, new[] { order.SourceProductId }, warehouseId, ct);
            var dokum = MDM.AlternativeGroupResolver.GrupDokumu(satirlar, order.SourceProductId);

            if (!string.IsNullOrEmpty(dokum))
            {
                grupNotu = "\n\n" + dokum + "\nBu ürünü kullanmak için emrin KAYNAK ÜRÜNÜNÜ değiştirin.";
            }
        }
        catch
        {
            // denetim salt-tanı amaçlı; hata ana akışı kesmesin
        }

        if (!anyPositive)
        {
            return (
                $"'{productName}' depoda yok. Önce Üretim Partileri ekranından üretilen partiyi 'Stoklu Tamamla' ile depoya alın, ardından 'Kalite Onayla' verin; sonra paketlemeyi tamamlayın." + grupNotu
            );
        }

        // Chosen only when nothing is approved anywhere but pending stock exists.
        if (approvedTotal <= decimal.Zero && pendingTotal > decimal.Zero)
        {
            return (
                $"'{productName}' depoda mevcut ({pendingTotal:N2} {srcUnitCode}) ancak KALİTE ONAYI BEKLİYOR (Beklemede). " +
                "Önce Üretim Partileri'nden partiyi 'Kalite Onayla' ile onaylayın, sonra paketlemeyi tamamlayın." + grupNotu
            );
        }

        // Example: 120 approved across warehouses but 40 in the selected one gives the
        // wrong-warehouse message. The 40 is availableHere, passed in by the caller.
        if (approvedTotal > availableHere)
        {
            return (
                $"'{productName}' onaylı stoku başka bir depoda ({approvedTotal:N2} {srcUnitCode}). Paketleme seçili " +
                $"kaynak depodan tüketiyor (bu depoda mevcut: {availableHere:N2} {srcUnitCode}). Paketleme emrini " +
                "düzenleyip 'Kaynak Depo'yu doğru depo olarak seçin." + grupNotu
            );
        }

        // Reached when approved stock exists but the total is not above availableHere, so the
        // shortfall is against requiredQty.
        return (
            $"Kaynak (yarımamul) yetersiz: gerekli {requiredQty:N2} {srcUnitCode}, mevcut (seçili depo) {availableHere:N2} {srcUnitCode}, onaylı (tüm depolar) {approvedTotal:N2} {srcUnitCode}. " +
            "Önce üretim çıktısını Kalite Onayla." + grupNotu
        );
    }
}
