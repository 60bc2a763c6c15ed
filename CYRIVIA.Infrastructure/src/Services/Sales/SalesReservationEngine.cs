/*
 * Reserves lot stock for sales order lines and releases it on shipment, cancellation or lot
 * change, working inside the caller's EF Core context without ever saving. Every public path ends
 * in AyirAsync, which opens or grows the single open reservation for a line and lot and raises the
 * lot's ReservedQuantity, or in BirakAsync, which adds to a reservation's released amount and
 * lowers that counter. AcikKayitlarAsync also returns unsaved reservations from the change
 * tracker, so several calls made before SaveChanges see each other's changes. The caller must save
 * the context for any of this to persist.
 */
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Satış siparişi stok rezervi motoru. Çağıranın bağlamı (ve işlemi) içinde çalışır, kaydetmez.
/// Rezerv lot biriminde tutulur; lotun ReservedQuantity alanı açık rezervlerin toplamını izler.
/// Satır + lot başına en fazla bir açık rezerv kaydı vardır (ReleasedDate boş).
/// Rezerve etme FEFO sırasıyla yapılır: son kullanma tarihi en yakın, onaylı ve serbest miktarı
/// olan lot önce.
/// </summary>
public static class SalesReservationEngine
{
    /// <summary>
    /// Quantities at or below this tolerance count as zero, so decimal leftovers such as 0.00005
    /// neither open reservations nor produce warnings.
    /// </summary>
    private const decimal Eps = 0.0001m;

    /// <summary>
    /// Siparişin sevk edilmemiş miktarları için lot rezervi açar. Siparişin açık rezervi varsa
    /// dokunmaz (ZatenRezerveEdilmis). Yetmeyen miktar uyarı olarak döner.
    /// </summary>
    public static async Task<RezervSonucu> RezerveEtAsync(CyriviaDbContext ctx, int salesOrderId, int? userId, CancellationToken ct)
    {
        var sonuc = new RezervSonucu { SalesOrderId = salesOrderId };
        // Any open reservation on the order stops the whole run, so a second call cannot
        // double-reserve; existing reservations are therefore never subtracted from the line need
        // below.
        var acik = await AcikKayitlarAsync(ctx, r => r.SalesOrderId == salesOrderId, ct);
        if (acik.Count > 0)
        {
            sonuc.ZatenRezerveEdilmis = true;
            return sonuc;
        }

        var satirlar = await ctx.Set<SalesOrderDetail>()
            .Include(d => d.Product)
            .Where(d => d.SalesOrderId == salesOrderId)
            .OrderBy(d => d.LineNumber)
            .ToListAsync(ct);
        foreach (var satir in satirlar)
        {
            // Need is ordered minus shipped, e.g. 10 ordered and 4 shipped leaves 6 to reserve.
            var gereken = satir.OrderedQuantity - satir.ShippedQuantity;
            if (gereken <= Eps) continue;

            // Lots are filtered to the line's product and, when the line names one, its warehouse.
            // They must be approved, not deleted, have free stock, and not be expired as of today.
            // Because false sorts before true, lots with an expiry date come first, earliest
            // expiry leading, then oldest receipt, then Id for a stable order.
            var lotlar = await ctx.Set<InventoryLot>()
                .Where(l => l.ProductId == satir.ProductId && !l.IsDeleted
                            && l.QualityStatus == QualityStatus.Approved
                            && l.AvailableQuantity - l.ReservedQuantity > 0
                            && (l.ExpiryDate == null || l.ExpiryDate >= DateTime.Today)
                            && (satir.WarehouseId == null || l.WarehouseId == satir.WarehouseId))
                .OrderBy(l => l.ExpiryDate == null)
                .ThenBy(l => l.ExpiryDate)
                .ThenBy(l => l.ReceivedDate)
                .ThenBy(l => l.Id)
                .ToListAsync(ct);
            foreach (var lot in lotlar)
            {
                if (gereken <= Eps) break;
                // With 6 needed and a lot having 5 free, 5 is taken here and the remaining 1 is
                // sought in the next lot.
                var serbest = lot.AvailableQuantity - lot.ReservedQuantity;
                var alinan = Math.Min(serbest, gereken);
                if (alinan <= Eps) continue;
                // AyirAsync raises ReservedQuantity on this same tracked lot instance, so the free
                // figure stays consistent if the lot is read again in this context.
                await AyirAsync(ctx, salesOrderId, satir.Id, lot, alinan, userId, ct);
                gereken -= alinan;
            }
            // Whatever could not be covered is reported, not failed; the product code falls back
            // to the product id when Product was not loaded.
            if (gereken > Eps)
                sonuc.Uyarilar.Add($"{satir.Product?.ProductCode ?? satir.ProductId.ToString()}: {gereken:N2} birim için serbest stok yok.");
        }
        return sonuc;
    }

    /// <summary>Siparişin tüm açık rezervlerini çözer; çözülen kayıt sayısı.</summary>
    public static async Task<int> CozAsync(CyriviaDbContext ctx, int salesOrderId, string? reason, CancellationToken ct)
    {
        var acik = await AcikKayitlarAsync(ctx, r => r.SalesOrderId == salesOrderId, ct);
        foreach (var r in acik)
            await BirakAsync(ctx, r, r.AcikMiktar, reason ?? SalesReservationReleaseReasons.Manual, ct);
        return acik.Count;
    }

    /// <summary>Siparişin açık rezervleri, lot bilgisiyle.</summary>
    public static async Task<List<AcikRezervSatiri>> AcikRezervleriGetirAsync(CyriviaDbContext ctx, int salesOrderId, CancellationToken ct)
    {
        var acik = await AcikKayitlarAsync(ctx, r => r.SalesOrderId == salesOrderId, ct);
        // A lot missing from the lookup yields ProductId 0 and a null LotNumber rather than
        // dropping the row.
        var lotIds = acik.Select(r => r.InventoryLotId).Distinct().ToList();
        var lotlar = await ctx.Set<InventoryLot>().AsNoTracking()
            .Where(l => lotIds.Contains(l.Id))
            .Select(l => new { l.Id, l.ProductId, l.LotNumber })
            .ToDictionaryAsync(l => l.Id, ct);
        return acik.Select(r => new AcikRezervSatiri
        {
            SalesOrderDetailId = r.SalesOrderDetailId,
            ProductId = lotlar.TryGetValue(r.InventoryLotId, out var l) ? l.ProductId : 0,
            InventoryLotId = r.InventoryLotId,
            LotNumber = l?.LotNumber,
            Miktar = r.AcikMiktar,
            ReservedDate = r.CreatedDate,
        }).OrderBy(x => x.SalesOrderDetailId).ThenBy(x => x.InventoryLotId).ToList();
    }

    /// <summary>Verilen sipariş satırlarının açık rezervleri: (satır, lot) → açık miktar.</summary>
    public static async Task<Dictionary<(int SalesOrderDetailId, int InventoryLotId), decimal>> AcikRezervBySatirLotAsync(
        CyriviaDbContext ctx, IEnumerable<int> orderLineIds, CancellationToken ct)
    {
        var ids = orderLineIds.Distinct().ToList();
        // An empty id list returns an empty dictionary without querying.
        var acik = ids.Count == 0
            ? new List<SalesOrderReservation>()
            : await AcikKayitlarAsync(ctx, r => ids.Contains(r.SalesOrderDetailId), ct);
        // Sums per key, although AyirAsync normally keeps only one open record per line and lot.
        return acik.GroupBy(r => (r.SalesOrderDetailId, r.InventoryLotId))
            .ToDictionary(g => g.Key, g => g.Sum(r => r.AcikMiktar));
    }

    /// <summary>
    /// Sevk edilen miktar kadar satırın rezervini çözer: önce sevk edilen lottaki rezerv, kalan
    /// miktar satırın başka lotlardaki rezervlerinden (SHIPPED_OTHER_LOT). Çözülen miktar döner.
    /// </summary>
    public static async Task<decimal> SatirIcinCozAsync(CyriviaDbContext ctx, int salesOrderDetailId, int inventoryLotId,
        decimal quantity, string reason, CancellationToken ct)
    {
        var acik = await AcikKayitlarAsync(ctx, r => r.SalesOrderDetailId == salesOrderDetailId, ct);
        var kalan = quantity;
        // Records on the shipped lot sort first, then by Id. Example: shipping 8 from lot A when
        // the line holds 5 on A and 6 on B releases 5 on A with the given reason and 3 on B as
        // ShippedOtherLot, returning 8. If less is open than requested, the smaller released
        // amount is returned.
        foreach (var r in acik.OrderBy(r => r.InventoryLotId == inventoryLotId ? 0 : 1).ThenBy(r => r.Id))
        {
            if (kalan <= Eps) break;
            var miktar = Math.Min(r.AcikMiktar, kalan);
            await BirakAsync(ctx, r, miktar,
                r.InventoryLotId == inventoryLotId ? reason : SalesReservationReleaseReasons.ShippedOtherLot, ct);
            kalan -= miktar;
        }
        return quantity - kalan;
    }

    /// <summary>
    /// Satır için lotta yeniden rezerv açar (ör. iptal edilen irsaliyenin miktarı siparişe geri
    /// döner). Açık kayıt varsa miktarı artırılır.
    /// </summary>
    public static async Task GeriAyirAsync(CyriviaDbContext ctx, int salesOrderId, int salesOrderDetailId, int inventoryLotId,
        decimal quantity, int? userId, CancellationToken ct)
    {
        // Near-zero quantities do nothing; a missing lot throws before anything changes.
        if (quantity <= Eps) return;
        var lot = await ctx.Set<InventoryLot>().FirstOrDefaultAsync(l => l.Id == inventoryLotId, ct)
                  ?? throw new InvalidOperationException($"Lot bulunamadı. ID: {inventoryLotId}");
        await AyirAsync(ctx, salesOrderId, salesOrderDetailId, lot, quantity, userId, ct);
    }

    /// <summary>
    /// Satırın eski lottaki açık rezervinden en fazla verilen miktarı yeni lota taşır
    /// (LOT_SWAPPED). Taşınan miktar döner.
    /// </summary>
    public static async Task<decimal> LotTakasAsync(CyriviaDbContext ctx, int salesOrderId, int salesOrderDetailId,
        int eskiLotId, int yeniLotId, decimal quantity, int? userId, CancellationToken ct)
    {
        // Zero is returned when nothing would move, including a swap to the same lot.
        if (quantity <= Eps || eskiLotId == yeniLotId) return 0m;
        var eski = (await AcikKayitlarAsync(ctx,
            r => r.SalesOrderDetailId == salesOrderDetailId && r.InventoryLotId == eskiLotId, ct)).FirstOrDefault();
        if (eski == null) return 0m;
        // Moves the smaller of the open and requested amounts, e.g. 4 open and 6 requested moves
        // 4.
        var tasinan = Math.Min(eski.AcikMiktar, quantity);
        if (tasinan <= Eps) return 0m;
        // The old lot is released first, and the new lot is reserved for exactly the amount
        // released, so the line's total reserved quantity is unchanged.
        await BirakAsync(ctx, eski, tasinan, SalesReservationReleaseReasons.LotSwapped, ct);
        await GeriAyirAsync(ctx, salesOrderId, salesOrderDetailId, yeniLotId, tasinan, userId, ct);
        return tasinan;
    }

    /// <summary>Veritabanındaki ve bağlamda henüz kaydedilmemiş açık rezervler.</summary>
    private static async Task<List<SalesOrderReservation>> AcikKayitlarAsync(CyriviaDbContext ctx,
        System.Linq.Expressions.Expression<Func<SalesOrderReservation, bool>> filtre, CancellationToken ct)
    {
        var set = ctx.Set<SalesOrderReservation>();
        // Open rows are loaded from the database into the tracker. The filter is then reapplied to
        // Local so that added, unsaved reservations are included and records released in memory
        // but not yet saved are left out.
        await set.Where(r => r.ReleasedDate == null).Where(filtre).LoadAsync(ct);
        var derli = filtre.Compile();
        return set.Local.Where(r => r.ReleasedDate == null && derli(r)).ToList();
    }

    private static async Task AyirAsync(CyriviaDbContext ctx, int salesOrderId, int salesOrderDetailId, InventoryLot lot,
        decimal quantity, int? userId, CancellationToken ct)
    {
        // Reusing the open record keeps at most one open reservation per line and lot.
        var mevcut = (await AcikKayitlarAsync(ctx,
            r => r.SalesOrderDetailId == salesOrderDetailId && r.InventoryLotId == lot.Id, ct)).FirstOrDefault();
        if (mevcut != null)
        {
            mevcut.Quantity += quantity;
        }
        else
        {
            ctx.Set<SalesOrderReservation>().Add(new SalesOrderReservation
            {
                SalesOrderId = salesOrderId,
                SalesOrderDetailId = salesOrderDetailId,
                InventoryLotId = lot.Id,
                LotUnitId = lot.UnitId,
                Quantity = quantity,
                CreatedBy = userId,
                CreatedDate = DateTime.UtcNow,
            });
        }
        // The lot counter changes only in memory, alongside the reservation, for the caller to
        // save together.
        lot.ReservedQuantity += quantity;
    }

    private static async Task BirakAsync(CyriviaDbContext ctx, SalesOrderReservation r, decimal quantity, string reason, CancellationToken ct)
    {
        // Zero or negative amounts are ignored.
        if (quantity <= 0) return;
        r.ReleasedQuantity += quantity;
        // A partial release keeps the record open; it is closed, with date and reason, only once
        // its open amount falls to the tolerance.
        if (r.AcikMiktar <= Eps)
        {
            r.ReleasedDate = DateTime.UtcNow;
            r.ReleaseReason = reason;
        }
        var lot = await ctx.Set<InventoryLot>().FirstOrDefaultAsync(l => l.Id == r.InventoryLotId, ct);
        if (lot != null)
            lot.ReservedQuantity = Math.Max(0m, lot.ReservedQuantity - quantity);
    }
}
