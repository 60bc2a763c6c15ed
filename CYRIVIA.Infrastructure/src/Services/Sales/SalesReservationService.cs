/*
 * Wraps the sales-order reservation operations of SalesReservationEngine (reserve, release, list
 * open reservations, lot swap) so that each call gets its own DbContext from the factory. Writing
 * operations also run inside a database transaction, and SaveChanges and Commit are called only
 * after the engine returns. The outcome becomes a Result, and exceptions are logged and turned
 * into failure results instead of being rethrown. The expired-reservation sweep first selects
 * qualifying order IDs, then releases each order in its own transaction on one shared context, so
 * a failing order does not stop the rest.
 */
using CYRIVIA.Application.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Satış Siparişi — Stok rezervasyon orkestrasyonu.
/// <see cref="SalesReservationEngine"/> üzerinden kendi işlemcisiyle rezerv/çöz/listele.
/// </summary>
public class SalesReservationService(
    IDbContextFactory<CyriviaDbContext> contextFactory,
    ILogger<SalesReservationService> logger) : ISalesReservationService
{
    /// <summary>
    /// If the engine, SaveChanges or Commit throws, the commit is skipped and disposing the
    /// uncommitted transaction rolls it back, so a partial reservation is never kept.
    /// </summary>
    public async Task<Result<RezervSonucu>> RezerveEtAsync(int salesOrderId, int? userId, CancellationToken ct = default)
    {
        try
        {
            await using var ctx = await contextFactory.CreateDbContextAsync(ct);
            await using var tx = await ctx.Database.BeginTransactionAsync(ct);

            var sonuc = await SalesReservationEngine.RezerveEtAsync(ctx, salesOrderId, userId, ct);

            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            // A null or empty warning text gives a plain Success; any other text goes out with the
            // result through SuccessWithWarning.
            var uyari = sonuc.UyariMetni();
            return string.IsNullOrEmpty(uyari)
                ? Result<RezervSonucu>.Success(sonuc)
                : Result<RezervSonucu>.SuccessWithWarning(sonuc, uyari);
        }
        catch (DbUpdateException dbEx) when (IsUniqueViolation(dbEx))
        {
            // İki eşzamanlı rezervasyon aynı siparişi yarıştı; ikincisi birincisinin
            // yarattığı "ReleasedDate IS NULL" kaydını yakaladı (okur-sonra-yaz
            // sınıfı). Sipariş artık rezerve — idempotent başarı.
            logger.LogInformation(dbEx, "Satış rezervasyonu yarışı: sipariş {Id} başka bir işlemce rezerve edildi.", salesOrderId);
            // The losing attempt's engine result is gone, so a new result is built with only
            // SalesOrderId and ZatenRezerveEdilmis set.
            return Result<RezervSonucu>.Success(new RezervSonucu { SalesOrderId = salesOrderId, ZatenRezerveEdilmis = true });
        }
        catch (DbUpdateConcurrencyException dbEx)
        {
            // DbUpdateConcurrencyException derives from DbUpdateException, but the earlier filter
            // only catches unique violations, so concurrency conflicts fall through to this
            // handler.
            logger.LogWarning(dbEx, "Satış rezervasyonu eşzamanlılık çakışması: sipariş {Id}", salesOrderId);
            return Result<RezervSonucu>.Failure("Stok aynı anda başka bir işlem tarafından değiştirildi. Lütfen tekrar deneyin.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Satış rezervasyonu yazılırken hata: sipariş {Id}", salesOrderId);
            // The raw exception message is appended to the failure text returned to the caller.
            return Result<RezervSonucu>.Failure("Stok rezervasyonu yapılırken hata oluştu: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the count reported by the engine, using the same engine, save and commit order as
    /// reserving.
    /// </summary>
    public async Task<Result<int>> CozAsync(int salesOrderId, string? reason, CancellationToken ct = default)
    {
        try
        {
            await using var ctx = await contextFactory.CreateDbContextAsync(ct);
            await using var tx = await ctx.Database.BeginTransactionAsync(ct);

            var adet = await SalesReservationEngine.CozAsync(ctx, salesOrderId, reason, ct);

            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            return Result<int>.Success(adet);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Satış rezervasyonu çözülürken hata: sipariş {Id}", salesOrderId);
            return Result<int>.Failure("Stok rezervasyonu çözülürken hata oluştu: " + ex.Message);
        }
    }

    /// <summary>
    /// Read-only path: no transaction and no SaveChanges.
    /// </summary>
    public async Task<Result<List<AcikRezervSatiri>>> AcikRezervleriGetirAsync(int salesOrderId, CancellationToken ct = default)
    {
        try
        {
            await using var ctx = await contextFactory.CreateDbContextAsync(ct);
            var satirlar = await SalesReservationEngine.AcikRezervleriGetirAsync(ctx, salesOrderId, ct);
            return Result<List<AcikRezervSatiri>>.Success(satirlar);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Açık satış rezervleri getirilirken hata: sipariş {Id}", salesOrderId);
            return Result<List<AcikRezervSatiri>>.Failure("Açık rezervler getirilirken hata oluştu: " + ex.Message);
        }
    }

    public async Task<Result<int>> SuresiGecenleriCozAsync(int gunTolerans, CancellationToken ct = default)
    {
        try
        {
            await using var ctx = await contextFactory.CreateDbContextAsync(ct);

            // Math.Abs makes a tolerance of 3 and of -3 behave the same. On a given day D the
            // threshold is D minus 3 days, and only orders whose requested delivery date is
            // strictly earlier than that qualify.
            var esik = DateTime.Today.AddDays(-Math.Abs(gunTolerans));
            // Only IDs are read, so tracking is off. The lower bound keeps unset or default
            // delivery dates out of the sweep. Orders where any non-deleted line has shipped
            // quantity are skipped. At least one reservation with no ReleasedDate must exist.
            var siparisIdleri = await ctx.SalesOrders.AsNoTracking()
                .Where(o => !o.IsDeleted
                           && o.Status == OrderStatus.Confirmed
                           && o.RequestedDeliveryDate > SuresiGecmeTabani
                           && o.RequestedDeliveryDate < esik
                           && !o.Details.Any(d => !d.IsDeleted && d.ShippedQuantity > 0)
                           && ctx.SalesOrderReservations.Any(r => r.SalesOrderId == o.Id
                               && r.ReleasedDate == null))
                .Select(o => o.Id)
                .ToListAsync(ct);

            if (siparisIdleri.Count == 0) return Result<int>.Success(0);

            // Counts only orders for which the engine reported more than zero released rows;
            // failed or no-op orders are not counted.
            int atlanan = 0;
            foreach (var siparisId in siparisIdleri)
            {
                // The context is shared across iterations, but each order commits or rolls back on
                // its own.
                await using var tx = await ctx.Database.BeginTransactionAsync(ct);
                try
                {
                    var adet = await SalesReservationEngine.CozAsync(ctx, siparisId, "EXPIRED", ct);
                    await ctx.SaveChangesAsync(ct);
                    await tx.CommitAsync(ct);
                    if (adet > 0) atlanan++;
                }
                catch (Exception ex)
                {
                    // Rolling back and then clearing the change tracker drops entities staged by
                    // the failed order, so the next iteration's SaveChanges does not try to write
                    // them again.
                    await tx.RollbackAsync(ct);
                    ctx.ChangeTracker.Clear();
                    logger.LogWarning(ex, "Süresi geçen rezerv çözülemedi: sipariş {Id}", siparisId);
                }
            }

            if (atlanan > 0)
                logger.LogInformation("Süresi geçen satış rezervasyonu çözüldü: {Adet} sipariş.", atlanan);
            // Per-order failures are only logged, so the sweep still reports Success with the
            // count of released orders.
            return Result<int>.Success(atlanan);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Süresi geçen rezervler süpürülürken hata.");
            return Result<int>.Failure("Süresi geçen rezervler süpürülürken hata oluştu: " + ex.Message);
        }
    }

    /// <summary>İstemci tarihi gelmediğinde "süresi geçmiş" sorgusu her siparişi etkilemesin diye
    /// bu eşiğin altındaki tarihler (tanımsız/varsayılan girdiler) hiçbir siparişi tetiklemez.</summary>
    private static readonly DateTime SuresiGecmeTabani = new DateTime(2000, 1, 1);

    /// <summary>
    /// Moves reserved quantity for one order line from the old lot to the new lot and returns the
    /// amount moved, in lot units.
    /// </summary>
    public async Task<Result<decimal>> LotTakasAsync(
        int salesOrderId, int salesOrderDetailId, int eskiLotId, int yeniLotId,
        decimal miktarLotBiriminde, int? userId, CancellationToken ct = default)
    {
        try
        {
            await using var ctx = await contextFactory.CreateDbContextAsync(ct);
            await using var tx = await ctx.Database.BeginTransactionAsync(ct);

            var tasinan = await SalesReservationEngine.LotTakasAsync(
                ctx, salesOrderId, salesOrderDetailId, eskiLotId, yeniLotId, miktarLotBiriminde, userId, ct);

            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            // A zero result means nothing was moved, so nothing is logged.
            if (tasinan > 0m)
                logger.LogInformation("Lot takası: sipariş {Order} satır {Line}, lot {Eski} → {Yeni}, {Miktar}.",
                    salesOrderId, salesOrderDetailId, eskiLotId, yeniLotId, tasinan);

            return Result<decimal>.Success(tasinan);
        }
        catch (DbUpdateException dbEx) when (IsUniqueViolation(dbEx))
        {
            // Eşzamanlı çift çalışmada sonuçta özdeş durumda rezerv kaydı zaten var —
            // savunma olarak no-op. Kısmi ilerleme olarak sayılmaz.
            logger.LogWarning("Lot takası yarışı: sipariş {Order} satır {Line} — no-op.", salesOrderId, salesOrderDetailId);
            // Reported as success with zero moved, so the caller sees no progress rather than an
            // error.
            return Result<decimal>.Success(0m);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Lot takası başarısız: sipariş {Order} satır {Line}.", salesOrderId, salesOrderDetailId);
            return Result<decimal>.Failure("Lot takası yapılamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Benzersizlik ihlali sınıflaması — servis katmanı <see cref="DbErrors"/> kullanır.
    /// </summary>
    private static bool IsUniqueViolation(DbUpdateException ex)
        => DbErrors.IsUniqueViolation(ex);
}
