/*
 * Moves picked stock for a dispatch list item from its source lot into the warehouse's
 * SHIPPING-zone location, and reverses such moves. MoveToShippingAreaAsync first resolves the
 * list's warehouse and its SHIPPING locations and checks the stock-count freeze. It then compares
 * the item's tracked original lot and prepared quantity with the new pick, sends any reduction or
 * earlier shipping piece back through SevktenGeriAlAsync, and finally either relocates the whole
 * source lot or adds the pick to a continuation lot. Each move adjusts lot quantities, hands over
 * the order line's reservation between lots, refreshes the source location's occupied flag and
 * writes a movement log entry. SaveChangesAsync runs here only where a new lot needs its Id or
 * before a reservation query; other edits stay tracked on the shared context.
 */
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Warehouse;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Sevk Listesi [İşle] sırasında malın FİZİKİ yeri kaleme geçirilen lot/raf ile
/// eşlenir: toplanan miktar bir DEVAM LOTU olarak SEVK alanına taşınır (tam lot
/// toplandıysa lotun kendisi taşınır); geri alım aynı bölünmeyi geriye çözer.
/// Rezerv devri ve hareket günlüğü her taşımada mal ile birlikte yazılır.
/// </summary>
public static class DispatchShippingAreaService
{
    /// <summary>
    /// Movement-log source tag for quantities moved into the shipping location.
    /// </summary>
    private const string HareketKaynagi = "DISPATCH_PICK";
    /// <summary>
    /// Movement-log source tag for quantities returned from the shipping location to a rack.
    /// </summary>
    private const string HareketKaynagiGeri = "DISPATCH_PICK_GERI";
    /// <summary>
    /// Tolerance for decimal comparisons. For example, a pick of 9.99995 against a lot of 10 passes
    /// the whole-lot test below, because 9.99995 &gt;= 10 - 0.0001.
    /// </summary>
    private const decimal EPS = 0.0001m;

    /// <summary>
    /// Toplama sırasında (İşle POST'u, kabul sonrası düzeltmeler dahil):
    /// kalemdeki LOT'u SEVK alanına taşır. Önceden taşınmış parça (orijinal değerden
    /// cari miktara fark) aynı zamanda kaynağına geri alınır.
    /// </summary>
    public static async Task<TasimaSonucu> MoveToShippingAreaAsync(
        CyriviaDbContext ctx, DispatchListItem kalem, decimal yeniToplananMiktar, int userId,
        CancellationToken ct, bool oncedenGeriAlindi = false)
    {
        // A zero pick is allowed. It can still return earlier shipping pieces below, and then ends
        // at the zero-quantity exit.
        if (yeniToplananMiktar < 0)
            return TasimaSonucu.Basarisiz("Taşınacak miktar negatif olamaz.");
        // The pattern unwraps the nullable lot id and also rejects zero or negative ids.
        if (kalem.InventoryLotId is not { } secilenLotId || secilenLotId <= 0)
            return TasimaSonucu.Basarisiz("Kaleme lot atanmadan sevk alanına taşıma yapılamaz.");

        // Uses the loaded navigation when present, otherwise queries the list. A missing list
        // makes FirstOrDefaultAsync yield 0, which fails the check below.
        var warehouseId = kalem.DispatchList?.WarehouseId
            ?? await ctx.DispatchLists
                .Where(d => d.Id == kalem.DispatchListId)
                .Select(d => d.WarehouseId).FirstOrDefaultAsync(ct);
        if (warehouseId <= 0)
            return TasimaSonucu.Basarisiz("Kalemin çıkış listesi/deposu çözülemedi.");

        // SEVK lokasyonu: DEPONUN (sevk listesinin) SHIPPING alanı — kalem lotunun
        // deposu ile listenin deposu farklı olsa bile listenin deposu kullanılır.
        var sevkAdlari = await ctx.WarehouseLocations.AsNoTracking()
            .Where(l => l.WarehouseId == warehouseId && l.Zone != null
                        && l.Zone.Trim().ToUpper() == "SHIPPING")
            .OrderBy(l => l.LocationCode)
            .Select(l => new { l.Id, l.IsActive, l.IsDeleted })
            .ToListAsync(ct);
        // Because the list is ordered by code, the first active, non-deleted SHIPPING location by
        // code is the target. Inactive or deleted entries are kept only for the membership set
        // below.
        var sevkLocId = sevkAdlari.FirstOrDefault(l => l.IsActive && !l.IsDeleted)?.Id;
        // With no usable SHIPPING location the pick is returned as skipped rather than failed. The
        // message tells whether none exists or all are inactive/deleted.
        if (sevkLocId == null)
            return TasimaSonucu.Atlandi(sevkAdlari.Count == 0
                ? "Bu depoda SEVK alanı tanımlı değil — mal kaynak rafında bırakıldı. Özel Alanlar panelinden bir SEVK lokasyonu tanımlayın."
                : "SEVK lokasyonu bulunamadı/pasif — mal kaynak rafında bırakıldı.");
        // Loaded tracked because its IsOccupied flag is set and its code is reported later.
        var sevkLoc = await ctx.WarehouseLocations.FirstAsync(l => l.Id == sevkLocId, ct);
        // Pasif/silinmiş SHIPPING lokasyonları da dahil: oradaki lot da SEVK alanında sayılır.
        var sevkLocIds = sevkAdlari.Select(l => l.Id).ToHashSet();

        // A non-null result is an active movement block on this warehouse, and the move is refused
        // with the guard's message.
        var dur = await StockCountFreezeGuard.GetActiveMovementBlockAsync(ctx, warehouseId, ct);
        if (dur != null)
            return TasimaSonucu.Basarisiz(StockCountFreezeGuard.BuildBlockMessage(dur));

        // Kalemin ÖNCEKİ lotu (bölünmüş parçanın orijinali).
        var gun = ctx.Entry(kalem);
        int? oncekiLotId = default;
        decimal oncekiMiktar = 0;
        // The change tracker's original values hold the lot and prepared quantity as last loaded,
        // which is what an earlier call moved to shipping. Added items, and calls with
        // oncedenGeriAlindi set, skip this, so no earlier piece is returned.
        if (!oncedenGeriAlindi && gun.State is EntityState.Modified or EntityState.Unchanged)
        {
            oncekiLotId = gun.OriginalValues.GetValue<int?>("InventoryLotId");
            oncekiMiktar = gun.OriginalValues.GetValue<decimal>("PreparedQuantity");
        }

        InventoryLot? onceki = null;
        var oncekiSevkteMi = false;
        // The earlier lot counts as a shipping piece only if its current location is one of the
        // warehouse's SHIPPING locations, active or not.
        if (oncekiLotId is { } oId)
        {
            onceki = await ctx.InventoryLots.FirstOrDefaultAsync(l => l.Id == oId, ct);
            if (onceki?.LocationId is { } oncekiLocId)
                oncekiSevkteMi = sevkLocIds.Contains(oncekiLocId);
        }

        // Warnings from return steps are collected and joined into the result's Uyari by
        // Birlestir.
        var uyarilar = new List<string>();

        // ── 1) Aynı lot zaten sevk alanında: yalnız azalan fark kaynağına geri döner. ──
        if (oncekiSevkteMi && onceki != null && secilenLotId == onceki.Id)
        {
            // Example: 10 moved earlier and a new pick of 6 gives fark 4, so only 4 go back. An
            // increase gives a negative fark and leaves the shipping piece as it is.
            var fark = oncekiMiktar - yeniToplananMiktar;
            var tasindi = false;
            if (fark > EPS)
            {
                // With tamIadeSart false, a partial return succeeds with a warning instead of
                // failing.
                var gerialHata = await SevktenGeriAlAsync(ctx, kalem, onceki, fark, tamIadeSart: false, userId, uyarilar, ct);
                if (gerialHata != null) return TasimaSonucu.Basarisiz(gerialHata);
                await ctx.SaveChangesAsync(ct);
                tasindi = true;
            }
            kalem.WarehouseLocationId = onceki.LocationId;
            // SevkLokasyonKodu is filled only when the piece sits in the chosen active shipping
            // location; a piece in an inactive SHIPPING location gets null.
            return new TasimaSonucu
            {
                Basarili = true, Tasindi = tasindi,
                Uyari = Birlestir(uyarilar) ?? (tasindi ? null : "Mal zaten sevk alanında."),
                SevkLokasyonKodu = sevkLoc.Id == onceki.LocationId ? sevkLoc.LocationCode : null
            };
        }

        // ── 2) Lot değişti: önceki sevk parçası tamamen kaynağına geri alınır. ──
        if (oncekiSevkteMi && onceki != null && oncekiMiktar > EPS)
        {
            // With tamIadeSart true, the whole earlier quantity must come back. Otherwise the pick
            // fails before the newly selected lot is touched.
            var gerialHata = await SevktenGeriAlAsync(ctx, kalem, onceki, oncekiMiktar, tamIadeSart: true, userId, uyarilar, ct);
            if (gerialHata != null) return TasimaSonucu.Basarisiz(gerialHata);
            await ctx.SaveChangesAsync(ct);
        }

        var kaynak = await ctx.InventoryLots.FirstOrDefaultAsync(l => l.Id == secilenLotId, ct);
        // A missing selected lot is reported as a concurrent deletion.
        if (kaynak == null)
            return TasimaSonucu.Basarisiz("Seçilen lot bulunamadı (eş zamanlı silinmiş olabilir) — listeyi yenileyin.");
        // A lot already in any SHIPPING location is not moved again; the item only records its
        // location.
        if (kaynak.LocationId is { } kLocId && sevkLocIds.Contains(kLocId))
        {
            kalem.WarehouseLocationId = kaynak.LocationId;
            return new TasimaSonucu
            {
                Basarili = true, Tasindi = false,
                Uyari = Birlestir(uyarilar) ?? "Seçilen lot zaten sevk alanında.",
                SevkLokasyonKodu = sevkLoc.Id == kaynak.LocationId ? sevkLoc.LocationCode : null
            };
        }

        // Nothing to pick. This is reached only after any earlier piece has already been returned.
        if (yeniToplananMiktar <= EPS)
            return new TasimaSonucu { Basarili = true, Tasindi = false, Uyari = Birlestir(uyarilar) };

        // The lot's quality status must be allowed in the shipping zone; a non-null result is the
        // violation message.
        var zoneIhlal = LocationTransferService.ZoneKaliteIhlali(kaynak.QualityStatus, sevkLoc.Zone);
        if (zoneIhlal != null)
            return TasimaSonucu.Basarisiz(zoneIhlal);

        // Both total and available quantity must cover the pick, within EPS.
        if (kaynak.Quantity + EPS < yeniToplananMiktar || kaynak.AvailableQuantity + EPS < yeniToplananMiktar)
            return TasimaSonucu.Basarisiz(
                $"'{kaynak.LotNumber}' lotunda taşınacak miktar kalmamış " +
                $"(istenen {yeniToplananMiktar:N2}, mevcut {Math.Min(kaynak.Quantity, kaynak.AvailableQuantity):N2}) — " +
                "eş zamanlı bir hareket olabilir, listeyi yenileyin.");

        // Rezerv KONTROLÜ — TAŞIMADAN ÖNCE: bu satırın kendi lot rezervi
        // net kullanılabilir miktara geri eklenir.
        var kendiRezervi = 0m;
        if (kalem.SalesOrderDetailId is { } rezervDetayId)
        {
            // Reads this order line's open reservation on this particular lot; a missing key gives
            // 0.
            kendiRezervi = (await SalesReservationEngine.AcikRezervBySatirLotAsync(
                    ctx, new[] { rezervDetayId }, ct))
                .GetValueOrDefault((rezervDetayId, kaynak.Id));
        }
        // Example: Available 100 and Reserved 30, of which this line holds 10 on this lot, gives
        // 100 - 30 + 10 = 80. A pick of 85 then fails and 80 passes.
        var haricKalan = kaynak.AvailableQuantity - kaynak.ReservedQuantity + kendiRezervi;
        if (haricKalan + EPS < yeniToplananMiktar)
            return TasimaSonucu.Basarisiz(
                $"'{kaynak.LotNumber}' lotunda net stok yetersiz — lotta başka siparişlerin rezervi var " +
                $"(istenen {yeniToplananMiktar:N2}, net kullanılabilir {Math.Max(haricKalan, 0m):N2}).");

        // One local timestamp is shared by every entity modified in this move.
        var simdi = DateTime.Now;

        // SEVK alanında aynı lotun devam parçası varsa ona eklenir.
        var devamLotu = ctx.InventoryLots.Local.FirstOrDefault(l =>
            l.Id != kaynak.Id
            && l.LocationId == sevkLoc.Id
            && l.ProductId == kaynak.ProductId
            && l.WarehouseId == kaynak.WarehouseId
            && l.UnitId == kaynak.UnitId
            && l.LotNumber == kaynak.LotNumber
            && l.IsActive && !l.IsDeleted);
        // The tracker's Local view is searched first, so a continuation lot added but not yet
        // returned by a query is reused. The database is queried only when Local has no match. A
        // match needs the same product, warehouse, unit and lot number in the target location.
        if (devamLotu == null)
        {
            devamLotu = await ctx.InventoryLots.FirstOrDefaultAsync(l =>
                l.Id != kaynak.Id
                && l.LocationId == sevkLoc.Id
                && l.ProductId == kaynak.ProductId
                && l.WarehouseId == kaynak.WarehouseId
                && l.UnitId == kaynak.UnitId
                && l.LotNumber == kaynak.LotNumber
                && l.IsActive && !l.IsDeleted, ct);
        }

        // Tam lot toplandıysa lot bölünmeden SEVK alanına YERLEŞTİRİLİR.
        if (devamLotu == null && yeniToplananMiktar >= kaynak.Quantity - EPS)
        {
            // This whole-lot path applies only when no continuation lot exists. The lot itself
            // changes location, so its Id, its reservations and the item's lot reference stay
            // unchanged.
            var fromLocId = kaynak.LocationId;
            kaynak.LocationId = sevkLoc.Id;
            kaynak.ModifiedDate = simdi;
            kaynak.ModifiedBy = userId;
            sevkLoc.IsOccupied = true;
            // 0 is passed as the remaining quantity because the lot has left the rack. The rack
            // stays occupied only if other active lots with quantity remain there.
            await KaynakDolulukTazeleAsync(ctx, fromLocId, kaynak.Id, 0m, ct);
            // ── HAREKET GÜNLÜĞÜ: tam lot miktarı kaynak raftan SEVK lokasyonuna. ──
            await LocationTransferService.YazHareketGunluguAsync(
                ctx, kaynak.Id, kaynak.ProductId, fromLocId, sevkLoc.Id,
                kaynak.Quantity, TasiyanKisi(kalem, userId), HareketKaynagi, ct);
            kalem.WarehouseLocationId = sevkLoc.Id;
            return new TasimaSonucu
            {
                Basarili = true, Tasindi = true, Uyari = Birlestir(uyarilar), SevkLokasyonKodu = sevkLoc.LocationCode
            };
        }

        if (devamLotu == null)
        {
            // Otherwise a zero-quantity lot is created in the shipping location. It copies the
            // source lot's identity, dates, cost, quality and source fields.
            devamLotu = new InventoryLot
            {
                WarehouseId = kaynak.WarehouseId,
                LocationId = sevkLoc.Id,
                ProductId = kaynak.ProductId,
                LotNumber = kaynak.LotNumber,
                ManufacturingDate = kaynak.ManufacturingDate,
                ExpiryDate = kaynak.ExpiryDate,
                BestBeforeDate = kaynak.BestBeforeDate,
                Quantity = 0m,
                AvailableQuantity = 0m,
                ReservedQuantity = 0m,
                QuarantineQuantity = 0m,
                UnitId = kaynak.UnitId,
                QualityStatus = kaynak.QualityStatus,
                UnitCost = kaynak.UnitCost,
                SourceType = kaynak.SourceType,
                SourceReferenceId = kaynak.SourceReferenceId,
                ReceivedDate = kaynak.ReceivedDate,
                CreatedDate = simdi,
                CreatedBy = userId
            };
            ctx.InventoryLots.Add(devamLotu);
            // Saving here gives the new lot its generated Id, which the reservation hand-over and
            // movement log below need.
            await ctx.SaveChangesAsync(ct);
        }

        // Example: picking 4 from a lot of 10 leaves 6 at the source and adds 4 here. A
        // continuation lot that already held 3 now holds 7.
        devamLotu.Quantity += yeniToplananMiktar;
        devamLotu.AvailableQuantity += yeniToplananMiktar;
        devamLotu.ModifiedDate = simdi;
        devamLotu.ModifiedBy = userId;

        // Satırın rezervi taşınan miktar kadar kaynak lottan devam lotuna devredilir.
        if (kalem.SalesOrderDetailId is { } takasDetayId)
        {
            // Items without an order detail move stock only, with no reservation change.
            await SalesReservationEngine.LotTakasAsync(ctx, kalem.SalesOrderId, takasDetayId,
                kaynak.Id, devamLotu.Id, yeniToplananMiktar, userId, ct);
        }
        kaynak.Quantity -= yeniToplananMiktar;
        kaynak.AvailableQuantity -= yeniToplananMiktar;
        kaynak.ModifiedDate = simdi;
        kaynak.ModifiedBy = userId;
        sevkLoc.IsOccupied = true;
        // The source's remaining quantity is passed. With an existing continuation lot, a full
        // pick of 10 leaves 0, and the flag then depends on other lots at the rack.
        await KaynakDolulukTazeleAsync(ctx, kaynak.LocationId, kaynak.Id, kaynak.Quantity, ct);
        // ── HAREKET GÜNLÜĞÜ: devam lotu kaynak raftan SEVK alanına. ──
        await LocationTransferService.YazHareketGunluguAsync(ctx, devamLotu.Id, kaynak.ProductId, kaynak.LocationId,
            sevkLoc.Id, yeniToplananMiktar, TasiyanKisi(kalem, userId), HareketKaynagi, ct);

        // The item now points at the continuation lot. On the next call that lot becomes onceki,
        // so later reductions or lot changes are returned from it.
        kalem.InventoryLotId = devamLotu.Id;
        kalem.LotNumber = devamLotu.LotNumber;
        kalem.ExpiryDate = devamLotu.ExpiryDate;
        kalem.WarehouseLocationId = sevkLoc.Id;

        return new TasimaSonucu
        {
            Basarili = true,
            Tasindi = true,
            Uyari = Birlestir(uyarilar),
            SevkLokasyonKodu = sevkLoc.LocationCode
        };
    }

    /// <summary>
    /// Sevk alanındaki lottan verilen miktarı kaynağına geri alır: aynı lotun SEVK
    /// alanı dışındaki bir parçasına eklenir; yoksa son hareketin çıkış rafında yeni
    /// bir parça açılır. Hata metni döner, başarıda null.
    /// </summary>
    public static async Task<string?> SevktenGeriAlAsync(CyriviaDbContext ctx, DispatchListItem kalem,
        InventoryLot sevkLot, decimal miktar, bool tamIadeSart,
        int userId, List<string> uyarilar, CancellationToken ct)
    {
        // The amount is capped by both the total and available quantity of the shipping lot and
        // floored at 0. Example: miktar 5, Quantity 8 and Available 3 give geri 3 and kalan 2.
        var geri = Math.Max(0m, Math.Min(miktar, Math.Min(sevkLot.Quantity, sevkLot.AvailableQuantity)));
        var kalan = miktar - geri;
        // When a full return is required, any shortfall is an error and nothing has been changed
        // yet.
        if (tamIadeSart && kalan > EPS)
            return $"Sevk alanındaki önceki toplama tam geri alınamıyor (kalan {kalan:N2}) — " +
                   "yükleme sayımını/lotu kontrol edin.";

        if (geri <= EPS)
        {
            uyarilar.Add($"'{sevkLot.LotNumber}' sevk alanında geri alınacak miktar bulunamadı " +
                         "(eş zamanlı hareket olabilir).");
            // Geri alınacak mal yoksa yalnız sevk lotunda kalmış rezerv hizalanır.
            var kalanRezerv = 0m;
            // When nothing is returnable, the line's open reservation still held on the shipping
            // lot is read.
            if (kalem.SalesOrderDetailId is { } bosDetayId)
            {
                kalanRezerv = (await SalesReservationEngine.AcikRezervBySatirLotAsync(
                        ctx, new[] { bosDetayId }, ct))
                    .GetValueOrDefault((bosDetayId, sevkLot.Id));
            }
            // No goods and no reservation means nothing to align, so the call succeeds. Otherwise
            // it continues so the reservation can be realigned below.
            if (kalanRezerv <= EPS)
                return null;
        }
        else if (kalan > EPS)
        {
            // A partial return only warns; the unreturned part is handled by the reservation step
            // at the end.
            uyarilar.Add($"Sevk alanından yalnız {geri:N2} geri alınabildi (istenen {miktar:N2}).");
        }

        // Aynı ürün/depo/birim/lot numarasının SEVK alanı dışındaki parçası.
        var hedef = await ctx.InventoryLots
            .Where(l =>
                l.Id != sevkLot.Id
                && l.ProductId == sevkLot.ProductId
                && l.WarehouseId == sevkLot.WarehouseId
                && l.UnitId == sevkLot.UnitId
                && l.LotNumber == sevkLot.LotNumber
                && l.IsActive && !l.IsDeleted
                && (l.Location == null || l.Location.Zone == null
                    || l.Location.Zone.Trim().ToUpper() != "SHIPPING"))
            .OrderBy(l => l.Id)
            .Select(l => new { Lot = l, Zone = l.Location != null ? l.Location.Zone : null })
            .FirstOrDefaultAsync(ct);
        // The target is the lowest-Id active lot with the same product, warehouse, unit and lot
        // number whose location is missing, has no zone, or is not SHIPPING. Its zone feeds the
        // quality check.
        var hedefLot = hedef?.Lot;
        var hedefZone = hedef?.Zone;

        // With no such lot, a new one is prepared at the rack the shipping lot came from. That
        // rack is the FromLocationId of the newest movement entry whose destination is the lot's
        // current location.
        if (hedefLot == null)
        {
            // Kaynak raf: bu lotun SEVK lokasyonuna gelişindeki son hareketin çıkış rafı.
            int? kaynakLocId = null;
            if (sevkLot.LocationId is { } sevkteLocId)
            {
                kaynakLocId = await ctx.LocationMovements.AsNoTracking()
                    .Where(m => m.InventoryLotId == sevkLot.Id && m.ToLocationId == sevkteLocId)
                    .OrderByDescending(m => m.Id)
                    .Select(m => m.FromLocationId)
                    .FirstOrDefaultAsync(ct);
            }

            // If no rack is resolved, LocationId and hedefZone stay null, and a warning asks for
            // manual assignment.
            if (kaynakLocId is { } kaynakRafId)
            {
                hedefZone = await ctx.WarehouseLocations.AsNoTracking()
                    .Where(l => l.Id == kaynakRafId)
                    .Select(l => l.Zone)
                    .FirstOrDefaultAsync(ct);
            }
            else
            {
                uyarilar.Add("Geri alınan mal için kaynak raf çözülemedi — lot lokasyonsuz (depo zemini) oluşturuldu; raf ataması elle yapılmalı.");
            }

            // The new lot is not added yet; it is added only after the zone-quality check passes.
            hedefLot = new InventoryLot
            {
                WarehouseId = sevkLot.WarehouseId,
                LocationId = kaynakLocId,
                ProductId = sevkLot.ProductId,
                LotNumber = sevkLot.LotNumber,
                ManufacturingDate = sevkLot.ManufacturingDate,
                ExpiryDate = sevkLot.ExpiryDate,
                BestBeforeDate = sevkLot.BestBeforeDate,
                Quantity = 0m,
                AvailableQuantity = 0m,
                ReservedQuantity = 0m,
                QuarantineQuantity = 0m,
                UnitId = sevkLot.UnitId,
                QualityStatus = sevkLot.QualityStatus,
                UnitCost = sevkLot.UnitCost,
                SourceType = sevkLot.SourceType,
                SourceReferenceId = sevkLot.SourceReferenceId,
                ReceivedDate = sevkLot.ReceivedDate,
                CreatedDate = DateTime.Now,
                CreatedBy = userId
            };
        }

        // A quality violation at the target zone aborts before any lot is added or changed.
        var zoneIhlal = LocationTransferService.ZoneKaliteIhlali(sevkLot.QualityStatus, hedefZone);
        if (zoneIhlal != null)
            return zoneIhlal;

        // Id 0 marks the newly built lot, and saving gives it an Id. This also happens in the
        // reservation-only case, where the lot stays at zero quantity.
        if (hedefLot.Id == 0)
        {
            ctx.InventoryLots.Add(hedefLot);
            await ctx.SaveChangesAsync(ct);
        }

        var simdi = DateTime.Now;
        // Quantities move only when something is returnable. Otherwise only the reservation
        // alignment below can run.
        if (geri > EPS)
        {
            hedefLot.Quantity += geri;
            hedefLot.AvailableQuantity += geri;
            hedefLot.ModifiedDate = simdi;
            hedefLot.ModifiedBy = userId;

            // Hands this order line's reservation for the returned amount from the shipping lot to
            // the target lot.
            if (kalem.SalesOrderDetailId is { } takasDetayId)
            {
                await SalesReservationEngine.LotTakasAsync(ctx, kalem.SalesOrderId, takasDetayId,
                    sevkLot.Id, hedefLot.Id, geri, userId, ct);
            }

            sevkLot.Quantity -= geri;
            sevkLot.AvailableQuantity -= geri;
            sevkLot.ModifiedDate = simdi;
            sevkLot.ModifiedBy = userId;

            // The target rack is flagged occupied; a lot without a location has no rack to flag.
            if (hedefLot.LocationId is { } hedefLocId)
            {
                var hedefLoc = await ctx.WarehouseLocations.FirstOrDefaultAsync(l => l.Id == hedefLocId, ct);
                if (hedefLoc != null)
                    hedefLoc.IsOccupied = true;
            }

            // The shipping location stays occupied only while the shipping lot keeps quantity or
            // other active lots there still hold some.
            await KaynakDolulukTazeleAsync(ctx, sevkLot.LocationId, sevkLot.Id, sevkLot.Quantity, ct);

            // ── HAREKET GÜNLÜĞÜ: SEVK alanından kaynak rafa geri dönüş. ──
            if (hedefLot.LocationId is { } yazilacakLocId)
            {
                // No log entry is written when the target lot has no location.
                await LocationTransferService.YazHareketGunluguAsync(ctx, hedefLot.Id, sevkLot.ProductId,
                    sevkLot.LocationId, yazilacakLocId, geri, TasiyanKisi(kalem, userId), HareketKaynagiGeri, ct);
            }
        }

        // Geri alınamayan kısmın rezervi de hedef lota hizalanır.
        if (kalan > EPS && kalem.SalesOrderDetailId is { } kalanDetayId)
        {
            // Pending changes, including any hand-over above, are saved before the open
            // reservation is read from the database.
            await ctx.SaveChangesAsync(ct);
            var sevkRezervi = (await SalesReservationEngine.AcikRezervBySatirLotAsync(
                    ctx, new[] { kalanDetayId }, ct))
                .GetValueOrDefault((kalanDetayId, sevkLot.Id));
            // Only the part of kalan still reserved on the shipping lot is aligned. Example: kalan
            // 2 with 5 reserved aligns 2; with 1 reserved it aligns 1.
            var hizalanacak = Math.Min(kalan, sevkRezervi);
            if (hizalanacak > EPS)
            {
                var takasEdilen = await SalesReservationEngine.LotTakasAsync(ctx, kalem.SalesOrderId, kalanDetayId,
                    sevkLot.Id, hedefLot.Id, hizalanacak, userId, ct);
                // LotTakasAsync returns the amount it actually moved, and a shortfall beyond EPS
                // becomes an error message.
                if (takasEdilen + EPS < hizalanacak)
                    return $"Sevk alanından geri alınamayan {kalan:N2} miktarın rezervi " +
                           $"'{sevkLot.LotNumber}' devam lotuna hizalanamadı — yükleme sayımını/lotu kontrol edin.";
            }
        }

        return null;
    }

    /// <summary>
    /// Kaynak lokasyonun doluluk bayrağını tazeler: hariç tutulan lotun kalan
    /// miktarı ya da lokasyondaki başka aktif, miktarlı bir lot varsa dolu sayılır.
    /// </summary>
    private static async Task KaynakDolulukTazeleAsync(
        CyriviaDbContext ctx, int? lokasyonId, int haricLotId, decimal haricKalan, CancellationToken ct)
    {
        // A lot without a location has no rack flag to refresh.
        if (lokasyonId is not { } locId)
            return;

        var loc = await ctx.WarehouseLocations.FirstOrDefaultAsync(l => l.Id == locId, ct);
        if (loc == null)
            return;

        // Example: haricKalan 6 keeps the rack occupied. With haricKalan 0 it stays occupied only
        // if another active lot there has positive quantity.
        loc.IsOccupied = haricKalan > 0m
            || await ctx.InventoryLots.AnyAsync(il =>
                il.LocationId == locId && il.Id != haricLotId
                && il.IsActive && !il.IsDeleted && il.Quantity > 0m, ct);
    }

    /// <summary>Fiziksel taşıyanın adı — hareket kaydında taşıyan olarak yazılır.</summary>
    private static string TasiyanKisi(DispatchListItem kalem, int userId)
        => !string.IsNullOrWhiteSpace(kalem.PreparedByUser)
            ? kalem.PreparedByUser!
            : userId.ToString();

    /// <summary>
    /// Returns null when there are no warnings so callers can fall back with ??; otherwise the
    /// warnings are joined with single spaces.
    /// </summary>
    private static string? Birlestir(List<string> uyarilar)
        => uyarilar.Count == 0 ? null : string.Join(" ", uyarilar);
}
