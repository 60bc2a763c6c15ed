/*
 * Moves chosen dispatch items from a draft or confirmed source list into another list in the same
 * warehouse, or into a new draft list that joins the source's plan group, all inside one database
 * transaction. Each requested line is capped at the item's ordered quantity. A full move
 * soft-deletes the source item, and a partial move lowers its quantity. Locked or missing items
 * are skipped with a warning. If nothing moves, the transaction is rolled back. Otherwise both
 * lists are saved, passed to the recalculation and route helpers, logged through Denetle, saved
 * again and committed.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Purchasing;
using CYRIVIA.Infrastructure.Services.SystemAdmin;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class DispatchListService : IDispatchListService
{
    /// <summary>
    /// Ayrıştırma — "ayrıştır": seçilen kalemleri AYNI planlama grubunda mevcut ya da
    /// yeni bir DispatchList'e taşır. Kilit kuralı: kilitli kalemler (sevk notu bağlı vb.)
    /// taşınmaz, uyarı olarak döner. Kısmi seçilirse kalemin miktarı bölünür
    /// (kalan güncellenir, yeni kalem SplitFromItemId ile izlenir).
    /// </summary>
    public async Task<Result<DispatchSplitResultDto>> SplitAsync(SplitDispatchListDto dto, int? userId, string userName, CancellationToken ct = default)
    {
        // A non-empty request can still move nothing: lines with zero or negative quantity are
        // filtered out later and end in the "nothing moved" failure.
        if (dto.Lines.Count == 0) return Result<DispatchSplitResultDto>.Failure("Taşınacak kalem seçilmedi.");
        await using var tx = await _context.Database.BeginTransactionAsync(ct);
        try
        {
            var kaynak = await _context.DispatchLists.Include(d => d.Items).FirstOrDefaultAsync(d => d.Id == dto.SourceDispatchListId && !d.IsDeleted, ct);
            if (kaynak == null) return Result<DispatchSplitResultDto>.Failure("Kaynak çıkış listesi bulunamadı.");
            // Both source and target must be Draft or Confirmed, and any other status stops the
            // split before anything is changed.
            if (kaynak.Status is not (DispatchListStatus.Draft or DispatchListStatus.Confirmed))
                return Result<DispatchSplitResultDto>.Failure($"Ayrıştırma yalnız taslak/onaylı listede yapılabilir. Bu liste: {kaynak.Status}.");

            DispatchList hedef;
            if (dto.TargetDispatchListId.HasValue)
            {
                var hid = dto.TargetDispatchListId.Value;
                if (hid == kaynak.Id) return Result<DispatchSplitResultDto>.Failure("Kaynak ve hedef aynı liste olamaz.");
                var hedefX = await _context.DispatchLists.Include(d => d.Items).FirstOrDefaultAsync(d => d.Id == hid && !d.IsDeleted, ct);
                if (hedefX == null) return Result<DispatchSplitResultDto>.Failure("Hedef çıkış listesi bulunamadı.");
                // Items only move between lists of the same warehouse, so a new target list copies
                // the source's WarehouseId.
                if (hedefX.WarehouseId != kaynak.WarehouseId) return Result<DispatchSplitResultDto>.Failure("Kaynak ve hedef aynı depoda olmalı.");
                if (hedefX.Status is not (DispatchListStatus.Draft or DispatchListStatus.Confirmed))
                    return Result<DispatchSplitResultDto>.Failure($"Hedef liste ayrıştırmaya uygun değil ({hedefX.Status}).");
                hedef = hedefX;
            }
            else
            {
                // Yeni liste: istekteki araç/şoför başlığı + AYNI plan grubu.
                var baslik = dto.NewListHeader;
                var no = await DocSequence.NextAsync(_context, "DCL", ct: ct);
                // The new list goes after the highest sequence in the source's plan group, so a
                // group holding 1, 2 and 3 gives 4. A source without a group key matches no rows,
                // so its own PlanSequence plus one is used. The new list is not saved yet and is
                // not counted here.
                var maxSeq = await _context.DispatchLists.Where(d => d.PlanGroupKey != null && d.PlanGroupKey == kaynak.PlanGroupKey)
                                    .MaxAsync(d => (int?)d.PlanSequence, ct);
                hedef = new DispatchList
                {
                    DispatchNumber = no,
                    DispatchDate = kaynak.DispatchDate,
                    WarehouseId = kaynak.WarehouseId,
                    VehicleId = baslik?.VehicleId,
                    DriverId = baslik?.DriverId,
                    VehiclePlate = baslik?.VehiclePlate,
                    TrailerPlate = baslik?.TrailerPlate,
                    DriverName = baslik?.DriverName,
                    DriverTcNo = baslik?.DriverTcNo,
                    DriverPhone = baslik?.DriverPhone,
                    DeliveryZoneId = baslik?.DeliveryZoneId ?? kaynak.DeliveryZoneId,
                    Status = DispatchListStatus.Draft,
                    PlanGroupKey = kaynak.PlanGroupKey,
                    PlanSequence = (maxSeq ?? kaynak.PlanSequence) + 1,
                    ScenarioCode = "SPLIT",
                    Notes = $"{kaynak.DispatchNumber} listesinden ayrıştırıldı.",
                    IsActive = true,
                    CreatedDate = DateTime.Now,
                    CreatedBy = userId,
                };
                _context.DispatchLists.Add(hedef);
            }

            int tasinan = 0; decimal miktar = 0; var uyari = new List<string>();
            // Items are looked up in the tracked source collection. If one item is requested
            // twice, the second request sees the reduced quantity left by a partial move. After a
            // full move the item is soft-deleted, so the second request gets the "not found"
            // warning.
            foreach (var istek in dto.Lines.Where(x => x.Quantity > 0))
            {
                var kalem = kaynak.Items.FirstOrDefault(i => i.Id == istek.SourceItemId && !i.IsDeleted);
                if (kalem == null) { uyari.Add($"Kalem {istek.SourceItemId} kaynakta bulunamadı."); continue; }
                // A non-null reason from KilitGerekcesi means the item stays where it is, and the
                // reason is returned as a warning instead of failing the whole split.
                var neden = DispatchSplitRules.KilitGerekcesi(kalem.ItemStatus, kalem.DeliveryNoteId);
                if (neden != null) { uyari.Add($"{kalem.Id} numaralı kalem taşınmadı — {neden}."); continue; }

                // Worked example: if the item has 10 ordered, a request for 4 moves 4 and leaves 6
                // at the source. A request for 15 is capped to 10, which counts as a full move.
                var tasi = Math.Min(istek.Quantity, kalem.OrderedQuantity);
                // This is reached only when the source item's own ordered quantity is zero or
                // less. Such an item is skipped without a warning.
                if (tasi <= 0) continue;
                var tamami = tasi >= kalem.OrderedQuantity;

                // Hedefte AYNI sipariş satırı (+ aynı parti) varsa miktarı birleştir.
                var mevcut = hedef.Items.FirstOrDefault(i => i.SalesOrderDetailId == kalem.SalesOrderDetailId
                                                          && i.InventoryLotId == kalem.InventoryLotId && !i.IsDeleted);
                // Merging only adds the quantity to the matching target item. Its other fields,
                // including the split-tracking ones, keep their earlier values.
                if (mevcut != null)
                {
                    mevcut.OrderedQuantity += tasi;
                    mevcut.ModifiedDate = DateTime.Now;
                }
                else
                {
                    hedef.Items.Add(new DispatchListItem
                    {
                        SalesOrderId = kalem.SalesOrderId,
                        SalesOrderDetailId = kalem.SalesOrderDetailId,
                        CustomerId = kalem.CustomerId,
                        ProductId = kalem.ProductId,
                        UnitId = kalem.UnitId,
                        OrderedQuantity = tasi,
                        LineOrderedQuantity = kalem.LineOrderedQuantity,
                        IsPartialLine = !tamami || kalem.IsPartialLine,
                        PreparedQuantity = 0,
                        ItemStatus = DispatchItemStatus.Pending,
                        CustomerRouteOrder = kalem.CustomerRouteOrder,
                        ShippingAddressId = kalem.ShippingAddressId,
                        DeliveryZoneId = kalem.DeliveryZoneId,
                        PackQuantitySnapshot = kalem.PackQuantitySnapshot,
                        WeightUnknown = kalem.WeightUnknown,
                        VolumeUnknown = kalem.VolumeUnknown,
                        PalletUnknown = kalem.PalletUnknown,
                        SplitFromItemId = kalem.Id,
                        MovedFromDispatchListId = kaynak.Id,
                        MovedDate = DateTime.Now,
                        IsActive = true,
                    });
                }

                // Kalemi taşı: tamamı → kaynakta silinir; kısmi → miktar bölünür (kaynakta kalan).
                if (tamami)
                {
                    // A full move soft-deletes the item rather than removing it, so the new target
                    // item's SplitFromItemId still points to an existing row.
                    kalem.IsDeleted = true;
                    kalem.ModifiedDate = DateTime.Now;
                }
                else
                {
                    kalem.OrderedQuantity -= tasi;
                    kalem.IsPartialLine = true;
                    kalem.ModifiedDate = DateTime.Now;
                }
                tasinan++;
                miktar += tasi;
            }

            // The rollback plus ChangeTracker.Clear drops the new target list and every changed
            // item from the context, so a later save on this context cannot write them.
            if (tasinan == 0)
            {
                await tx.RollbackAsync(ct);
                _context.ChangeTracker.Clear();
                return Result<DispatchSplitResultDto>.Failure("Hiçbir kalem taşınamadı." + (uyari.Count > 0 ? "\n" + string.Join("\n", uyari) : ""));
            }

            // The first save writes the item moves, and any new target list, inside the still-open
            // transaction, before the recalculation and route helpers run on both lists.
            await _context.SaveChangesAsync(ct);
            await RecalculateActualsAsync(kaynak, ct);
            await RecalculateActualsAsync(hedef, ct);
            RotayiGecersizKil(kaynak);
            RotayiGecersizKil(hedef);

            _context.Denetle("Satis", "Split", "DispatchLists", kaynak.Id,
                $"Ayrıştırma: {kaynak.DispatchNumber} → {hedef.DispatchNumber} — {tasinan} kalem, {miktar:N2} miktar taşındı" + (uyari.Count > 0 ? $" ({uyari.Count} kalem atlandı)" : ""),
                kaynak.DispatchNumber, uyari.Count > 0 ? "WARN" : "INFO");
            // The second save persists whatever the recalculation, route and Denetle steps changed
            // on the context. Commit only happens after both saves succeed.
            await _context.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            return Result<DispatchSplitResultDto>.Success(new DispatchSplitResultDto
            {
                Source = OzetDb(kaynak),
                Target = OzetDb(hedef),
                MovedLineCount = tasinan,
                MovedQuantity = miktar,
                Warnings = uyari,
            });
        }
        catch (Exception ex)
        {
            // Any exception rolls back both saves and clears tracked entities, and the message is
            // returned as a failure result instead of being rethrown.
            await tx.RollbackAsync(ct);
            _context.ChangeTracker.Clear();
            return Result<DispatchSplitResultDto>.Failure("Ayrıştırma hatası: " + ex.Message);
        }
    }
}
