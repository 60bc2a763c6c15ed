/*
 * Removes the demo production data listed in a stored manifest and returns a report of what
 * changed. The manifest, the locations of the demo lots and the deletion plan are read first.
 * Then, in one transaction, open reservations are taken off the lots, the plan's rows are deleted
 * in plan order, and the main-warehouse and occupancy flags are reset. Leftover demo lots decide
 * whether the manifest setting is deleted or kept. An exception inside the transaction rolls it
 * back and comes back as a failure result.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Admin;

public partial class DemoUretimSeeder : IDemoUretimSeeder
{
    /// <summary>
    /// Fails when no usable manifest exists. A partial cleanup still commits; TamTemizlik is set
    /// only when no demo lot remains.
    /// </summary>
    public async Task<Result<DemoTemizlikRapor>> SilAsync(CancellationToken ct = default)
    {
        // Aynı transaction'a kayıt YAZAN yardımcılar aynı context'i paylaşsın diye.
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var manifest = await ManifestOkuAsync(ctx, ct);
        if (manifest is null)
        {
            // Ham ayar değeri var ama çözülemedi mi, hiç oluşturulmamış mı: ikisinde de
            // silinecek kayıt bilinmiyor. Mesaj yine de ikisini ayırır — bozuk satırı elle
            // onarmak için ayarda ne olması gerektiği belli olsun.
            var hamKorunuyor = await ManifestHamAsync(ctx, ct) is not null;
            var neden = hamKorunuyor
                ? "Demo manifesti (Seed.Demo.Uretim.v1) çözümlenemedi — hangi kayıtların silineceği bilinmiyor. "
                  + "SystemSettings'teki ayar satırını elle onarın veya (kayıtları elle temizledikten sonra) silin."
                : "Demo manifest'i yok (#DEMO-UE01) — silinecek kayıt bulunamadı.";
            return Result<DemoTemizlikRapor>.Failure(neden);
        }

        var stokLot = Tablo(ctx, typeof(CYRIVIA.Domain.Entities.Warehouse.InventoryLot));
        var rezTablo = Tablo(ctx, typeof(CYRIVIA.Domain.Entities.Production.ProductionOrderReservation));
        var yerTablo = Tablo(ctx, typeof(CYRIVIA.Domain.Entities.MDM.WarehouseLocation));
        var depoTablo = Tablo(ctx, typeof(CYRIVIA.Domain.Entities.MDM.Warehouse));
        var ayarTablo = Tablo(ctx, typeof(CYRIVIA.Domain.Entities.System.SystemSetting));

        // Demo lots match by lot id or by product id. Their locations are collected before the
        // deletes, because LocationId can no longer be read once the lots are gone; step 4
        // rechecks only these locations.
        var calismaKumesi = await ctx.InventoryLots
            .Where(l => l.LocationId != null
                && (manifest.Lot.Contains(l.Id) || manifest.Urun.Contains(l.ProductId)))
            .Select(l => l.LocationId!.Value)
            .Distinct()
            .ToListAsync(ct);

        // The plan is built before the transaction opens. Each entry gives a table and a WHERE
        // condition, and their order is the delete order.
        var silmePlani = await SilmePlaniAsync(ctx, manifest, ct);

        var rapor = new DemoTemizlikRapor();

        // Open reservations are summed per lot and then subtracted. For example, a lot with
        // ReservedQuantity 5 and unreleased demo reservations of 3 and 4 ends at 0, not -2.
        await using var tx = await ctx.Database.BeginTransactionAsync(ct);
        try
        {
            // 1) Demo üretim emirlerinin serbest bırakılmamış rezervasyonları lotlardan düşülür
            // (ayrılmış miktar sıfırın altına inmez).
            rapor.CozulenRezerv = await ctx.Database.ExecuteSqlRawAsync($@"
UPDATE l SET l.[ReservedQuantity] =
        CASE WHEN l.[ReservedQuantity] - r.[Q] < 0 THEN 0 ELSE l.[ReservedQuantity] - r.[Q] END
FROM {stokLot} l
JOIN (SELECT [InventoryLotId], SUM([Quantity]) AS [Q] FROM {rezTablo}
      WHERE [ProductionOrderId] IN {In(manifest.Po)} AND [ReleasedDate] IS NULL
      GROUP BY [InventoryLotId]) r ON r.[InventoryLotId] = l.[Id];", ct);

            // 2) Demo satırları, silme planının sırasıyla. Bir FK ihlali tüm işlemi geri alır.
            foreach (var (_, tablo, koşul) in silmePlani)
            {
                // Affected rows are summed, and a table counts as touched even when its delete
                // removed nothing.
                var silinen = await ctx.Database.ExecuteSqlRawAsync($"DELETE FROM {tablo} WHERE {koşul};", ct);
                rapor.SilinenSatir += silinen;
                rapor.DokunulanTablo++;
            }

            // 3) Ana depo bayrağı yalnız manifest'te kayıtlı depo için geri alınır.
            if (manifest.AnaDepo is int anaDepoId)
            {
                // The row count is not checked, so the report says the flag was reverted even if
                // no warehouse row matched.
                await ctx.Database.ExecuteSqlRawAsync($"UPDATE {depoTablo} SET [IsMainWarehouse] = 0 WHERE [Id] = {anaDepoId};", ct);
                rapor.AnaDepoBayragiGeriAlindi = true;
            }

            // 4) Dolu bayrağı: çalışma kümesindeki lokasyonlarda artık aktif, dolu lot yoksa boşaltılır.
            if (calismaKumesi.Count > 0)
            {
                // A location is freed only if it is still marked occupied and holds no active lot
                // with a quantity above zero. A location that also holds another active lot of
                // quantity 2 stays occupied.
                rapor.DuzeltilenLokasyon = await ctx.Database.ExecuteSqlRawAsync($@"
UPDATE {yerTablo} SET [IsOccupied] = 0
WHERE [Id] IN {In(calismaKumesi)} AND [IsOccupied] = 1
  AND NOT EXISTS (SELECT 1 FROM {stokLot} il
                  WHERE il.[LocationId] = {yerTablo}.[Id] AND il.[Quantity] > 0 AND il.[IsActive] = 1);", ct);
            }

            // 5) Silinemeyen demo lotları kaldıysa rapora not düşülür.
            var kalan = await ctx.Database.SqlQueryRaw<long>(
                    $"SELECT COUNT_BIG(*) AS [Value] FROM {stokLot} WHERE [Id] IN {In(manifest.Lot)} OR [ProductId] IN {In(manifest.Urun)}")
                .FirstOrDefaultAsync(ct);
            // The count includes lots matched only by product id.
            if (kalan > 0)
                rapor.Notlar.Add($"{kalan} demo lotu satış/sevk belgelerine bağlı olduğu için SİLİNEMEDİ "
                    + "(fatura/irsaliye/iade/çıkış listesi kalemi). Önce o belgeler kaldırılmalı.");

            // Üretim hattı hâlâ duruyorsa yalnız not düşülür.
            if (manifest.Hat.Count > 0)
            {
                // This count only adds a note; leftover lines do not affect TamTemizlik.
                var hat = await ctx.Database.SqlQueryRaw<long>(
                        "SELECT COUNT_BIG(*) AS [Value] FROM " + Tablo(ctx, typeof(CYRIVIA.Domain.Entities.Production.ProductionLine))
                        + " WHERE [Id] IN " + In(manifest.Hat))
                    .FirstOrDefaultAsync(ct);
                if (hat > 0)
                    rapor.Notlar.Add("Demo üretim hattı başka kayıtlara bağlı olduğu için silinmedi (paketleme emri / plan kalemi / "
                        + "iş merkezi / kapasite / OEE). Zaten her açılışta yeniden oluşturuluyor — kalması zararsızdır.");
            }

            // Completeness depends only on leftover lots.
            rapor.TamTemizlik = kalan == 0;

            if (rapor.TamTemizlik)
            {
                // Tam temizlik → manifest ayarı da silinir: bir sonraki açılış demoyu
                // baştan oluştursun.
                await ctx.Database.ExecuteSqlRawAsync(
                    $"DELETE FROM {ayarTablo} WHERE [SettingKey] = '{ManifestKey}';", ct);
            }
            else
            {
                // The manifest is kept so that a rerun still knows which rows are demo rows.
                rapor.Notlar.Add("Manifest KORUNDU — engel kaldırıldıktan sonra SİL tekrar çalıştırılabilir.");
            }

            await tx.CommitAsync(ct);

            _logger.LogInformation("Demo verisi temizlendi ({Etiket}): {Satir} satır.", Etiket, rapor.SilinenSatir);
            return Result<DemoTemizlikRapor>.Success(rapor);
        }
        catch (Exception ex)
        {
            // Rolling back also restores the reservation quantities changed in step 1, which is
            // why the failure message can say nothing was deleted.
            await tx.RollbackAsync(ct);
            _logger.LogError(ex, "Demo temizlik hatası (geri alındı).");
            return Result<DemoTemizlikRapor>.Failure($"Temizlik hatası (geri alındı, hiçbir şey silinmedi): {ex.Message}");
        }
    }
}
