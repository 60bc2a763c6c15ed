/*
 * Merges the movable lines of several dispatch lists into one target list inside a single database
 * transaction. The target is loaded and checked first, then each source is screened for warehouse
 * and status, and its movable lines are summed into matching target lines or copied as new Pending
 * lines, while the originals are soft-deleted. Sources left with no active lines are cancelled,
 * and sources that stay open are remembered for a refresh. After the first save, the target and
 * the open sources are recalculated, the audit entry is staged, and the second save and the commit
 * follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Sevk Listesi (WMS dispatch picklist) hizmeti.
/// </summary>
public partial class DispatchListService : IDispatchListService
{

    /// <summary>
    /// Birden çok sevk listesini tek hedef listede birleştirir.
    /// Kurallar (Domain.DispatchSplitRules):
    ///   • Hedef ve kaynaklar yalnız Taslak / Onaylandı durumunda olabilir.
    ///   • Farklı depodaki veya statüsü ilerlemiş kaynak listeler atlanır.
    ///   • Yalnız taşınabilir kalemler (DispatchSplitRules.TasinabilirMi) taşınır.
    /// İşlem sonunda hedefin toplamları yeniden hesaplanır ve rotası geçersiz kılınır.
    /// </summary>
    public async Task<Result<DispatchSplitResultDto>> MergeAsync(
        MergeDispatchListsDto dto, int? userId, string userName, CancellationToken ct = default)
    {
        // An empty selection fails before any transaction is opened or any query is run.
        if (dto.SourceDispatchListIds.Count == 0)
            return Result<DispatchSplitResultDto>.Failure("Birleştirilecek liste seçilmedi.");

        // The transaction is disposed on every return, including the early failures below, and
        // nothing has been saved on those paths.
        await using var trx = await _context.Database.BeginTransactionAsync(ct);
        try
        {
            var hedef = await _context.DispatchLists
                .Include(d => d.Items)
                .FirstOrDefaultAsync(d => d.Id == dto.TargetDispatchListId && !d.IsDeleted, ct);
            if (hedef == null)
                return Result<DispatchSplitResultDto>.Failure("Hedef liste bulunamadı.");
            // Only Draft or Confirmed targets accept lines. Later states have started preparation.
            if (hedef.Status is not (DispatchListStatus.Draft or DispatchListStatus.Confirmed))
                return Result<DispatchSplitResultDto>.Failure(
                    $"Hedef liste uygun değil ({hedef.Status}).");

            // Filtering out the target's own id keeps a list from being merged into itself, even
            // when the caller includes it among the sources.
            var kaynaklar = await _context.DispatchLists
                .Include(d => d.Items)
                .Where(d => dto.SourceDispatchListIds.Contains(d.Id)
                         && !d.IsDeleted && d.Id != hedef.Id)
                .ToListAsync(ct);

            // tasinan counts the moved lines and toplamMiktar sums their quantities, across all
            // sources, for the result and the audit text.
            int tasinan = 0;
            decimal toplamMiktar = 0;
            var atlanan = new List<string>();
            // This holds sources that lost lines but kept other active ones, so their figures are
            // refreshed after the save.
            var acikKalanlar = new List<DispatchList>();

            foreach (var kaynak in kaynaklar)
            {
                // A source in another warehouse is skipped whole and recorded as a warning, and
                // none of its lines are touched.
                if (kaynak.WarehouseId != hedef.WarehouseId)
                {
                    atlanan.Add($"{kaynak.DispatchNumber} farklı depoda — atlandı.");
                    continue;
                }
                if (kaynak.Status is not (DispatchListStatus.Draft or DispatchListStatus.Confirmed))
                {
                    atlanan.Add($"{kaynak.DispatchNumber} hazırlığa girmiş ({kaynak.Status}) — atlandı.");
                    continue;
                }

                // This snapshot of the counter is used later to tell whether this particular
                // source gave up any lines.
                var kaynaktanOnce = tasinan;
                var tasinabilir = kaynak.Items
                    .Where(i => !i.IsDeleted
                             && DispatchSplitRules.TasinabilirMi(i.ItemStatus, i.DeliveryNoteId));

                foreach (var kalem in tasinabilir)
                {
                    // Hedefte aynı (siparişsatırı, parti) parçası varsa miktar toplanır
                    var mevcut = hedef.Items.FirstOrDefault(i =>
                        i.SalesOrderDetailId == kalem.SalesOrderDetailId &&
                        i.InventoryLotId == kalem.InventoryLotId &&
                        !i.IsDeleted);
                    if (mevcut != null)
                    {
                        // Example: target line (detail 7, lot 3) has 5 and the source line has 4,
                        // so the target becomes 9 and the source line is soft-deleted.
                        mevcut.OrderedQuantity += kalem.OrderedQuantity;
                    }
                    else
                    {
                        // The new line copies the source's snapshot fields and records where it
                        // came from, and the source row itself is kept as a deleted record.
                        hedef.Items.Add(new DispatchListItem
                        {
                            SalesOrderId = kalem.SalesOrderId,
                            SalesOrderDetailId = kalem.SalesOrderDetailId,
                            CustomerId = kalem.CustomerId,
                            ProductId = kalem.ProductId,
                            UnitId = kalem.UnitId,
                            OrderedQuantity = kalem.OrderedQuantity,
                            LineOrderedQuantity = kalem.LineOrderedQuantity,
                            IsPartialLine = kalem.IsPartialLine,
                            // Bekliyor'a dön: rota onayı/hazırlık hedef listede yapılır
                            ItemStatus = DispatchItemStatus.Pending,
                            CustomerRouteOrder = kalem.CustomerRouteOrder,
                            ShippingAddressId = kalem.ShippingAddressId,
                            DeliveryZoneId = kalem.DeliveryZoneId,
                            PackQuantitySnapshot = kalem.PackQuantitySnapshot,
                            WeightUnknown = kalem.WeightUnknown,
                            VolumeUnknown = kalem.VolumeUnknown,
                            PalletUnknown = kalem.PalletUnknown,
                            MovedFromDispatchListId = kaynak.Id,
                            MovedDate = DateTime.Now,
                            IsActive = true,
                        });
                    }
                    // Soft-deleting the moved line is what lets the check below find the source
                    // empty.
                    kalem.IsDeleted = true;
                    kalem.ModifiedDate = DateTime.Now;
                    tasinan++;
                    toplamMiktar += kalem.OrderedQuantity;
                }

                // An eligible source is cancelled only when no active lines remain in it, as long as
                // some source moved at least one line. A source with unmovable lines stays open.
                if (AktifKalemler(kaynak).Any())
                {
                    // The source stays open in its current status, and its skipped lines remain
                    // with it.
                    atlanan.Add($"{kaynak.DispatchNumber} taşınamayan kalemler içeriyor — iptal edilmedi.");
                    // A source that moved nothing keeps unchanged figures, so it is not queued for
                    // recalculation.
                    if (tasinan > kaynaktanOnce) acikKalanlar.Add(kaynak);
                    continue;
                }
                kaynak.Status = DispatchListStatus.Cancelled; // birleştirildi, boşaldı
                // The merge note is appended to any existing notes rather than replacing them.
                kaynak.Notes = string.IsNullOrWhiteSpace(kaynak.Notes)
                    ? $"{hedef.DispatchNumber} ile birleştirildi."
                    : $"{kaynak.Notes} · {hedef.DispatchNumber} ile birleştirildi.";
                kaynak.ModifiedDate = DateTime.Now;
                kaynak.ModifiedBy = userId;
            }

            // Nothing is written before this point, so rolling back here leaves target and sources
            // untouched; clearing the tracker drops the changes already made in memory.
            if (tasinan == 0)
            {
                // Taşıyacak hiçbir şey yoksa hedef/kaynaklar hiç kaydedilmemeli
                await trx.RollbackAsync(ct);
                _context.ChangeTracker.Clear();
                return Result<DispatchSplitResultDto>.Failure(
                    "Hiçbir kalem taşınamadı." +
                    (atlanan.Count > 0 ? "\n" + string.Join("\n", atlanan) : ""));
            }
            // This first save writes the moved lines before the target and open sources are
            // recalculated.
            await _context.SaveChangesAsync(ct);

            await RecalculateActualsAsync(hedef, ct);
            RotayiGecersizKil(hedef);
            // A source that stays open lost lines, so its totals and route are refreshed too.
            foreach (var acik in acikKalanlar)
            {
                await RecalculateActualsAsync(acik, ct);
                RotayiGecersizKil(acik);
            }

            // The message reports the requested source count and the moved totals, and the level
            // turns to WARN whenever a source or line was skipped.
            _context.Denetle("Satis", "Merge", "DispatchLists", hedef.Id,
                             $"Birleştirme: {dto.SourceDispatchListIds.Count} liste → {hedef.DispatchNumber} — " +
                             $"{tasinan} kalem, {toplamMiktar:N2} miktar taşındı" +
                             (atlanan.Count > 0 ? $" ({atlanan.Count} liste/kalem atlandı)" : ""),
                             hedef.DispatchNumber,
                             atlanan.Count > 0 ? "WARN" : "INFO");

            // The second save stores the recalculated state and anything staged by the audit call,
            // and the commit then makes both saves permanent together.
            await _context.SaveChangesAsync(ct);
            await trx.CommitAsync(ct);

            // Warnings are returned even on success, so the caller can show which sources were
            // skipped or left open.
            return Result<DispatchSplitResultDto>.Success(new DispatchSplitResultDto
            {
                Target = OzetDb(hedef),
                MovedLineCount = tasinan,
                MovedQuantity = toplamMiktar,
                Warnings = atlanan,
            });
        }
        catch (Exception ex)
        {
            // Any failure, including one in the saves or the recalculation, rolls back both saves.
            // Clearing the tracker discards the in-memory edits so the context is not left holding
            // them.
            await trx.RollbackAsync(ct);
            _context.ChangeTracker.Clear();
            return Result<DispatchSplitResultDto>.Failure($"Birleştirme hatası: {ex.Message}");
        }
    }
}
