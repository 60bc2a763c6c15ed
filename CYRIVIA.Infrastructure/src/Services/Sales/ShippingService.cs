/*
 * Sevkiyat operations that use DeliveryNote rows in place of a separate shipment table. Each
 * database-backed method creates its own context from the factory, loads one DeliveryNote by id,
 * changes fields, saves, logs, and turns any exception into a failed Result. The day summary
 * groups today's delivery notes into one summary row. Update, start, route optimization, detail,
 * vehicle and driver calls return fixed values without touching the database.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Sevkiyat ve araç rotası servisi implementasyonu
/// İrsaliye/DeliveryNote tablosunu kullanır
/// </summary>
public class ShippingService : IShippingService
{
    /// <summary>
    /// Every method that needs the database creates and disposes its own context, so no context is
    /// shared between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly ILogger<ShippingService> _logger;

    public ShippingService(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        ILogger<ShippingService> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    /// <summary>
    /// Writes nothing to the database. It generates and logs a shipment number but does not return
    /// it, and the result is always Success(1) unless context creation or number generation throws.
    /// </summary>
    public async Task<Result<int>> CreateShipmentAsync(ShipmentDto shipment, int userId, CancellationToken ct = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(ct);

            // Generate shipment number
            var shipmentNumber = await GenerateShipmentNumberAsync(context, ct);

            _logger.LogInformation("Sevkiyat oluşturuldu: {ShipmentNumber}, Tarih: {Date}",
                shipmentNumber, shipment.PlannedDate);

            return Result<int>.Success(1);
        }
        catch (Exception ex)
        {
            // Also catches OperationCanceledException, so a cancelled token becomes a failed
            // Result rather than a thrown exception.
            _logger.LogError(ex, "Sevkiyat oluşturulurken hata");
            return Result<int>.Failure($"Sevkiyat oluşturulamadı: {ex.Message}");
        }
    }

    /// <summary>
    /// Contains no await, so it completes synchronously and only logs the id from the DTO.
    /// </summary>
    public async Task<Result> UpdateShipmentAsync(ShipmentDto shipment, int userId, CancellationToken ct = default)
    {
        _logger.LogInformation("Sevkiyat güncellendi: {Id}", shipment.Id);
        return Result.Success();
    }

    /// <summary>
    /// Only stamps the modification fields on the delivery note. The shipmentId appears only in the
    /// log message.
    /// </summary>
    public async Task<Result> AddDeliveryNoteToShipmentAsync(int shipmentId, int deliveryNoteId, int userId, CancellationToken ct = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(ct);

            var deliveryNote = await context.Set<DeliveryNote>()
                .FirstOrDefaultAsync(d => d.Id == deliveryNoteId, ct);

            // A missing note returns a failure before any change, so nothing is saved.
            if (deliveryNote == null)
            {
                return Result.Failure($"İrsaliye bulunamadı: {deliveryNoteId}");
            }

            deliveryNote.ModifiedBy = userId;
            deliveryNote.ModifiedDate = DateTime.UtcNow;

            // The entity was loaded with change tracking, so this persists the field changes made
            // above.
            await context.SaveChangesAsync(ct);

            _logger.LogInformation("İrsaliye sevkiyata eklendi: DN={DeliveryNoteId}, Shipment={ShipmentId}",
                deliveryNoteId, shipmentId);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "İrsaliye sevkiyata eklenirken hata");
            return Result.Failure($"Hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Ignores driverId and userId apart from logging, and always succeeds.
    /// </summary>
    public async Task<Result> StartShipmentAsync(int shipmentId, int driverId, int userId, CancellationToken ct = default)
    {
        _logger.LogInformation("Sevkiyat başlatıldı: {ShipmentId}, Sürücü: {DriverId}", shipmentId, driverId);
        return Result.Success();
    }

    public async Task<Result> CompleteDeliveryAsync(CompleteDeliveryDto delivery, int userId, CancellationToken ct = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(ct);

            var deliveryNote = await context.Set<DeliveryNote>()
                .FirstOrDefaultAsync(d => d.Id == delivery.DeliveryNoteId, ct);

            if (deliveryNote == null)
            {
                return Result.Failure($"İrsaliye bulunamadı: {delivery.DeliveryNoteId}");
            }

            // The delivered time comes from the DTO as given, while ModifiedDate uses the server's
            // UTC clock.
            deliveryNote.DeliveredDate = delivery.DeliveryTime;
            deliveryNote.ReceiverName = delivery.ReceivedBy;
            deliveryNote.Status = DeliveryNoteStatus.Delivered;
            deliveryNote.ModifiedBy = userId;
            deliveryNote.ModifiedDate = DateTime.UtcNow;

            await context.SaveChangesAsync(ct);

            _logger.LogInformation("Teslimat tamamlandı: {DeliveryNoteId}", delivery.DeliveryNoteId);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Teslimat tamamlanırken hata");
            return Result.Failure($"Hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Marks the note Returned and appends the return reason to its notes. Success always carries 1
    /// rather than a new record id.
    /// </summary>
    public async Task<Result<int>> RecordReturnAsync(DeliveryReturnDto returnInfo, int userId, CancellationToken ct = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(ct);

            var deliveryNote = await context.Set<DeliveryNote>()
                .FirstOrDefaultAsync(d => d.Id == returnInfo.DeliveryNoteId, ct);

            if (deliveryNote == null)
            {
                return Result<int>.Failure($"İrsaliye bulunamadı: {returnInfo.DeliveryNoteId}");
            }

            deliveryNote.Status = DeliveryNoteStatus.Returned;
            // Example: Notes "abc" and Reason "x" give "abc\n[İade: x]". A null Notes or Reason
            // concatenates as empty, so a null Notes yields a value starting with the newline.
            deliveryNote.Notes = deliveryNote.Notes + "\n[İade: " + returnInfo.Reason + "]";
            deliveryNote.ModifiedBy = userId;
            deliveryNote.ModifiedDate = DateTime.UtcNow;

            await context.SaveChangesAsync(ct);

            _logger.LogInformation("İade kaydedildi: {DeliveryNoteId}", returnInfo.DeliveryNoteId);

            return Result<int>.Success(1);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "İade kaydedilirken hata");
            return Result<int>.Failure($"Hata: {ex.Message}");
        }
    }

    public async Task<Result<List<ShipmentSummaryDto>>> GetTodaysShipmentsAsync(CancellationToken ct = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(ct);

            // This is the local date, while GenerateShipmentNumberAsync uses UTC, so near midnight
            // the two date stamps can differ.
            var today = DateTime.Today;

            // Use DeliveryNotes as pseudo-shipments for today
            var deliveryNotes = await context.Set<DeliveryNote>()
                .Where(d => d.DeliveryDate.Date == today)
                .ToListAsync(ct);

            // Always produces exactly one summary, even when no notes match. Example: 5 notes
            // today with 2 Delivered give DeliveryCount 5 and CompletedDeliveryCount 2. The
            // Delivered count runs in memory on the loaded list.
            var summary = new ShipmentSummaryDto
            {
                Id = 0,
                ShipmentNumber = $"SEV-{today:yyyyMMdd}",
                PlannedDate = today,
                Status = ShipmentStatus.InTransit,
                DeliveryCount = deliveryNotes.Count,
                CompletedDeliveryCount = deliveryNotes.Count(d => d.Status == DeliveryNoteStatus.Delivered),
                TotalValue = 0
            };

            return Result<List<ShipmentSummaryDto>>.Success(new List<ShipmentSummaryDto> { summary });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bugünün sevkiyatları alınırken hata");
            return Result<List<ShipmentSummaryDto>>.Failure($"Hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Ignores shipmentId and always returns sequence 1 to 5, distance 45.5, three hours and no
    /// stops.
    /// </summary>
    public async Task<Result<RouteOptimizationResult>> OptimizeRouteAsync(int shipmentId, CancellationToken ct = default)
    {
        return Result<RouteOptimizationResult>.Success(new RouteOptimizationResult
        {
            OptimizedSequence = new List<int> { 1, 2, 3, 4, 5 },
            EstimatedDistance = 45.5m,
            EstimatedDuration = new TimeSpan(3, 0, 0),
            Stops = new List<RouteStop>()
        });
    }

    /// <summary>
    /// The number is the id zero-padded to six digits, so 42 gives "SEV-000042". The delivery list
    /// is always empty.
    /// </summary>
    public async Task<Result<ShipmentDetailDto>> GetShipmentDetailAsync(int shipmentId, CancellationToken ct = default)
    {
        // Return placeholder detail for the pseudo-shipment
        return Result<ShipmentDetailDto>.Success(new ShipmentDetailDto
        {
            Id = shipmentId,
            ShipmentNumber = $"SEV-{shipmentId:D6}",
            PlannedDate = DateTime.Today,
            Status = ShipmentStatus.Planned,
            Deliveries = new List<ShipmentDeliveryDto>()
        });
    }

    /// <summary>
    /// The three-vehicle list is rebuilt on each call, so filtering never changes shared state.
    /// </summary>
    public async Task<Result<List<VehicleDto>>> GetVehiclesAsync(bool availableOnly = false, CancellationToken ct = default)
    {
        // Static sample data
        var vehicles = new List<VehicleDto>
        {
            new VehicleDto { Id = 1, PlateNumber = "34 ABC 123", VehicleType = "Kamyonet", Capacity = 2000, IsRefrigerated = true, IsAvailable = true },
            new VehicleDto { Id = 2, PlateNumber = "34 DEF 456", VehicleType = "Kamyon", Capacity = 5000, IsRefrigerated = true, IsAvailable = true },
            new VehicleDto { Id = 3, PlateNumber = "34 GHI 789", VehicleType = "TIR", Capacity = 15000, IsRefrigerated = false, IsAvailable = false }
        };

        // With availableOnly set, vehicle 3 is dropped, leaving ids 1 and 2.
        if (availableOnly)
            vehicles = vehicles.Where(v => v.IsAvailable).ToList();

        return Result<List<VehicleDto>>.Success(vehicles);
    }

    public async Task<Result<List<DriverDto>>> GetDriversAsync(bool availableOnly = false, CancellationToken ct = default)
    {
        // Static sample data
        var drivers = new List<DriverDto>
        {
            new DriverDto { Id = 1, FullName = "Örnek Sürücü 1", PhoneNumber = "0500 000 0001", IsAvailable = true },
            new DriverDto { Id = 2, FullName = "Örnek Sürücü 2", PhoneNumber = "0500 000 0002", IsAvailable = true },
            new DriverDto { Id = 3, FullName = "Örnek Sürücü 3", PhoneNumber = "0500 000 0003", IsAvailable = false }
        };

        // With availableOnly set, driver 3 is dropped, leaving ids 1 and 2.
        if (availableOnly)
            drivers = drivers.Where(d => d.IsAvailable).ToList();

        return Result<List<DriverDto>>.Success(drivers);
    }

    /// <summary>
    /// Builds "SEV-" plus the UTC date as yyyyMMdd plus the first four characters of a new GUID in
    /// upper case. Those characters are hex digits, giving 65,536 possible suffixes per day. It
    /// contains no await.
    /// </summary>
    private async Task<string> GenerateShipmentNumberAsync(CyriviaDbContext context, CancellationToken ct)
    {
        var today = DateTime.UtcNow;
        return $"SEV-{today:yyyyMMdd}-{Guid.NewGuid().ToString().Substring(0, 4).ToUpper()}";
    }
}
