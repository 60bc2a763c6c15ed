/*
 * Releases a production plan by opening a production order or a packaging order for each eligible
 * line, then storing the new order id on that line. ReleasePlanAsync loads the plan and its lines
 * from a fresh context and picks a BOM for each line, falling back to the MRP service's active
 * BOM. It hands order creation to the production or packaging order service and collects counts
 * and per-line errors in a result DTO. Line changes are persisted together at the end, after every
 * line has been attempted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.DTOs.Production;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Infrastructure.Services.Production
{
    /// <summary>
    /// Production plan release service coordinating MRP analysis and order generation.
    /// </summary>
    public class PlanReleaseService : IPlanReleaseService
    {
        /// <summary>
        /// Only the factory is used to open a context; the order, packaging order and MRP services
        /// are held for release steps and are not called in the code here.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
        /// <summary>
        /// Called by ReleasePlanAsync to create production orders for non-packaging lines.
        /// </summary>
        private readonly IProductionOrderService _orderService;
        /// <summary>
        /// Called by ReleasePlanAsync to create packaging orders from a BOM.
        /// </summary>
        private readonly IPackagingOrderService _packagingOrderService;
        /// <summary>
        /// Used by ReleasePlanAsync to look up a product's active BOM when a line has none.
        /// </summary>
        private readonly IMRPService _mrpService;
        private readonly ILogger<PlanReleaseService> _logger;

        /// <summary>
        /// All five dependencies come in through the constructor and are stored exactly as
        /// received, with no null checks.
        /// </summary>
        public PlanReleaseService(
            IDbContextFactory<CyriviaDbContext> contextFactory,
            IProductionOrderService orderService,
            IPackagingOrderService packagingOrderService,
            IMRPService mrpService,
            ILogger<PlanReleaseService> logger)
        {
            _contextFactory = contextFactory;
            _orderService = orderService;
            _packagingOrderService = packagingOrderService;
            _mrpService = mrpService;
            _logger = logger;
        }

        /// <summary>
        /// Planın emri olmayan satırlarından emir açar: üretim satırı (LineKind 1) için üretim emri,
        /// paketleme satırı (2) için paketleme reçetesinden paketleme emri. Reçetesi verilmemiş
        /// satıra ürünün aktif reçetesi (paketlemede "Packaging" tipli) bulunur. Emri zaten olan
        /// satır atlanır; onlyConfirmed ise onaylanmamış satırlar da işlenmez. Bir satırın hatası
        /// diğerlerini durdurmaz, Hatalar listesine yazılır.
        /// </summary>
        public async Task<Result<PlanReleaseResultDto>> ReleasePlanAsync(int planId, bool onlyConfirmed, CancellationToken cancellationToken = default)
        {
            // The context lives for the whole call, so the line entities loaded through it stay
            // tracked until the final save.
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            var plan = await context.ProductionPlans.Include(p => p.Details)
                .FirstOrDefaultAsync(p => p.Id == planId, cancellationToken);
            // A missing plan is the only case that returns Failure; problems on individual lines
            // are reported inside a successful result.
            if (plan == null)
                return Result<PlanReleaseResultDto>.Failure($"Üretim planı bulunamadı: {planId}");

            var sonuc = new PlanReleaseResultDto();
            // Soft-deleted lines are ignored, and LineNumber order fixes the order in which orders
            // are created and errors are listed.
            foreach (var satir in plan.Details.Where(d => !d.IsDeleted).OrderBy(d => d.LineNumber))
            {
                // Checking both order ids means releasing the same plan again never opens a second
                // order for a line that already has one.
                if (satir.ProductionOrderId.HasValue || satir.PackagingOrderId.HasValue)
                {
                    sonuc.AtlananSayisi++;
                    continue;
                }
                // A line skipped here is not counted anywhere, neither as skipped nor as an error.
                if (onlyConfirmed && !satir.IsConfirmed)
                    continue;

                // Only the Paketleme kind takes the packaging branch; every other LineKind value
                // is sent to the production branch.
                var paketleme = satir.LineKind == (int)PlanLineKind.Paketleme;
                var bomId = satir.BOMId;
                if (bomId == null)
                {
                    // Packaging lines ask for a BOM filtered to "Packaging", while production
                    // lines pass null as the type.
                    var aktif = await _mrpService.GetActiveBOMIdAsync(satir.ProductId, paketleme ? "Packaging" : null, cancellationToken);
                    // A failed lookup is treated like a missing BOM, and its error message is
                    // dropped in favour of the generic message below.
                    bomId = aktif.IsSuccess ? aktif.Data : null;
                }
                if (bomId == null)
                {
                    sonuc.Hatalar.Add($"Satır {satir.LineNumber}: ürün için aktif reçete yok.");
                    continue;
                }

                if (paketleme)
                {
                    var emir = await _packagingOrderService.CreateFromBomAsync(new CreatePackagingOrderFromBomDto
                    {
                        BOMId = bomId.Value,
                        ProductionPlanId = plan.Id,
                        PlannedStartDate = satir.PlannedStartDate,
                        PlannedEndDate = satir.PlannedEndDate,
                        ShiftId = satir.ShiftId,
                        WorkCenterId = satir.WorkCenterId,
                        ProductionLineId = satir.ProductionLineId,
                        Priority = satir.Priority,
                        Notes = $"Plan {plan.PlanNumber} satır {satir.LineNumber}"
                    }, cancellationToken);
                    // On failure the line keeps no order id and stays unreleased, so a later
                    // release retries it.
                    if (!emir.IsSuccess)
                    {
                        sonuc.Hatalar.Add($"Satır {satir.LineNumber}: {emir.ErrorMessage}");
                        continue;
                    }
                    // The packaging service's Data is used directly as the order id.
                    satir.PackagingOrderId = emir.Data;
                    sonuc.PaketlemeEmriSayisi++;
                }
                else
                {
                    var emir = await _orderService.CreateOrderAsync(new CreateProductionOrderDto
                    {
                        ProductId = satir.ProductId,
                        BOMId = bomId.Value,
                        PlannedQuantity = satir.PlannedQuantity,
                        UnitId = satir.UnitId,
                        ProductionLineId = satir.ProductionLineId,
                        RoutingId = satir.RoutingId,
                        PlannedStartDate = satir.PlannedStartDate,
                        PlannedEndDate = satir.PlannedEndDate,
                        Priority = satir.Priority,
                        ShiftId = satir.ShiftId,
                        IsPlanned = true,
                        Notes = $"Plan {plan.PlanNumber} satır {satir.LineNumber}"
                    }, cancellationToken);
                    // The production service returns an order object, so a success carrying null
                    // Data is also treated as a failure.
                    if (!emir.IsSuccess || emir.Data == null)
                    {
                        sonuc.Hatalar.Add($"Satır {satir.LineNumber}: {emir.ErrorMessage}");
                        continue;
                    }
                    satir.ProductionOrderId = emir.Data.Id;
                    sonuc.UretimEmriSayisi++;
                }
                // Reached only after either branch has created an order; the timestamp below uses
                // local time.
                satir.IsReleased = true;
                satir.ReleasedAt = DateTime.Now;
            }

            // The plan is saved and Success is returned even when every line failed.
            await context.SaveChangesAsync(cancellationToken);
            // The log entry carries the plan number and the DTO's Ozet value.
            _logger.LogInformation("Plan {PlanNumber} serbest bırakıldı: {Ozet}", plan.PlanNumber, sonuc.Ozet);
            return Result<PlanReleaseResultDto>.Success(sonuc);
        }
    }
}
