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
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Reports
{
    public class SalesReportItem
    {
        public string OrderNumber { get; set; } = string.Empty;
        public DateTime OrderDate { get; set; }
        public string CustomerCode { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string? ParentName { get; set; }
        public string? ParentCode { get; set; }
        /// <summary>
        /// The display text is built by a throwaway BusinessPartner so the report uses the same
        /// CariGosterimi rule as the partner entity.
        /// </summary>
        public string CariGosterimi =>
            new Domain.Entities.MDM.BusinessPartner
            {
                CompanyName = CustomerName,
                PartnerCode = CustomerCode ?? string.Empty,
                SearchParentName = ParentName,
                SearchParentCode = ParentCode
            }.CariGosterimi;
        public decimal TotalAmount { get; set; }
        public int ItemCount { get; set; }
        public string Status { get; set; } = string.Empty;
    }

    public class CustomerLookup
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public class ProductLookup
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>Görünümde gösterilecek metin — kod ve varsa isim.</summary>
        public string Display =>
            string.IsNullOrWhiteSpace(Name) ? Code : $"{Code} — {Name}";
    }

    /// <summary>
    /// İkame (yerine geçen malzeme) raporu — "neyin yerine ne kullandık?" sorusu.
    /// Üretim, mal kabul ve paketlemedeki ikameleri tek listede gösterir.
    /// </summary>
    public partial class SubstitutionReportViewModel : PageViewModel
    {
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

        [ObservableProperty] private ObservableCollection<IkameSatiri> _satirlar = new();
        [ObservableProperty] private DateTime _baslangic = DateTime.Today.AddMonths(-3);
        [ObservableProperty] private DateTime _bitis = DateTime.Today;
        [ObservableProperty] private string _ozet = string.Empty;

        public SubstitutionReportViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
            : base("İkame Raporu", "Neyin yerine ne kullanıldı — üretim, mal kabul ve paketleme",
                   "SwapHorizontal")
        {
            _contextFactory = contextFactory;
        }

        public override string RequiredPermissionCode => "MDM.PRODUCTS.VIEW";

        [RelayCommand]
        private async Task YukleAsync()
        {
            IsBusy = true;
            try
            {
                // A fresh context is created for each load and disposed at the end, so repeated
                // loads do not share tracked state.
                await using var context = await _contextFactory.CreateDbContextAsync();

                var bas = Baslangic.Date;
                // The end bound is the day after the chosen end date and is compared with "<", so
                // records created at any time on the end date are included; e.g. 01.01 to 31.01
                // gives CreatedDate >= 01.01 00:00 and < 01.02 00:00.
                var bit = Bitis.Date.AddDays(1);

                // ÜRETİM — reçete tüketim satırlarındaki ikameler.
                var uretimIkameleri = await (
                    from l in context.BillOfMaterialLines.AsNoTracking()
                    join b in context.BillsOfMaterials.AsNoTracking() on l.BillOfMaterialId equals b.Id
                    join t in context.WarehouseTransfers.AsNoTracking() on (int?)b.ReferenceId equals (int?)t.Id into tj
                    from tr in tj.DefaultIfEmpty()
                    where l.LineKind == BillOfMaterialLineKind.Consumption
                       && l.LineOrigin == BillLineOrigin.Ikame
                       && l.OriginalProductId != null
                       && b.CreatedDate >= bas && b.CreatedDate < bit
                    select new
                    {
                        Tarih = b.CreatedDate,
                        Belge = (tr != null ? tr.TransferNumber : null) ?? (b.BatchNumber ?? b.BomNumber),
                        YerineProductId = l.OriginalProductId!.Value,
                        KullanilanProductId = l.ProductId,
                        Miktar = l.RequiredQuantity,
                        l.UnitId,
                        Lot = (string?)l.Lot
                    }).ToListAsync();

                // MAL KABUL — yerini alınan ürün planlanan satırın ürünü, kullanılan OriginalProductId.
                var malKabulIkameleri = await (
                    from l in context.ReceiptLines.AsNoTracking()
                    join r in context.Receipts.AsNoTracking() on l.ReceiptId equals r.Id
                    where l.OriginalProductId != null && l.Status != ReceiptLineStatus.Rejected
                       && r.CreatedDate >= bas && r.CreatedDate < bit
                    select new
                    {
                        // In goods receipt the direction is reversed from production: the line's
                        // ProductId is the planned product that was replaced, and
                        // OriginalProductId is the product actually received.
                        Tarih = r.CreatedDate,
                        Belge = r.WaybillNo ?? string.Empty,
                        YerineProductId = l.ProductId,
                        KullanilanProductId = l.OriginalProductId!.Value,
                        Miktar = l.ReceivedQuantity,
                        l.UnitId,
                        Lot = (string?)l.Lot
                    }).ToListAsync();

                // PAKETLEME — iş emirlerinde planlanan yerine kullanılan ürünler.
                var paketlemeIkameleri = await (
                    from i in context.WorkOrderIkameleri.AsNoTracking()
                    join w in context.WorkOrders.AsNoTracking() on i.WorkOrderId equals w.Id
                    where w.CreatedDate >= bas && w.CreatedDate < bit
                    select new
                    {
                        w.CreatedDate,
                        w.OrderNumber,
                        i.PlannedProductId,
                        i.UsedProductId,
                        i.Quantity,
                        i.UnitId,
                        i.LotNumber
                    }).ToListAsync();
                // Packing rows are mapped into HamIkame so they fit the same shape as the other
                // two sources; a null order number becomes an empty string here.
                var paketlemeHam = paketlemeIkameleri.Select(x => new HamIkame(
                    x.CreatedDate, x.OrderNumber ?? string.Empty,
                    x.PlannedProductId, x.UsedProductId, x.Quantity, x.UnitId, x.LotNumber)).ToList();

                // Ürün ve birim adlarını topluca çek (N+1 yerine).
                var urunIds = uretimIkameleri.Select(x => x.YerineProductId)
                    .Concat(uretimIkameleri.Select(x => x.KullanilanProductId))
                    .Concat(malKabulIkameleri.Select(x => x.YerineProductId))
                    .Concat(malKabulIkameleri.Select(x => x.KullanilanProductId))
                    .Concat(paketlemeHam.Select(x => x.YerineProductId))
                    .Concat(paketlemeHam.Select(x => x.KullanilanProductId))
                    .Distinct().ToList();
                var urunler = await context.Products.AsNoTracking()
                    .Where(p => urunIds.Contains(p.Id))
                    .ToDictionaryAsync(p => p.Id, p => $"{p.ProductCode} - {p.ProductName}");
                var birimler = await context.Units.AsNoTracking()
                    .ToDictionaryAsync(u => u.Id, u => u.UnitCode);

                // A product missing from the lookup falls back to its numeric id, so the row still
                // shows which product was involved.
                static string UrunAd(Dictionary<int, string> d, int id)
                    => d.TryGetValue(id, out var ad) ? ad : id.ToString();
                // A missing unit gives an empty unit code, and MiktarMetni trims the trailing
                // space that this would leave.
                static string BirimAd(Dictionary<int, string> d, int id)
                    => d.TryGetValue(id, out var ad) ? ad : string.Empty;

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

                Satirlar = new ObservableCollection<IkameSatiri>(liste);

                // These counts match on the same source labels used when building the rows above,
                // so a label changed in one place must be changed in the other.
                var uretim = liste.Count(s => s.Kaynak == "Üretim");
                var kabul = liste.Count(s => s.Kaynak == "Mal Kabul");
                var paket = liste.Count(s => s.Kaynak == "Paketleme");
                Ozet = $"Toplam {liste.Count} kayıt — Üretim: {uretim}, Mal Kabul: {kabul}, Paketleme: {paket} " +
                       $"— {Baslangic:dd.MM.yyyy} / {Bitis:dd.MM.yyyy}";
                // The error is cleared only after a full successful load; on failure the previous
                // rows and summary stay as they were.
                ClearError();
            }
            catch (Exception ex)
            {
                ErrorMessage = "İkame raporu yüklenirken bir hata oluştu: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }

    internal sealed record HamIkame(DateTime Tarih, string Belge, int YerineProductId,
        int KullanilanProductId, decimal Miktar, int UnitId, string? Lot);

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
        /// Formats the quantity with two decimals followed by the unit code, e.g. 1250.5 with "KG"
        /// gives "1,250.50 KG" under an English culture.
        /// </summary>
        public string MiktarMetni => $"{Miktar:N2} {UnitCode}".Trim();
    }
}
