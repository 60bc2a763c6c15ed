/*
 * Builds a product lineage graph around the product of one bill of materials as of a given date.
 * All relevant recipes are read once. A breadth-first upstream pass walks components to negative
 * levels, and a breadth-first downstream pass walks recipes that consume the product to positive
 * levels. Both passes share one node list, the MaxNodes counter and the truncation flag. Product
 * details are fetched lazily and cached per product id. Any exception is logged and returned as a
 * failed result.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Production;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Production;

/// <summary>
/// Ürün soy ağacı. Merkez, reçetenin ürünüdür (seviye 0). Geriye doğru (Upstream, seviye -1, -2 …)
/// reçete bileşenleri ve onların geçerli reçetelerinin bileşenleri; ileriye doğru (Downstream,
/// seviye 1, 2 …) ürünü bileşen olarak kullanan geçerli reçetelerin ürünleri ve çıktıları gelir.
/// Derinlik ve düğüm sınırı LineageOptions'tan okunur; sınır yüzünden açılmayan düğüm
/// DepthTruncated, düğüm sınırına takılan çizge WasTruncated olur. Bir ürün her yönde bir kez yer alır.
/// </summary>
public class ProductLineageService : IProductLineageService
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly ILogger<ProductLineageService>? _logger;

    public ProductLineageService(IDbContextFactory<CyriviaDbContext> contextFactory, ILogger<ProductLineageService>? logger = null)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    public async Task<Result<ProductLineageGraph>> GetLineageAsync(int bomId, LineageOptions? options = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // Only the date part of AsOf or today is used, so validity comparisons ignore time of
            // day.
            options ??= new LineageOptions();
            var tarih = (options.AsOf ?? DateTime.Today).Date;
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Geçerli reçeteler (kök reçete geçerli olmasa da dahil) tek seferde okunur.
            var receteler = await context.BillOfMaterials.AsNoTracking()
                .Include(b => b.Details).ThenInclude(d => d.Unit)
                .Include(b => b.Outputs)
                .Where(b => !b.IsDeleted && (b.Id == bomId
                    || (b.IsActive && b.ValidFrom <= tarih && (b.ValidTo == null || b.ValidTo >= tarih))))
                .ToListAsync(cancellationToken);
            // Null here means the id does not exist or the recipe is deleted.
            var kok = receteler.FirstOrDefault(b => b.Id == bomId);
            if (kok == null)
                return Result<ProductLineageGraph>.Failure($"Reçete bulunamadı: {bomId}");
            // The root takes part in lookups only if it is itself currently valid; otherwise it is
            // used just as the starting point.
            var gecerli = receteler.Where(b => b.Id != bomId || (b.IsActive && b.ValidFrom <= tarih && (b.ValidTo == null || b.ValidTo >= tarih))).ToList();

            // uretilen drives the CanBeProduced badge; paketlenen collects the products and
            // outputs of valid recipes whose BOMType is "Packaging", for CanBePackaged.
            var uretilen = gecerli.Select(b => b.ProductId).ToHashSet();
            var paketlenen = gecerli.Where(b => b.BOMType == "Packaging")
                .SelectMany(b => b.Outputs.Select(o => o.ProductId).Append(b.ProductId)).ToHashSet();

            var nodes = new List<LineageNode>();
            var kesildi = false;
            var bilgiler = new Dictionary<int, UrunBilgisi>();

            // Runs up to four queries per product: product fields, summed active lot quantity,
            // latest purchase price and supplier name. The result is cached, so a product reached
            // in both directions is read once. A missing product yields empty strings.
            async Task<UrunBilgisi> BilgiAsync(int productId)
            {
                if (bilgiler.TryGetValue(productId, out var b)) return b;
                var p = await context.Products.AsNoTracking().Where(x => x.Id == productId)
                    .Select(x => new { x.ProductCode, x.ProductName, x.ProductType, x.StandardCost, Birim = x.BaseUnit != null ? x.BaseUnit.UnitCode : null })
                    .FirstOrDefaultAsync(cancellationToken);
                // The sum is taken over decimal? so a product with no active lots gives null stock
                // instead of failing.
                var stok = await context.Set<InventoryLot>().AsNoTracking()
                    .Where(l => l.ProductId == productId && l.IsActive && !l.IsDeleted)
                    .SumAsync(l => (decimal?)l.Quantity, cancellationToken);
                // The latest price is chosen by CreatedDate, with Id breaking ties between entries
                // created at the same time.
                var alis = await context.ProductPurchasePriceHistories.AsNoTracking()
                    .Where(h => h.ProductId == productId)
                    .OrderByDescending(h => h.CreatedDate).ThenByDescending(h => h.Id)
                    .Select(h => new { h.NewPrice, h.SupplierId })
                    .FirstOrDefaultAsync(cancellationToken);
                string? tedarikci = null;
                if (alis?.SupplierId != null)
                    tedarikci = await context.BusinessPartners.AsNoTracking().Where(bp => bp.Id == alis.SupplierId)
                        .Select(bp => bp.CompanyName).FirstOrDefaultAsync(cancellationToken);
                b = new UrunBilgisi(p?.ProductCode ?? "", p?.ProductName ?? "", p?.ProductType ?? "", p?.StandardCost,
                    stok, p?.Birim, tedarikci, alis?.NewPrice);
                bilgiler[productId] = b;
                return b;
            }

            async Task<LineageNode> DugumAsync(int productId, LineageDirection yon, int seviye, decimal? miktar, string birim, bool merkez, bool derinlikKesik)
            {
                var b = await BilgiAsync(productId);
                // Type strings compare case-insensitively. A product counts as purchasable if it
                // is "Hammadde" or "Ambalaj" or has any recorded purchase price.
                var hammadde = string.Equals(b.Tip, "Hammadde", StringComparison.OrdinalIgnoreCase);
                var rozet = new LineageBadges(
                    CanBeProduced: uretilen.Contains(productId),
                    CanBePackaged: paketlenen.Contains(productId),
                    CanBePurchased: hammadde || string.Equals(b.Tip, "Ambalaj", StringComparison.OrdinalIgnoreCase) || b.AlisFiyati != null,
                    IsRawMaterial: hammadde);
                return new LineageNode(productId, b.Kod, b.Ad, b.Tip, yon, seviye, miktar, birim, rozet, merkez, derinlikKesik,
                    b.BirimMaliyet, b.Stok, b.StokBirimi, b.Tedarikci, b.AlisFiyati);
            }

            // Allows a node while the count is below MaxNodes and records truncation on the first
            // refusal, e.g. with MaxNodes 50 the 51st node is refused.
            bool Sigar() { if (nodes.Count < options.MaxNodes) return true; kesildi = true; return false; }

            var merkezId = kok.ProductId;
            // The centre is always nodes[0], at level 0, carrying the recipe's BatchSize with an
            // empty unit.
            nodes.Add(await DugumAsync(merkezId, LineageDirection.Upstream, 0, kok.BatchSize, "", true, false));

            // Geriye: bileşenler.
            var geriGorulen = new HashSet<int> { merkezId };
            // Each queued recipe carries the level its components will receive, so the root's
            // components are placed at -1.
            var geriSira = new Queue<(BillOfMaterials Recete, int Seviye)>();
            geriSira.Enqueue((kok, -1));
            while (geriSira.Count > 0)
            {
                var (recete, seviye) = geriSira.Dequeue();
                foreach (var d in recete.Details.Where(d => !d.IsDeleted).OrderBy(d => d.ItemSequence))
                {
                    // Deduplication comes before the node limit check. Each product appears once
                    // upstream, at the shallowest level breadth-first order reaches first.
                    if (!geriGorulen.Add(d.ComponentProductId)) continue;
                    // break only leaves this recipe's components; later queued recipes stop at
                    // their first new component because the limit stays reached.
                    if (!Sigar()) break;
                    // The newest valid recipe producing the component is used for expansion;
                    // excluding the current recipe stops a recipe from expanding into itself.
                    var alt = gecerli.Where(b => b.ProductId == d.ComponentProductId && b.Id != recete.Id)
                        .OrderByDescending(b => b.ValidFrom).FirstOrDefault();
                    // With MaxBackwardDepth 3, a component at level -3 is added but not expanded,
                    // and is flagged depth-truncated only if it has a recipe to expand.
                    var sinirda = -seviye >= options.MaxBackwardDepth;
                    nodes.Add(await DugumAsync(d.ComponentProductId, LineageDirection.Upstream, seviye, d.Quantity,
                        d.Unit?.UnitCode ?? "", false, sinirda && alt != null));
                    if (alt != null && !sinirda)
                        geriSira.Enqueue((alt, seviye - 1));
                }
            }

            // İleriye: ürünü kullanan reçetelerin ürünleri ve çıktıları.
            var ileriGorulen = new HashSet<int> { merkezId };
            var ileriSira = new Queue<(int UrunId, int Seviye)>();
            ileriSira.Enqueue((merkezId, 1));
            // If the node limit was already hit upstream, the downstream pass does not run at all.
            while (ileriSira.Count > 0 && !kesildi)
            {
                var (urunId, seviye) = ileriSira.Dequeue();
                // Quantity and unit on downstream nodes come from the consuming recipe's line for
                // the source product, so they show how much of the source is used, not how much of
                // the target is made.
                foreach (var recete in gecerli.Where(b => b.Details.Any(d => !d.IsDeleted && d.ComponentProductId == urunId)))
                {
                    var detay = recete.Details.First(d => !d.IsDeleted && d.ComponentProductId == urunId);
                    // Targets are the recipe's non-deleted outputs plus its main product,
                    // deduplicated.
                    var hedefler = recete.Outputs.Where(o => !o.IsDeleted).Select(o => o.ProductId).Append(recete.ProductId).Distinct();
                    foreach (var hedef in hedefler)
                    {
                        if (!ileriGorulen.Add(hedef)) continue;
                        if (!Sigar()) break;
                        // Whether the target is itself consumed anywhere decides both its
                        // expansion and its depth-truncated flag.
                        var kullanan = gecerli.Any(b => b.Details.Any(d => !d.IsDeleted && d.ComponentProductId == hedef));
                        var sinirda = seviye >= options.MaxForwardDepth;
                        nodes.Add(await DugumAsync(hedef, LineageDirection.Downstream, seviye, detay.Quantity,
                            detay.Unit?.UnitCode ?? "", false, sinirda && kullanan));
                        if (kullanan && !sinirda)
                            ileriSira.Enqueue((hedef, seviye + 1));
                    }
                }
            }

            // Grouping by level gives the per-level lists; the centre at level 0 ensures Min and
            // Max have at least one key.
            var seviyeler = nodes.GroupBy(n => n.Level)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<LineageNode>)g.ToList());
            var merkezDugum = nodes[0];
            return Result<ProductLineageGraph>.Success(new ProductLineageGraph(
                kok.Id, merkezId, merkezDugum.ProductName, nodes, seviyeler,
                seviyeler.Keys.Min(), seviyeler.Keys.Max(), kesildi,
                kesildi ? $"Düğüm sınırına ({options.MaxNodes}) ulaşıldı; soy ağacı kısaltıldı." : null));
        }
        catch (Exception ex)
        {
            // Cancellation is also caught here and returned as a failure carrying the exception
            // message.
            _logger?.LogError(ex, "Soy ağacı oluşturulamadı (BOM #{BomId})", bomId);
            return Result<ProductLineageGraph>.Failure("Soy ağacı oluşturulamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Holds the cached per-product values that BilgiAsync reads once and DugumAsync copies into
    /// each node.
    /// </summary>
    private sealed record UrunBilgisi(string Kod, string Ad, string Tip, decimal? BirimMaliyet, decimal? Stok, string? StokBirimi,
        string? Tedarikci, decimal? AlisFiyati);
}
