using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.MDM.Product.Packaging;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Data.Sequence;
using CYRIVIA.Infrastructure.Data.Seed.Sales;
using CYRIVIA.Infrastructure.Services.Dispatch;
using CYRIVIA.Infrastructure.Services.MDM.Product.Packaging;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class DispatchListService : IDispatchListService
{
    // Actual* toplamlarini su an yuklu itemlardan hesapla (palet>kasa>laft, kg brut, m3).
    // Product + 'Kasa' paketleme verisi toplu cekilir (N+1 degil).
    private async Task RecalculateActualsAsync(DispatchList liste, CancellationToken ct)
    {
        // Items that are inactive, deleted or in AktarildiPlanlamadan status do not count toward
        // the loaded totals.
        var items = liste.Items
            .Where(i => i.IsActive && !i.IsDeleted && i.ItemStatus != DispatchItemStatus.AktarildiPlanlamadan)
            .ToList();

        // With no counting items every total is reset to zero and no product query runs, so stale
        // values from an earlier load never remain.
        if (items.Count == 0)
        {
            liste.ActualCases = 0;
            liste.ActualWeightKg = 0;
            liste.ActualVolumeM3 = 0;
            liste.ActualPallets = 0;
            return;
        }

        var urunIdler = items.Select(i => i.ProductId).Distinct().ToList();

        var products = await _context.Set<CYRIVIA.Domain.Entities.MDM.Product>()
            .AsNoTracking()
            .Where(p => urunIdler.Contains(p.Id))
            .ToListAsync(ct);

        var packagings = await _context.Set<ProductPackaging>()
            .AsNoTracking()
            .Where(pp => urunIdler.Contains(pp.ProductId) &&
                         (pp.Level == PackagingLevel.Kasa || pp.Level == PackagingLevel.Palet))
            .ToListAsync(ct);

        // If a product has several case-level packaging rows, only the first one returned supplies
        // the case dimensions, and that order is not fixed by the query.
        var caseMap = packagings
            .Where(pp => pp.Level == PackagingLevel.Kasa)
            .GroupBy(pp => pp.ProductId)
            .ToDictionary(g => g.Key, g => g.First());
        // Pallet rows with a zero or negative per-parent quantity are dropped here, so they never
        // become a divisor later.
        var palletQtyByProduct = packagings
            .Where(pp => pp.Level == PackagingLevel.Palet && pp.QuantityPerParent > 0)
            .GroupBy(pp => pp.ProductId)
            .ToDictionary(g => g.Key, g => g.First().QuantityPerParent);

        var lines = new List<DispatchCapacityCalculator.LineResult>();
        foreach (var item in items)
        {
            // A product missing from the fetch still yields a line, flagged ProductMissing,
            // instead of being skipped, so its quantity stays in the totals.
            var product = products.FirstOrDefault(x => x.Id == item.ProductId);
            caseMap.TryGetValue(item.ProductId, out var caseDims);
            // When no pallet row exists, perPalletQty stays at its default and is then passed on
            // as null.
            palletQtyByProduct.TryGetValue(item.ProductId, out var perPalletQty);

            // Loaded quantity wins over prepared quantity once it is set. The case count per
            // pallet is taken from the product and from the packaging data, and each is passed as
            // null unless positive.
            lines.Add(DispatchCapacityCalculator.ComputeLine(new DispatchCapacityCalculator.LineInput
            {
                Quantity = item.LoadedQuantity ?? item.PreparedQuantity,
                UnitsPerCase = item.PackQuantitySnapshot,
                ProductPackQuantity = product?.PackQuantity,
                GrossWeightPerCaseKg = product?.GrossWeight,
                CaseLengthCm = caseDims?.Length,
                CaseWidthCm = caseDims?.Width,
                CaseHeightCm = caseDims?.Height,
                CasesPerPallet = product != null && product.CasesPerPallet > 0 ? product.CasesPerPallet : null,
                PackagingCasesPerPallet = perPalletQty > 0 ? perPalletQty : null,
                ProductMissing = product == null
            }));
        }

        var total = DispatchCapacityCalculator.Aggregate(lines);
        liste.ActualCases = total.Cases;
        liste.ActualWeightKg = total.WeightKg;
        liste.ActualVolumeM3 = total.VolumeM3;
        liste.ActualPallets = total.Pallets;
    }

    /// <summary>
    /// Mevcut doluluk uzerinden 3 senaryo (rota-bazli mevcut-filo-seed / hizli / en uygun).
    /// </summary>
    private async Task<Result<DispatchScenarioSetDto>> GetScenariosCoreAsync(DispatchScenarioRequestDto request, CancellationToken ct)
    {
        // Only pool items in HazirUyari status feed the scenarios. Any failure from the pool
        // lookup is returned unchanged.
        var poolResult = await GetPoolAsync(request.From, request.To, request.Status, ct);
        if (!poolResult.IsSuccess)
            return Result<DispatchScenarioSetDto>.Failure(poolResult.ErrorMessage!);

        var pool = poolResult.Data!;

        var lines = pool.Items
            .Where(i => i.Status == DispatchPoolStatus.HazirUyari)
            .Select(i => new DispatchScenarioPlanner.LineInput
            {
                ListeId = i.ListeId,
                ListeNo = i.ListeNo,
                ListDate = i.ListDate,
                Status = i.Status,
                Route = i.Route,
                City = i.City,
                Actual = i.Actual,
                Loaded = i.Loaded,
                LoadedSuggested = i.LoadedSuggested,
                Priority = i.Priority,
                EarliestShipDate = i.EarliestShipDate
            })
            .ToList();

        // Only active, non-deleted vehicles with Status 1 are offered to the planner.
        var vehicles = await _context.Set<CYRIVIA.Domain.Entities.Logistics.Vehicle>()
            .AsNoTracking()
            .Where(v => v.IsActive && !v.IsDeleted && v.Status == 1)
            .Include(v => v.CapacityGroup)
            .ToListAsync(ct);

        // Scenarios are planned against today's date, not the requested range.
        var uretim = DispatchScenarioPlanner.Produce(lines, vehicles, DateTime.Today, request.CriticalThreshold);

        var setup = new DispatchListSetupService(_context);

        var sonuc = new DispatchScenarioSetDto();
        foreach (var scenario in uretim.Scenarios)
        {
            var dto = new DispatchScenarioDto
            {
                Strategy = scenario.Strategy,
                StrategyLabel = DispatchScenarioPlanner.StrategyLabel(scenario.Strategy),
                Score = scenario.Score,
                Lines = scenario.Lines,
                TruckPlan = uretim.TruckPlan,
                EmptyTruckOptions = uretim.EmptyTruckOptions
            };

            // Every scenario shares the same truck plan and empty-truck options from one planner
            // run.
            foreach (var line in scenario.Lines)
                dto.LineDiffs.Add(setup.BuildLineDiff(line, vehicles));

            // Stock is checked per target order vehicle. Groups whose first line has no
            // OrderVehicle get no validation entry.
            foreach (var group in scenario.Lines.GroupBy(l => l.TargetOrderVehicleId))
            {
                var orderVehicle = group.First().OrderVehicle;
                if (orderVehicle == null)
                    continue;

                var stockValidation = DispatchTruckStockValidator.Validate(
                    orderVehicle,
                    group.ToList(),
                    setup.CreateDraftListes(group.ToList(), orderVehicle));
                dto.TruckValidations[group.Key] = new DispatchOrderVehicleValidationDto
                {
                    Messages = stockValidation.Messages,
                    Highways = stockValidation.Highways,
                    Count = stockValidation.Count
                };
            }

            sonuc.Scenarios.Add(dto);
        }

        return Result<DispatchScenarioSetDto>.Success(sonuc);
    }
}
