/*
 * Moves one inventory lot to another shelf inside its own warehouse. It validates the target,
 * applies the quality-to-zone rule, and keeps shelf occupancy flags and the movement log in step.
 * MoveLotAsync loads the lot and the target through one context, runs its checks in a fixed order,
 * updates both shelves, adds a LocationMovement, and saves everything in a single
 * SaveChangesAsync. The static helpers take the caller's context, so other services can apply the
 * same zone rule and log their moves inside their own save.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

/// <summary>
/// Bir lotun aynı depoda başka bir rafa taşınması. Kalite↔zon kuralı ve raf hareket günlüğü
/// (LocationMovement) burada tutulur; sevk alanı ve iade kabulü de aynı yardımcıları kullanır.
/// </summary>
public class LocationTransferService : ILocationTransferService
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly ILogger<LocationTransferService>? _logger;

    public LocationTransferService(IDbContextFactory<CyriviaDbContext> contextFactory, ILogger<LocationTransferService>? logger = null)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    /// <summary>Başarıda Data hedef rafın kodudur.</summary>
    public async Task<Result<string>> MoveLotAsync(int lotId, int toLocationId, string? movedBy = null, string source = "DESKTOP", CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            var lot = await context.Set<InventoryLot>().FirstOrDefaultAsync(l => l.Id == lotId && !l.IsDeleted, cancellationToken);
            if (lot == null)
                return Result<string>.Failure("Lot bulunamadı.");
            var hedef = await context.WarehouseLocations
                .FirstOrDefaultAsync(wl => wl.Id == toLocationId && wl.IsActive && !wl.IsDeleted, cancellationToken);
            if (hedef == null)
                return Result<string>.Failure("Hedef lokasyon bulunamadı veya pasif.");
            // Falls back to the Id as text when the shelf has no code; this text is also the
            // success value.
            var hedefKod = hedef.LocationCode ?? hedef.Id.ToString();
            // Checks run in a fixed order, so a lot already on the target shelf reports that first
            // even if later checks would also fail.
            if (lot.LocationId == toLocationId)
                return Result<string>.Failure($"Lot zaten {hedefKod} lokasyonunda.");
            if (hedef.WarehouseId != lot.WarehouseId)
                return Result<string>.Failure("Hedef lokasyon lotun deposunda değil — depolar arası taşıma için stok transferi kullanın.");
            if (lot.Quantity <= 0)
                return Result<string>.Failure($"'{lot.LotNumber}' lotunda taşınacak miktar yok.");
            var ihlal = ZoneKaliteIhlali(lot.QualityStatus, hedef.Zone);
            if (ihlal != null)
                return Result<string>.Failure(ihlal);

            // The old location may be null for a lot not yet on a shelf; in that case there is no
            // shelf to free.
            var eski = lot.LocationId;
            lot.LocationId = toLocationId;
            lot.ModifiedDate = DateTime.UtcNow;
            // The target is marked occupied whether or not other lots are already on it.
            hedef.IsOccupied = true;
            if (eski.HasValue)
            {
                var eskiId = eski.Value;
                // The lot's new LocationId is not saved yet, so the database still shows the lot
                // on the old shelf. Excluding its own Id stops it counting as a remaining
                // occupant. The old shelf stays occupied only if another lot matching RaftaDuruyor
                // is still there.
                var dolu = await context.Set<InventoryLot>()
                    .Where(InventoryLotPredicates.RaftaDuruyor)
                    .AnyAsync(l => l.LocationId == eskiId && l.Id != lot.Id, cancellationToken);
                if (!dolu)
                {
                    var eskiRaf = await context.WarehouseLocations.FirstOrDefaultAsync(wl => wl.Id == eskiId, cancellationToken);
                    if (eskiRaf != null) eskiRaf.IsOccupied = false;
                }
            }
            // The log entry is only added to the context, so it is saved together with the move or
            // not at all.
            await YazHareketGunluguAsync(context, lot.Id, lot.ProductId, eski, toLocationId, lot.Quantity, movedBy, source, cancellationToken);
            await context.SaveChangesAsync(cancellationToken);
            return Result<string>.Success(hedefKod);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Lot taşınamadı (lot #{LotId} → loc #{LocationId})", lotId, toLocationId);
            return Result<string>.Failure("Taşıma hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// Kalite durumu ile hedef bölgenin uyumu; uyumsuzsa nedeni, uyumluysa null. Onaysız lot sevk
    /// alanına giremez; reddedilmiş veya karantinadaki lot yalnız karantina alanında durur.
    /// </summary>
    public static string? ZoneKaliteIhlali(QualityStatus durum, string? zone)
    {
        // A null or blank zone becomes an empty string, and surrounding spaces and letter case of
        // the stored zone do not affect the comparison.
        var z = (zone ?? "").Trim().ToUpperInvariant();
        // The shipping check runs first, so a quarantined lot aimed at the shipping area gets the
        // shipping message.
        if (z == SpecialAreas.KeyShipping && durum != QualityStatus.Approved)
            return "Kalite onayı olmayan lot sevk alanına konamaz.";
        // For example, a rejected lot aimed at any zone other than the quarantine key, including
        // no zone at all, is refused.
        if ((durum == QualityStatus.Rejected || durum == QualityStatus.Quarantine) && z != SpecialAreas.KeyQuarantine)
            return "Reddedilmiş / karantinadaki lot yalnız karantina alanına taşınabilir.";
        return null;
    }

    /// <summary>Raf hareketini bağlama ekler; kaydetmek çağıranın işidir.</summary>
    public static Task YazHareketGunluguAsync(
        CyriviaDbContext ctx, int lotId, int productId, int? fromLocationId, int toLocationId,
        decimal quantity, string? movedBy, string? source, CancellationToken ct = default)
    {
        // Adds the entry synchronously and stamps CreatedAt in UTC; MoveLotAsync passes the lot's
        // whole quantity.
        ctx.Set<LocationMovement>().Add(new LocationMovement
        {
            InventoryLotId = lotId,
            ProductId = productId,
            FromLocationId = fromLocationId,
            ToLocationId = toLocationId,
            Quantity = quantity,
            MovedBy = movedBy,
            Source = source,
            CreatedAt = DateTime.UtcNow
        });
        return Task.CompletedTask;
    }

    /// <summary>Günlük kaydı asıl işlemi bozmasın diye hatayı yutar; eklendiyse true.</summary>
    public static async Task<bool> TryYazHareketGunluguAsync(
        CyriviaDbContext ctx, int lotId, int productId, int? fromLocationId, int toLocationId,
        decimal quantity, string? performedBy, string? movementType, CancellationToken ct = default)
    {
        try
        {
            // performedBy is stored as MovedBy, and movementType is stored as Source.
            await YazHareketGunluguAsync(ctx, lotId, productId, fromLocationId, toLocationId, quantity, performedBy, movementType, ct);
            return true;
        }
        catch
        {
            // Any exception from adding the entry is swallowed, so the caller sees only false and
            // can continue with its own save.
            return false;
        }
    }
}
