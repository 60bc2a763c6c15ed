/*
 * For one production order, finds the active packaging recipes that either produce the order's
 * product or consume it as a component. It then prices and costs each recipe's outputs for the
 * order's quantity, scores the recipes and opens a ranked comparison list. All reads use one
 * short-lived context: first the order, then the recipes, then the sales prices and standard costs
 * for every output product. Those prices and costs are gathered into per-product lookups before
 * any option is built. Weighted profit and efficiency are used for ranking only when every option
 * has a profit; otherwise efficiency alone decides and a warning is shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// Production orders list ViewModel with create and status management
/// </summary>
public partial class ProductionOrdersViewModel : PageViewModel
{
    /// <summary>
    /// "Paketleme Seçeneklerini Gör": for a semi-finished-product order, load the packaging
    /// recipes (each line = one scan of the semi producing some quantity of final pieces) and score
    /// them by economics — profit normalised across the options (60%) + efficiency (40%, capacity
    /// minus included scrap). Shows a comparison table with the best option marked as recommended.
    /// </summary>
    private async Task LoadPackagingOptionsAsync(int productionOrderId)
    {
        try
        {
            // The finally block resets IsLoading on every exit path, including the early returns
            // for a missing order or missing recipes.
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            var order = await context.ProductionOrders
                .AsNoTracking()
                .Include(po => po.Product)
                .FirstOrDefaultAsync(po => po.Id == productionOrderId);

            if (order == null)
            {
                SetError("Üretim emri bulunamadı.");
                return;
            }

            var today = DateTime.Today;
            var sourceProductId = order.ProductId;
            // The reported actual quantity is preferred once it exists, and the planned quantity
            // is used otherwise; this value is the base that every recipe output is scaled from.
            var sourceQty = order.ActualQuantity ?? order.PlannedQuantity;

            // A recipe matches if its own product is the source, or if any of its detail lines
            // consumes the source. The validity window is inclusive at both ends and has no end
            // date when ValidTo is null.
            var boms = await context.BillOfMaterials
                .AsNoTracking()
                .Where(b => b.BOMType == "Packaging"
                            && b.IsActive
                            && b.ValidFrom <= today
                            && (b.ValidTo == null || b.ValidTo >= today)
                            && (b.ProductId == sourceProductId
                                || b.Details.Any(d => d.ComponentProductId == sourceProductId)))
                .Include(b => b.Product)
                .Include(b => b.BatchSizeUnit)
                .Include(b => b.Outputs).ThenInclude(o => o.Product)
                .Include(b => b.Outputs).ThenInclude(o => o.Unit)
                .Include(b => b.Details).ThenInclude(d => d.ComponentProduct)
                .OrderBy(b => b.BOMCode)
                .ToListAsync();

            if (boms.Count == 0)
            {
                SetError("Bu yarımamul için tanımlı bir paketleme reçetesi bulunamadı. Önce Reçeteler'den bir paketleme reçetesi oluşturun.");
                return;
            }

            // Each recipe contributes its listed outputs, or its own product when it lists none.
            // The set removes products shared by several recipes before the price and cost
            // queries.
            var finalIds = new HashSet<int>();
            foreach (var bom in boms)
            {
                if (bom.Outputs.Any())
                {
                    foreach (var output in bom.Outputs)
                        finalIds.Add(output.ProductId);
                    continue;
                }
                finalIds.Add(bom.ProductId);
            }

            var prices = await context.Set<PriceListItem>()
                .AsNoTracking()
                .Where(p => finalIds.Contains(p.ProductId)
                            && p.PriceList.ListType == PriceListType.Satis
                            && p.PriceList.IsActive
                            && p.PriceList.EffectiveDate <= today
                            && (p.PriceList.ExpiryDate == null || p.PriceList.ExpiryDate >= today))
                .OrderByDescending(p => p.PriceList.IsDefault)
                .ThenBy(p => p.PriceList.Priority)
                .Select(p => new { p.ProductId, p.UnitPrice })
                .ToListAsync();

            // The query sorts default price lists first and then by ascending Priority. Grouping
            // keeps that order inside each group, so First() picks the top-ranked price for each
            // product.
            var priceByProduct = prices
                .GroupBy(x => x.ProductId)
                .ToDictionary(g => g.Key, g => g.First().UnitPrice);

            var costs = await context.Set<ProductCost>()
                .AsNoTracking()
                .Where(c => finalIds.Contains(c.ProductId)
                            && c.CostType == CostType.Standard
                            && c.EffectiveDate <= today
                            && (c.ExpiryDate == null || c.ExpiryDate >= today))
                .OrderByDescending(c => c.EffectiveDate)
                .Select(c => new { c.ProductId, c.UnitCost })
                .ToListAsync();

            // Costs are sorted newest effective date first, so each product keeps its most recent
            // standard cost still in force today.
            var costByProduct = costs
                .GroupBy(x => x.ProductId)
                .ToDictionary(g => g.Key, g => g.First().UnitCost);

            var options = new List<PackagingOptionDto>();
            foreach (var bom in boms)
            {
                // When the recipe's product is the source itself, its batch size is the amount
                // consumed per batch. Otherwise the quantity on the detail line that consumes the
                // source is used, or 0 if no line matches. Example: a source quantity of 1000 with
                // 250 per batch gives 4 batches. A zero gives 0 batches instead of dividing by
                // zero.
                var sourcePerBatch = bom.ProductId != sourceProductId
                    ? bom.Details.FirstOrDefault(d => d.ComponentProductId == sourceProductId)?.Quantity ?? 0m
                    : bom.BatchSize;
                var batches = sourcePerBatch > 0 ? sourceQty / sourcePerBatch : 0m;

                // Scrap percentages on all lines consuming the source are added together, and
                // efficiency is clamped at 0. Example: 5 and 3 give 92.
                var scrap = bom.Details
                    .Where(d => d.ComponentProductId == sourceProductId)
                    .Sum(d => d.ScrapPercentage);
                var efficiency = Math.Max(0m, 100m - scrap);

                List<(int ProductId, string Name, decimal Quantity, string Unit)> outputs;
                // A recipe without output rows is treated as having one output: its own product in
                // its batch size and batch unit.
                if (!bom.Outputs.Any())
                {
                    outputs = new List<(int ProductId, string Name, decimal Quantity, string Unit)>
                    {
                        (bom.ProductId, bom.Product?.ProductName ?? "(ürün)", bom.BatchSize, bom.BatchSizeUnit?.UnitCode ?? "ad")
                    };
                }
                else
                {
                    outputs = bom.Outputs
                        .Select(o => (o.ProductId, o.Product?.ProductName ?? "(ürün)", o.OutputQuantity, o.Unit?.UnitCode ?? "ad"))
                        .ToList();
                }

                decimal revenue = 0m;
                decimal totalCost = 0m;
                var hasAllPrices = true;
                var hasAllCosts = true;
                var parts = new List<string>();

                foreach (var output in outputs)
                {
                    // Example: 48 pieces per batch over 4 batches gives 192 pieces.
                    var pieces = output.Quantity * batches;
                    parts.Add($"{pieces:N0} {output.Unit} {output.Name}");

                    if (priceByProduct.TryGetValue(output.ProductId, out var price))
                        revenue += pieces * price;
                    else
                        hasAllPrices = false;

                    if (costByProduct.TryGetValue(output.ProductId, out var cost))
                        totalCost += pieces * cost;
                    else
                        hasAllCosts = false;
                }

                // A single output without a price or cost makes that whole total null rather than
                // a partial sum. Margin is computed only when revenue is non-zero.
                decimal? revenueValue = hasAllPrices ? revenue : null;
                decimal? costValue = hasAllCosts ? totalCost : null;
                decimal? profit = hasAllPrices & hasAllCosts ? revenue - totalCost : null;
                decimal? margin = profit.HasValue && revenueValue.HasValue && revenueValue.Value != 0m
                    ? profit / revenueValue * 100m
                    : null;

                options.Add(new PackagingOptionDto
                {
                    BOMId = bom.Id,
                    BOMCode = bom.BOMCode,
                    TargetSummary = outputs.Count == 1 ? outputs[0].Name : $"{outputs[0].Name} (+{outputs.Count - 1})",
                    OutputSummary = string.Join("  +  ", parts),
                    Revenue = revenueValue,
                    TotalCost = costValue,
                    Profit = profit,
                    MarginPercent = margin,
                    EfficiencyPercent = efficiency,
                    PrimaryUnits = outputs.Count > 0 ? outputs[0].Quantity * batches : 0m,
                    PrimaryUnitText = outputs.Count > 0 ? outputs[0].Unit : ""
                });
            }

            // The options list is never empty here, because an empty recipe list already returned.
            if (options.All(o => o.Profit.HasValue))
            {
                var maxProfit = options.Max(o => o.Profit!.Value);
                var minProfit = options.Min(o => o.Profit!.Value);
                var range = maxProfit - minProfit;

                foreach (var option in options)
                {
                    // Example: profits of 100, 300 and 500 give a range of 400, so the 300 option
                    // scores 0.5 on profit. With 90% efficiency its total is 0.6·0.5 + 0.4·0.9 =
                    // 0.66. When all profits are equal, every option gets a profit score of 1.
                    var profitScore = range != 0m ? (option.Profit!.Value - minProfit) / range : 1m;
                    var efficiencyScore = option.EfficiencyPercent / 100m;
                    option.Score = (double)(0.6m * profitScore + 0.4m * efficiencyScore);
                }

                PackagingOptionsWarning = null;
            }
            else
            {
                foreach (var option in options)
                    option.Score = (double)option.EfficiencyPercent + (double)option.PrimaryUnits * 1e-6;

                PackagingOptionsWarning = "Bazı son ürünlerde satış fiyatı veya standart maliyet tanımlı değil; sıralama verimliliğe göre yapıldı. Fiyat/maliyet girildiğinde kâr otomatik hesaplanır.";
            }

            // OrderByDescending is stable, so tied scores keep their BOMCode order. The top entry
            // is marked as recommended and also preselected.
            var ranked = options.OrderByDescending(o => o.Score).ToList();
            if (ranked.Count > 0)
                ranked[0].IsRecommended = true;

            PackagingOptions = new ObservableCollection<PackagingOptionDto>(ranked);
            SelectedPackagingOption = ranked.FirstOrDefault();
            PackagingOptionsTitle = $"{order.Product?.ProductName} · {sourceQty:N0} için paketleme seçenekleri";

            // These fields are set only after the list is built successfully, so they always
            // describe the order behind the options currently shown.
            _pkgProductionOrderId = order.Id;
            _pkgSourceProductId = sourceProductId;
            _pkgSourceQty = sourceQty;
            _pkgSourceUnitId = order.UnitId;
            _pkgSourceLot = order.LotNumber;

            // The panel opens only after the list, the selection, the title and the stored order
            // values are all in place.
            IsPackagingOptionsOpen = true;
        }
        catch (Exception ex)
        {
            // On any failure the error message is set and the options panel is not opened, because
            // the flag above is never reached.
            SetError("Paketleme seçenekleri hazırlanırken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }
}
