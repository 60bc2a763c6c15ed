/*
 * Computes material requirements from recipes (BOMs) and open orders. ExplodeBOMAsync loads a
 * recipe and walks its components recursively, scaling each quantity by batch count and scrap. The
 * tree is then flattened into leaf requirements. CalculateMaterialRequirementsAsync groups that
 * flat list per material and nets it against approved lot stock, open sales reservations and open
 * purchase quantities from GetStockInfoAsync. RunMRPAsync chains these steps: open-order demand
 * per product, its active recipe, per-product requirements, then a merged list from which
 * shortages, planned production orders and purchase requisitions are derived. Every public method
 * opens its own database context, and failures come back as failed Results rather than exceptions.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Extensions.Logging;
using DemandForecast = CYRIVIA.Application.Interfaces.Production.DemandForecast;
using PurchaseRequisition = CYRIVIA.Application.Interfaces.Production.PurchaseRequisition;

namespace CYRIVIA.Infrastructure.Services.Production;

/// <summary>
/// MRP (Material Requirements Planning) servisi
/// </summary>
public class MRPService : IMRPService
{
    /// <summary>
    /// Each public method creates and disposes its own context from this factory. The private
    /// helpers reuse the context their caller passes in, so they run inside that caller's unit of
    /// work.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly ILogger<MRPService> _logger;

    public MRPService(IDbContextFactory<CyriviaDbContext> contextFactory, ILogger<MRPService> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    /// <summary>
    /// BOM'u patlatır
    /// </summary>
    public async Task<Result<BOMExplosionResult>> ExplodeBOMAsync(
        int bomId,
        decimal quantity,
        int levels = 99,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The recursive explosion and every stock query in it use this same context, which is
            // disposed when the method returns.
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Only the top recipe is loaded with its component products and units here. Each
            // sub-recipe found during recursion is loaded by its own query in
            // ExplodeBOMRecursiveAsync.
            var bom = await context.Set<BillOfMaterials>()
                .Include(b => b.Product)
                .Include(b => b.Details)
                    .ThenInclude(d => d.ComponentProduct)
                .Include(b => b.Details)
                    .ThenInclude(d => d.Unit)
                .FirstOrDefaultAsync(b => b.Id == bomId, cancellationToken);

            // An unknown id is reported as a failed Result, not as an exception.
            if (bom == null)
            {
                return Result<BOMExplosionResult>.Failure($"BOM bulunamadı: {bomId}");
            }

            var result = new BOMExplosionResult
            {
                BOMId = bomId,
                ProductId = bom.ProductId,
                ProductCode = bom.Product.ProductCode,
                ProductName = bom.Product.ProductName,
                RequestedQuantity = quantity
            };

            // Detail quantities are per BatchSize units of the product, so the requested amount
            // becomes a batch count: 250 requested against BatchSize 100 gives multiplier 2.5. A
            // BatchSize of zero throws DivideByZeroException, which the catch below turns into a
            // failed result.
            var multiplier = quantity / bom.BatchSize;
            // Recursion starts at level 0, so the direct components of this recipe carry Level 0.
            var items = await ExplodeBOMRecursiveAsync(context, bom, multiplier, 0, levels, cancellationToken);

            result.Items = items;
            // TotalLevels is the deepest zero-based Level in the tree, so a recipe with only
            // direct components reports 0.
            result.TotalLevels = CalculateMaxLevel(items);
            // The flat list replaces every exploded sub-assembly with its children, so the leaves
            // carry the quantities that are really needed.
            result.FlattenedItems = FlattenBOMItems(items);

            _logger.LogInformation(
                "BOM patlatıldı: {BOMCode}, Miktar: {Quantity}, Seviye: {Levels}",
                bom.BOMCode, quantity, result.TotalLevels);

            return Result<BOMExplosionResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "BOM patlatılırken hata: {BOMId}", bomId);
            return Result<BOMExplosionResult>.Failure($"BOM patlatma hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Ürün için BOM patlatır
    /// </summary>
    public async Task<Result<BOMExplosionResult>> ExplodeBOMByProductAsync(
        int productId,
        decimal quantity,
        int levels = 99,
        CancellationToken cancellationToken = default)
    {
        // A failed lookup and a product with no valid recipe both end in the same failure message.
        var bomResult = await GetActiveBOMIdAsync(productId, cancellationToken);
        if (!bomResult.IsSuccess || !bomResult.Data.HasValue)
        {
            return Result<BOMExplosionResult>.Failure($"Ürün için aktif BOM bulunamadı: {productId}");
        }

        return await ExplodeBOMAsync(bomResult.Data.Value, quantity, levels, cancellationToken);
    }

    /// <summary>
    /// Malzeme gereksinimlerini hesaplar
    /// </summary>
    public async Task<Result<List<MaterialRequirement>>> CalculateMaterialRequirementsAsync(
        int bomId,
        decimal quantity,
        CancellationToken cancellationToken = default)
    {
        // The explosion uses the full depth of 99 levels, so requirements are based on the deepest
        // components rather than on intermediate assemblies.
        var explosionResult = await ExplodeBOMAsync(bomId, quantity, 99, cancellationToken);
        if (!explosionResult.IsSuccess)
        {
            return Result<List<MaterialRequirement>>.Failure(explosionResult.ErrorMessage ?? "BOM patlatma hatası");
        }

        try
        {
            // This context is separate from the one the explosion used, and it is only read from
            // here.
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var requirements = new List<MaterialRequirement>();

            // The same material can appear on several branches and levels, so its quantities are
            // summed into one requirement per material. Descriptive fields are taken from the
            // first occurrence.
            foreach (var item in explosionResult.Data!.FlattenedItems.GroupBy(i => i.MaterialId))
            {
                // Stock figures are read once per distinct material, not once per occurrence in
                // the tree.
                var stockInfo = await GetStockInfoAsync(context, item.Key, cancellationToken);

                var product = await context.Set<Product>()
                    .FirstOrDefaultAsync(p => p.Id == item.Key, cancellationToken);
                // When the product row is missing or has no type, the material is treated as
                // "Hammadde", which makes it a purchased item below.
                var productType = product?.ProductType ?? "Hammadde";

                // Net requirement is gross minus free stock (on hand − reserved + on order),
                // floored at zero. For example, gross 100, on hand 60, reserved 20 and on order 10
                // give 100 − 50 = 50. Safety stock is set to zero and is not part of the formula.
                // The date is fixed at a week from today.
                var requirement = new MaterialRequirement
                {
                    MaterialId = item.Key,
                    MaterialCode = item.First().MaterialCode,
                    MaterialName = item.First().MaterialName,
                    UnitId = item.First().UnitId,
                    UnitCode = item.First().UnitCode,
                    GrossRequirement = item.Sum(i => i.RequiredQuantity),
                    OnHandStock = stockInfo.Stock,
                    ReservedStock = stockInfo.Reserved,
                    OnOrderQuantity = stockInfo.InTransit,
                    SafetyStock = 0,
                    NetRequirement = Math.Max(0, item.Sum(i => i.RequiredQuantity) - (stockInfo.Stock - stockInfo.Reserved + stockInfo.InTransit)),
                    RequiredDate = DateTime.Today.AddDays(7),
                    LeadTimeDays = 7 // Varsayılan
                };

                requirement.MaterialType = productType;
                // Only these four type strings set the flags. Any other type gets neither flag, so
                // it is left out of both planned production and purchase requisitions, although it
                // still counts as a shortage.
                requirement.IsPurchased = productType == "Hammadde" || productType == "Ambalaj";
                requirement.IsManufactured = productType == "Mamul" || productType == "YariMamul";

                requirements.Add(requirement);
            }

            return Result<List<MaterialRequirement>>.Success(requirements);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Malzeme gereksinimleri hesaplanırken hata");
            return Result<List<MaterialRequirement>>.Failure($"Hata: {ex.Message}");
        }
    }

    /// <summary>
    /// MRP çalıştırır
    /// </summary>
    public async Task<Result<MRPResult>> RunMRPAsync(
        MRPParameters parameters,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var result = new MRPResult
            {
                RunDate = DateTime.UtcNow,
                Parameters = parameters
            };

            // 1. Talep tahminleri oluştur
            var demandResult = await GenerateDemandForecastAsync(
                parameters.PlanningHorizonStart,
                parameters.PlanningHorizonEnd,
                parameters.ProductId,
                cancellationToken);

            // A failed demand step stops the whole run, while a product whose recipe lookup or
            // calculation fails is only skipped below.
            if (!demandResult.IsSuccess)
            {
                return Result<MRPResult>.Failure(demandResult.ErrorMessage ?? "Talep tahmini hatası");
            }

            var demands = demandResult.Data!;
            // This counts every product with demand, including those skipped later because they
            // have no active recipe.
            result.TotalProductsAnalyzed = demands.Count;

            // 2. Her ürün için malzeme gereksinimlerini hesapla
            var allRequirements = new List<MaterialRequirement>();

            foreach (var demand in demands)
            {
                // Products without a currently valid recipe add no requirements to the run.
                var bomResult = await GetActiveBOMIdAsync(demand.ProductId, cancellationToken);
                if (!bomResult.IsSuccess || bomResult.Data == null) continue;

                // Each product's demand quantity is exploded through its own recipe, so a shared
                // component shows up once for each product that uses it.
                var reqResult = await CalculateMaterialRequirementsAsync(bomResult.Data.Value, demand.TotalDemand, cancellationToken);
                if (!reqResult.IsSuccess) continue;

                // Tarih ilişkilendir
                foreach (var req in reqResult.Data!)
                {
                    // The seven-day default set above is replaced by the start of the planning
                    // horizon, so every requirement in a run gets the same date.
                    req.RequiredDate = demand.PeriodStart;
                }

                allRequirements.AddRange(reqResult.Data);
            }

            // 3. Malzemeleri topla (birleştir)
            var consolidatedRequirements = allRequirements
                .GroupBy(r => r.MaterialId)
                .Select(g => new MaterialRequirement
                {
                    MaterialId = g.Key,
                    MaterialCode = g.First().MaterialCode,
                    MaterialName = g.First().MaterialName,
                    UnitId = g.First().UnitId,
                    UnitCode = g.First().UnitCode,
                    GrossRequirement = g.Sum(x => x.GrossRequirement),
                    OnHandStock = g.First().OnHandStock,
                    ReservedStock = g.First().ReservedStock,
                    OnOrderQuantity = g.First().OnOrderQuantity,
                    SafetyStock = g.First().SafetyStock,
                    NetRequirement = Math.Max(0, g.Sum(x => x.GrossRequirement) - (g.First().OnHandStock - g.First().ReservedStock + g.First().OnOrderQuantity)),
                    RequiredDate = g.Min(x => x.RequiredDate),
                    LeadTimeDays = g.First().LeadTimeDays,
                    MaterialType = g.First().MaterialType,
                    IsPurchased = g.First().IsPurchased,
                    IsManufactured = g.First().IsManufactured
                })
                .ToList();

            // The grouping above sums gross quantities across products but takes stock figures
            // from the first entry only, so free stock is netted once per material. For example,
            // gross 60 and 40 with on hand 30, reserved 0 and on order 0 give a net requirement of
            // 70. The earliest required date in the group is kept.
            result.MaterialRequirements = consolidatedRequirements;
            result.TotalMaterialsRequired = consolidatedRequirements.Count;
            // Every material with a positive net requirement counts as a shortage, whether or not
            // it is flagged purchased or manufactured.
            result.Shortages = consolidatedRequirements.Where(r => r.NetRequirement > 0).ToList();
            result.ShortageCount = result.Shortages.Count;

            // 4. Planlanan üretim oluştur
            result.PlannedProduction = consolidatedRequirements
                .Where(r => r.IsManufactured && r.NetRequirement > 0)
                .Select(r => new PlannedProductionOrder
                {
                    ProductId = r.MaterialId,
                    ProductCode = r.MaterialCode,
                    ProductName = r.MaterialName,
                    PlannedQuantity = r.NetRequirement,
                    PlannedStartDate = r.OrderDate,
                    PlannedEndDate = r.RequiredDate,
                    Priority = r.RequiredDate < DateTime.Today.AddDays(7) ? 1 : 2,
                    Status = "Planned"
                })
                .ToList();

            // 5. Satın alma talepleri oluştur
            result.PurchaseRequisitions = consolidatedRequirements
                .Where(r => r.IsPurchased && r.NetRequirement > 0)
                .Select(r => new PurchaseRequisition
                {
                    MaterialId = r.MaterialId,
                    MaterialCode = r.MaterialCode,
                    MaterialName = r.MaterialName,
                    RequestedQuantity = r.NetRequirement,
                    UnitId = r.UnitId,
                    UnitCode = r.UnitCode,
                    RequiredDate = r.RequiredDate,
                    SuggestedOrderDate = r.OrderDate,
                    Priority = r.RequiredDate < DateTime.Today.AddDays(7) ? "Urgent" : "Normal"
                })
                .ToList();

            // In the two lists built above, a required date earlier than a week from today makes
            // the order priority 1 or "Urgent"; otherwise it is 2 or "Normal". Quantities are the
            // consolidated net requirements.
            _logger.LogInformation(
                "MRP çalıştırıldı. Ürün: {ProductCount}, Malzeme: {MaterialCount}, Eksik: {ShortageCount}",
                result.TotalProductsAnalyzed, result.TotalMaterialsRequired, result.ShortageCount);

            return Result<MRPResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "MRP çalıştırılırken hata");
            return Result<MRPResult>.Failure($"MRP hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Talep tahmini oluşturur
    /// </summary>
    public async Task<Result<List<DemandForecast>>> GenerateDemandForecastAsync(
        DateTime startDate,
        DateTime endDate,
        int? productId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Demand comes only from open sales orders, meaning orders that are neither cancelled
            // nor completed and whose OrderDate falls inside the window, both ends included.
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Siparişlerden talep hesapla
            var ordersQuery = context.Set<SalesOrder>()
                .Include(o => o.Details)
                    .ThenInclude(d => d.Product)
                .Where(o => o.Status != Domain.Enums.OrderStatus.Cancelled
                         && o.Status != Domain.Enums.OrderStatus.Completed
                         && o.OrderDate >= startDate
                         && o.OrderDate <= endDate);

            if (productId.HasValue)
            {
                // This database-side filter only keeps orders that contain the product. The same
                // condition is applied again on the detail lines below, because those orders can
                // hold other products too.
                ordersQuery = ordersQuery.Where(o => o.Details.Any(d => d.ProductId == productId.Value));
            }

            // The open quantity of a line is ordered minus shipped, so a line with 10 ordered and
            // 4 shipped adds 6. All lines of one product are merged into a single forecast
            // covering the whole window. A missing product gives empty code and name strings.
            var demands = (await ordersQuery.ToListAsync(cancellationToken))
                .SelectMany(o => o.Details)
                .Where(d => !productId.HasValue || d.ProductId == productId.Value)
                .GroupBy(d => d.ProductId)
                .Select(g => new DemandForecast
                {
                    ProductId = g.Key,
                    ProductCode = g.First().Product?.ProductCode ?? "",
                    ProductName = g.First().Product?.ProductName ?? "",
                    PeriodStart = startDate,
                    PeriodEnd = endDate,
                    OpenOrderQuantity = g.Sum(d => d.OrderedQuantity - d.ShippedQuantity),
                    ForecastSource = "SalesOrders"
                })
                .ToList();

            // With no matching orders this is a successful empty list.
            return Result<List<DemandForecast>>.Success(demands);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Talep tahmini oluşturulurken hata");
            return Result<List<DemandForecast>>.Failure($"Hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Planlanan üretim emirlerini oluşturur
    /// </summary>
    public async Task<Result<List<PlannedProductionOrder>>> GeneratePlannedOrdersAsync(
        MRPResult mrpResult,
        int userId,
        CancellationToken cancellationToken = default)
    {
        // Nothing is stored here; the plan already built by the MRP run is handed back as-is.
        return Result<List<PlannedProductionOrder>>.Success(mrpResult.PlannedProduction);
    }

    /// <summary>
    /// Satın alma talepleri oluşturur
    /// </summary>
    public async Task<Result<List<PurchaseRequisition>>> GeneratePurchaseRequisitionsAsync(
        List<MaterialRequirement> shortages,
        int userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The context only serves the supplier lookups in the loop.
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var requisitions = new List<PurchaseRequisition>();

            // The same filter RunMRPAsync uses decides which shortages get a requisition. The
            // supplier lookup in the loop has no condition on the material, so it returns
            // whichever active supplier the database yields first, or none, which leaves the id
            // null and the name empty.
            foreach (var shortage in shortages.Where(s => s.IsPurchased && s.NetRequirement > 0))
            {
                // Malzeme için tedarikçi bul
                var supplier = await context.Set<BusinessPartner>()
                    .FirstOrDefaultAsync(bp => bp.PartnerType == Domain.Enums.BusinessPartnerType.Supplier && bp.IsActive, cancellationToken);

                // Priority follows the same one-week rule as in RunMRPAsync, counted from today's
                // local date.
                requisitions.Add(new PurchaseRequisition
                {
                    MaterialId = shortage.MaterialId,
                    MaterialCode = shortage.MaterialCode,
                    MaterialName = shortage.MaterialName,
                    RequestedQuantity = shortage.NetRequirement,
                    UnitId = shortage.UnitId,
                    UnitCode = shortage.UnitCode,
                    RequiredDate = shortage.RequiredDate,
                    SuggestedOrderDate = shortage.OrderDate,
                    PreferredSupplierId = supplier?.Id,
                    PreferredSupplierName = supplier?.CompanyName ?? "",
                    Priority = shortage.RequiredDate < DateTime.Today.AddDays(7) ? "Urgent" : "Normal"
                });
            }

            // The requisitions are only returned, not saved by this method.
            _logger.LogInformation("Satın alma talepleri oluşturuldu: {Count}", requisitions.Count);

            return Result<List<PurchaseRequisition>>.Success(requisitions);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Satın alma talepleri oluşturulurken hata");
            return Result<List<PurchaseRequisition>>.Failure($"Hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Ürünün aktif BOM'unu getirir
    /// </summary>
    public Task<Result<int?>> GetActiveBOMIdAsync(int productId, CancellationToken cancellationToken = default)
    {
        // Passing a null type means the lookup does not filter on recipe type.
        return GetActiveBOMIdAsync(productId, null, cancellationToken);
    }

    public async Task<Result<int?>> GetActiveBOMIdAsync(int productId, string? bomType, CancellationToken cancellationToken = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // A recipe counts as valid today when it is active, ValidFrom is on or before today,
            // and ValidTo is either missing or today or later.
            var query = context.Set<BillOfMaterials>()
                .Where(b => b.ProductId == productId
                         && b.IsActive
                         && b.ValidFrom <= DateTime.Today
                         && (!b.ValidTo.HasValue || b.ValidTo >= DateTime.Today));

            // A null or empty bomType means no filter by recipe type.
            if (!string.IsNullOrEmpty(bomType))
            {
                query = query.Where(b => b.BOMType == bomType);
            }

            // When several recipes are valid, the one with the latest ValidFrom wins.
            var bom = await query
                .OrderByDescending(b => b.ValidFrom)
                .FirstOrDefaultAsync(cancellationToken);

            // Success with null means the product has no valid recipe, which is different from a
            // failure.
            return Result<int?>.Success(bom?.Id);
        }
        catch (Exception ex)
        {
            // Lookup errors come back as a failure, which callers such as RunMRPAsync treat the
            // same as having no recipe.
            _logger.LogError(ex, "Aktif BOM aranırken hata: {ProductId}", productId);
            return Result<int?>.Failure($"Hata: {ex.Message}");
        }
    }

    #region Private Methods

    /// <summary>
    /// Builds the component tree of one recipe, with quantities scaled by the batch multiplier. It
    /// runs on the caller's context and descends into any component that has its own valid recipe.
    /// </summary>
    private async Task<List<BOMExplosionItem>> ExplodeBOMRecursiveAsync(
        CyriviaDbContext context,
        BillOfMaterials bom,
        decimal multiplier,
        int currentLevel,
        int maxLevels,
        CancellationToken cancellationToken)
    {
        var items = new List<BOMExplosionItem>();

        // Levels count from zero at the top recipe, so maxLevels 1 returns only the direct
        // components and maxLevels 0 returns an empty list. This limit is the only thing that
        // stops the recursion, so a recipe that contains itself, directly or further down, is
        // explored until the limit is reached.
        if (currentLevel >= maxLevels)
        {
            return items;
        }

        // Components are processed in ItemSequence order, so sibling items come back in recipe
        // order.
        foreach (var detail in bom.Details.OrderBy(d => d.ItemSequence))
        {
            // Scrap is a percentage on top of the per-batch quantity: Quantity 2, multiplier 5,
            // ScrapPercentage 10 gives 2 × 5 × 1.10 = 11 units of this component.
            var requiredQty = detail.Quantity * multiplier * (1 + detail.ScrapPercentage / 100);

            // Stok bilgisi al
            var stockInfo = await GetStockInfoAsync(context, detail.ComponentProductId, cancellationToken);

            // Stock and reserved amounts are looked up per occurrence, so a material that appears
            // several times in the tree is queried each time.
            var item = new BOMExplosionItem
            {
                Level = currentLevel,
                MaterialId = detail.ComponentProductId,
                MaterialCode = detail.ComponentProduct.ProductCode,
                MaterialName = detail.ComponentProduct.ProductName,
                UnitId = detail.UnitId,
                UnitCode = detail.Unit.UnitCode,
                RequiredQuantity = requiredQty,
                AvailableStock = stockInfo.Stock,
                ReservedQuantity = stockInfo.Reserved
            };

            // Alt montaj kontrolü
            var subBOM = await context.Set<BillOfMaterials>()
                .Include(b => b.Details)
                    .ThenInclude(d => d.ComponentProduct)
                .Include(b => b.Details)
                    .ThenInclude(d => d.Unit)
                .FirstOrDefaultAsync(b => b.ProductId == detail.ComponentProductId
                                       && b.IsActive
                                       && b.ValidFrom <= DateTime.Today
                                       && (!b.ValidTo.HasValue || b.ValidTo >= DateTime.Today), cancellationToken);

            // The sub-recipe lookup uses the same validity rule as GetActiveBOMIdAsync but without
            // its type filter or ordering. The component's scaled quantity becomes the new batch
            // count: 11 units against a sub-recipe BatchSize of 5 gives multiplier 2.2. A zero
            // BatchSize throws, and ExplodeBOMAsync turns that into a failure.
            if (subBOM != null)
            {
                item.IsSubAssembly = true;
                item.SubBOMId = subBOM.Id;

                // Alt BOM'u patlat
                var subMultiplier = requiredQty / subBOM.BatchSize;
                item.Children = await ExplodeBOMRecursiveAsync(context, subBOM, subMultiplier, currentLevel + 1, maxLevels, cancellationToken);
            }

            // The parent is added after its subtree is built, and its children stay nested inside
            // it, not in this list.
            items.Add(item);
        }

        return items;
    }

    /// <summary>
    /// Stok, rezerve ve yoldaki miktarları getirir
    /// </summary>
    private async Task<(decimal Stock, decimal Reserved, decimal InTransit)> GetStockInfoAsync(
        CyriviaDbContext context,
        int productId,
        CancellationToken cancellationToken)
    {
        // On-hand stock is the available quantity of active lots in approved quality status. Both
        // sides of the status check are cast to int, so the enum values are compared by number. A
        // product with no matching rows sums to 0.
        var stock = await context.Set<InventoryLot>()
            .Where(l => l.ProductId == productId && (int)l.QualityStatus == (int)Domain.Enums.QualityStatus.Approved && l.IsActive)
            .SumAsync(l => l.AvailableQuantity, cancellationToken);

        // Reserved is the unshipped remainder of lines on sales orders that are neither cancelled
        // nor completed.
        var reserved = await context.Set<SalesOrderDetail>()
            .Where(d => d.ProductId == productId
                     && d.SalesOrder.Status != Domain.Enums.OrderStatus.Cancelled
                     && d.SalesOrder.Status != Domain.Enums.OrderStatus.Completed)
            .SumAsync(d => d.OrderedQuantity - d.ShippedQuantity, cancellationToken);

        // In-transit is the unreceived remainder of lines on purchase orders that are neither
        // cancelled nor completed.
        var inTransit = await context.Set<PurchaseOrderDetail>()
            .Where(d => d.ProductId == productId
                     && d.PurchaseOrder.Status != Domain.Enums.OrderStatus.Cancelled
                     && d.PurchaseOrder.Status != Domain.Enums.OrderStatus.Completed)
            .SumAsync(d => d.OrderedQuantity - d.ReceivedQuantity, cancellationToken);

        return (stock, reserved, inTransit);
    }

    /// <summary>
    /// Walks the whole tree and returns the largest Level value it finds.
    /// </summary>
    private int CalculateMaxLevel(List<BOMExplosionItem> items)
    {
        // An empty list gives 0, which is the same value as a tree with only direct components.
        if (!items.Any()) return 0;
        var maxDirect = items.Max(i => i.Level);
        // The depth is the deepest Level found anywhere in the tree. A single level of direct
        // components gives 0.
        var maxChildren = items.Where(i => i.Children.Any()).Select(i => CalculateMaxLevel(i.Children)).DefaultIfEmpty(0).Max();
        return Math.Max(maxDirect, maxChildren);
    }

    /// <summary>
    /// The walk is depth-first, so each item's leaf descendants follow it in recipe order.
    /// </summary>
    private List<BOMExplosionItem> FlattenBOMItems(List<BOMExplosionItem> items)
    {
        var result = new List<BOMExplosionItem>();
        foreach (var item in items)
        {
            // A sub-assembly whose exploded children exist is replaced by those children, so its
            // own quantity is not counted again as a requirement. A sub-assembly with no children,
            // such as one cut off by the level limit or one whose recipe has no lines, stays in
            // the list as a leaf.
            if (!item.IsSubAssembly || !item.Children.Any())
            {
                result.Add(item);
            }
            if (item.Children.Any())
            {
                result.AddRange(FlattenBOMItems(item.Children));
            }
        }
        return result;
    }

    #endregion
}
