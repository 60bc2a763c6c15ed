/*
 * Builds a report of material substitutions over a date range from three sources: production
 * consumptions of a BOM component's listed alternative, goods receipt lines whose product differs
 * from the ordered product, and packaging stock outflows that deducted a different product of the
 * same master group as the package material. YukleAsync runs the three queries on one context,
 * loads product and unit names in bulk, and merges everything into IkameSatiri rows sorted newest
 * first. It then sets Satirlar and the Ozet summary. HamIkame carries the packaging rows into the
 * same shape as the other two sources before they are merged.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Reports
{
    /// <summary>
    /// İkame (yerine geçen malzeme) raporu — "neyin yerine ne kullandık?" sorusu.
    /// Üretim, mal kabul ve paketlemedeki ikameleri tek listede gösterir.
    /// </summary>
    public partial class SubstitutionReportViewModel : PageViewModel
    {
        /// <summary>
        /// Only the factory is held; each load creates its own context and disposes it when the
        /// load ends.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

        /// <summary>
        /// A new collection is assigned on every load rather than filling this one in place.
        /// </summary>
        [ObservableProperty] private ObservableCollection<IkameSatiri> _satirlar = new();
        /// <summary>
        /// The default range starts three months before today and ends today.
        /// </summary>
        [ObservableProperty] private DateTime _baslangic = DateTime.Today.AddMonths(-3);
        [ObservableProperty] private DateTime _bitis = DateTime.Today;
        [ObservableProperty] private string _ozet = string.Empty;

        public SubstitutionReportViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
            : base("İkame Raporu", "Neyin yerine ne kullanıldı — üretim, mal kabul ve paketleme",
                   "SwapHorizontal")
        {
            _contextFactory = contextFactory;
        }

        /// <summary>
        /// The permission code this page reports as required for viewing it.
        /// </summary>
        public override string RequiredPermissionCode => "RPT.PRODUCTION.VIEW";

        [RelayCommand]
        private async Task YukleAsync()
        {
            // The flag is set before any query and reset in finally, so it clears after both
            // success and failure.
            IsLoading = true;
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();

                // Taking .Date drops the time of day, so the start bound is midnight of the chosen
                // day and is inclusive.
                var bas = Baslangic.Date;
                // The end bound is the day after the chosen end date and is compared with "<", so
                // documents dated at any time on the end date are included; e.g. 01.01 to 31.01
                // gives a document date >= 01.01 00:00 and < 01.02 00:00.
                var bit = Bitis.Date.AddDays(1);

                // ÜRETİM — reçete bileşeni yerine, bileşenin tanımlı alternatifinden yapılan tüketimler.
                var uretimIkameleri = await (
                    from c in context.ProductionConsumptions.AsNoTracking()
                    join o in context.ProductionOrders.AsNoTracking() on c.ProductionOrderId equals o.Id
                    join d in context.BOMDetails.AsNoTracking() on o.BOMId equals d.BOMId
                    join a in context.Set<BOMDetailAlternative>().AsNoTracking()
                        on new { D = d.Id, P = c.ComponentProductId } equals new { D = a.BOMDetailId, P = a.AlternativeProductId }
                    where c.ConsumedDate >= bas && c.ConsumedDate < bit
                    select new
                    {
                        // A consumption is listed only when its product is a defined alternative
                        // of a BOM detail in the order's BOM, matched on the composite key of
                        // detail id and product id. If the same product is an alternative for two
                        // details of that BOM, the consumption yields two rows.
                        Tarih = c.ConsumedDate,
                        Belge = o.OrderNumber,
                        YerineProductId = d.ComponentProductId,
                        KullanilanProductId = c.ComponentProductId,
                        Miktar = c.ConsumedQuantity,
                        c.UnitId,
                        Lot = c.ConsumedLotNumber
                    }).ToListAsync();

                // MAL KABUL — sipariş satırındaki ürün yerine başka ürün teslim alınan kabul satırları.
                var malKabulIkameleri = await (
                    from l in context.GoodsReceiptDetails.AsNoTracking()
                    join r in context.GoodsReceipts.AsNoTracking() on l.ReceiptId equals r.Id
                    join od in context.PurchaseOrderDetails.AsNoTracking() on l.OrderDetailId equals (int?)od.Id
                    where l.ProductId != od.ProductId && r.Status != "CANCELLED"
                       && r.ReceiptDate >= bas && r.ReceiptDate < bit
                    select new
                    {
                        // The ordered product is the one replaced; the line's ProductId is the
                        // product actually received.
                        Tarih = r.ReceiptDate,
                        Belge = r.DespatchNumber ?? r.ReceiptNumber,
                        YerineProductId = od.ProductId,
                        KullanilanProductId = l.ProductId,
                        Miktar = l.ReceivedQuantity,
                        l.UnitId,
                        Lot = l.InternalLotNumber ?? l.SupplierLotNumber
                    }).ToListAsync();

                // PAKETLEME — ambalaj tanımındaki malzeme yerine aynı alternatif gruptan düşülen ürünler.
                var paketlemeIkameleri = await (
                    from t in context.InventoryTransactions.AsNoTracking()
                    join w in context.PackagingOrders.AsNoTracking() on t.ReferenceId equals (int?)w.Id
                    join pl in context.PackagingOrderLines.AsNoTracking() on w.Id equals pl.PackagingOrderId
                    join k in context.ProductPackageDefinitions.AsNoTracking() on pl.TargetProductId equals k.ProductId
                    join m in context.Products.AsNoTracking() on k.PackagingMaterialProductId equals (int?)m.Id
                    join u in context.Products.AsNoTracking() on t.ProductId equals u.Id
                    where t.ReferenceType == "PackagingOrder" && t.TransactionType == InventoryTransactionType.ProductionOut
                       && u.Id != m.Id && (u.MasterProductId ?? u.Id) == (m.MasterProductId ?? m.Id)
                       && t.TransactionDate >= bas && t.TransactionDate < bit
                    select new
                    {
                        // Products are in the same group when their MasterProductId, or their own
                        // Id if it is null, are equal. For example, material 10 with no master has
                        // key 10, and product 12 with master 10 also has key 10, so deducting 12
                        // counts as a substitute for 10. Material 10 itself is excluded by the Id
                        // check. Selecting t.Id makes Distinct merge only copies of one
                        // transaction created by the joins. The quantity is negated, so a stored
                        // -5 is shown as 5.
                        t.Id,
                        t.TransactionDate,
                        w.OrderNumber,
                        PlannedProductId = m.Id,
                        UsedProductId = t.ProductId,
                        Quantity = -t.Quantity,
                        t.UnitId,
                        t.LotNumber
                    }).Distinct().ToListAsync();
                // A null packaging order number becomes an empty string, so every row has a
                // document text.
                var paketlemeHam = paketlemeIkameleri.Select(x => new HamIkame(
                    x.TransactionDate, x.OrderNumber ?? string.Empty,
                    x.PlannedProductId, x.UsedProductId, x.Quantity, x.UnitId, x.LotNumber)).ToList();

                // Ürün ve birim adlarını topluca çek (N+1 yerine).
                var urunIds = uretimIkameleri.Select(x => x.YerineProductId)
                    .Concat(uretimIkameleri.Select(x => x.KullanilanProductId))
                    .Concat(malKabulIkameleri.Select(x => x.YerineProductId))
                    .Concat(malKabulIkameleri.Select(x => x.KullanilanProductId))
                    .Concat(paketlemeHam.Select(x => x.YerineProductId))
                    .Concat(paketlemeHam.Select(x => x.KullanilanProductId))
                    .Distinct().ToList();
                // One query fetches the names for every product id used by the three lists, keyed
                // by id with the text "code - name".
                var urunler = await context.Products.AsNoTracking()
                    .Where(p => urunIds.Contains(p.Id))
                    .ToDictionaryAsync(p => p.Id, p => $"{p.ProductCode} - {p.ProductName}");
                // All units are loaded without filtering, since the lists' unit ids are not
                // collected.
                var birimler = await context.Units.AsNoTracking()
                    .ToDictionaryAsync(u => u.Id, u => u.UnitCode);

                // A product missing from the dictionary falls back to its id as text, e.g. 57
                // gives "57".
                static string UrunAd(Dictionary<int, string> d, int id)
                    => d.TryGetValue(id, out var ad) ? ad : id.ToString();
                // A missing unit gives an empty code, which MiktarMetni then trims away.
                static string BirimAd(Dictionary<int, string> d, int id)
                    => d.TryGetValue(id, out var ad) ? ad : string.Empty;

                // The sort is stable, so rows with the same date keep the order production, goods
                // receipt, packaging.
                var liste = uretimIkameleri
                    .Select(x => new IkameSatiri("Üretim", x.Tarih, x.Belge,
                        UrunAd(urunler, x.YerineProductId), UrunAd(urunler, x.KullanilanProductId),
                        x.Miktar, BirimAd(birimler, x.UnitId), x.Lot))
                    .Concat(malKabulIkameleri.Select(x => new IkameSatiri("Mal Kabul", x.Tarih, x.Belge,
                        UrunAd(urunler, x.YerineProductId), UrunAd(urunler, x.KullanilanProductId),
                        x.Miktar, BirimAd(birimler, x.UnitId), x.Lot)))
                    .Concat(paketlemeHam.Select(x => new IkameSatiri("Paketleme", x.Tarih, x.Belge,
                        UrunAd(urunler, x.YerineProductId), UrunAd(urunler, x.KullanilanProductId),
                        x.Miktar, BirimAd(birimler, x.UnitId), x.Lot)))
                    .OrderByDescending(s => s.Tarih)
                    .ToList();

                // Assigning a new collection raises the property change for Satirlar.
                Satirlar = new ObservableCollection<IkameSatiri>(liste);

                // These counts match on the Kaynak labels used when building the list, so the
                // labels must stay identical in both places.
                var uretim = liste.Count(s => s.Kaynak == "Üretim");
                var kabul = liste.Count(s => s.Kaynak == "Mal Kabul");
                var paket = liste.Count(s => s.Kaynak == "Paketleme");
                // The summary shows the chosen dates, not the exclusive end bound used by the
                // queries.
                Ozet = $"Toplam {liste.Count} kayıt — Üretim: {uretim}, Mal Kabul: {kabul}, Paketleme: {paket} " +
                       $"— {Baslangic:dd.MM.yyyy} / {Bitis:dd.MM.yyyy}";
                // A successful load clears any error left from an earlier attempt.
                ClearError();
            }
            catch (Exception ex)
            {
                // If any query throws, Satirlar and Ozet keep their previous values, because they
                // are assigned only after all queries have completed.
                ErrorMessage = "İkame raporu yüklenirken bir hata oluştu: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Intermediate row with the same fields as the anonymous rows of the production and goods
    /// receipt queries, so that the name lookup and row building treat all three lists alike.
    /// </summary>
    internal sealed record HamIkame(DateTime Tarih, string Belge, int YerineProductId,
        int KullanilanProductId, decimal Miktar, int UnitId, string? Lot);

    /// <summary>
    /// One display row. Kaynak is the source label counted for the summary; YerineUrun is the
    /// planned or ordered product and KullanilanUrun the product actually used.
    /// </summary>
    public sealed record IkameSatiri(
        string Kaynak,
        DateTime Tarih,
        string Belge,
        string YerineUrun,
        string KullanilanUrun,
        decimal Miktar,
        string? UnitCode,
        string? Lot)
    {
        /// <summary>
        /// Formats the amount with two decimals in the current culture and trims the trailing space
        /// when UnitCode is null or empty. For example, 12.5 with "KG" gives "12.50 KG" in an
        /// English culture, and 12.5 with no unit gives "12.50".
        /// </summary>
        public string MiktarMetni => $"{Miktar:N2} {UnitCode}".Trim();
    }
}
