/*
 * Builds a wizard page that lists products still lacking a case (KOL) package definition, proposes
 * a packaging-material product for each, and writes the accepted matches as
 * ProductPackageDefinition rows. InitializeAsync loads the rows and the candidate pool from a
 * fresh database context. Selection and search changes re-rank the candidates through
 * AdaylariSirala, and the matching commands edit rows in place and refresh the summary.
 * KaydetAsync asks the user to confirm, writes case and optional pallet definitions in one
 * transaction, runs the legacy-field sync per product and then reloads the page.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>Paketlenen mamulleri boş koli ürün kartıyla eşleştirir ve koli tanımı üretir.</summary>
public partial class PackageDefinitionWizardViewModel : PageViewModel
{
    /// <summary>
    /// Each load and save opens its own context from this factory and disposes it when that
    /// operation ends.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Called only after the save transaction has committed, once per distinct product.
    /// </summary>
    private readonly IProductPackagingSyncService _packagingSync;

    [ObservableProperty] private ObservableCollection<AmbalajEslestirmeRow> _satirlar = new();
    [ObservableProperty] private AmbalajEslestirmeRow? _seciliSatir;
    /// <summary>
    /// The visible, ranked subset of _tumAdaylar, rebuilt by AdaylariSirala and capped at 200
    /// entries.
    /// </summary>
    [ObservableProperty] private ObservableCollection<KoliAdayi> _adaylar = new();
    [ObservableProperty] private string _adayArama = string.Empty;
    [ObservableProperty] private string _ozet = string.Empty;
    [ObservableProperty] private string? _basariMesaji;
    /// <summary>
    /// When true, only products that appear as a target product on some PackagingOrderLine are
    /// listed; changing it reloads the page.
    /// </summary>
    [ObservableProperty] private bool _yalnizPaketlenenler = true;

    /// <summary>
    /// The full candidate pool from the last load; AdaylariSirala filters and ranks it without
    /// querying the database again.
    /// </summary>
    private List<KoliAdayi> _tumAdaylar = new();

    public PackageDefinitionWizardViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IProductPackagingSyncService packagingSync)
        : base("Ambalaj Tanım Sihirbazı", "Paketlenen mamulleri boş koli ürün kartıyla eşleştirir", "PackageVariantClosed")
    {
        _contextFactory = contextFactory;
        _packagingSync = packagingSync;
    }

    public override string? RequiredPermissionCode => "MDM.PRODUCTS.VIEW";

    /// <summary>
    /// Rebuilds all page state, including resetting BasariMesaji to null, so a caller that wants to
    /// show a message must set it after awaiting this method.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsLoading = true;
        ClearError();
        BasariMesaji = null;
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();

            // Products that already have a non-deleted definition with unit code KOL; they are
            // removed from the target list further down.
            var tanimliUrunIds = await ctx.ProductPackageDefinitions.AsNoTracking()
                .Where(d => !d.IsDeleted && d.PackageTypeUnit.UnitCode == "KOL")
                .Select(d => d.ProductId).Distinct().ToListAsync();

            // Legacy ProductPackaging rows whose code contains KOL; their product ids seed the
            // target list, and their values prefill the rows.
            var mevcutKoliTanimlari = await ctx.Set<ProductPackaging>().AsNoTracking()
                .Where(p => !p.IsDeleted && p.PackagingCode != null && p.PackagingCode.Contains("KOL"))
                .Select(p => new
                {
                    p.ProductId,
                    p.PackagingCode,
                    p.PackagingName,
                    p.QuantityPerParent,
                    p.TotalBaseQuantity,
                    p.GrossWeight,
                    p.TareWeight
                })
                .ToListAsync();

            // Ids come from every packaging order line, with no status filter.
            var paketlenenIds = await ctx.Set<PackagingOrderLine>().AsNoTracking()
                .Select(l => l.TargetProductId).Distinct().ToListAsync();

            var hedefIds = mevcutKoliTanimlari.Select(p => p.ProductId).Distinct().ToList();

            // Varsayılan olarak yalnızca paketleme emirlerinde hedef mamul olarak geçen ürünler listelenir.
            if (YalnizPaketlenenler)
            {
                hedefIds = hedefIds.Where(paketlenenIds.Contains).ToList();
            }

            // Zaten koli tanımı olan ürünler eşleştirme hedefi olmaktan çıkarılır.
            hedefIds = hedefIds.Where(id => !tanimliUrunIds.Contains(id)).ToList();

            // Only products still left in hedefIds become rows.
            var urunler = await ctx.Products.AsNoTracking()
                .Where(p => hedefIds.Contains(p.Id))
                .Select(p => new { p.Id, p.ProductCode, p.ProductName, p.BaseUnitId, p.CasesPerPallet })
                .ToListAsync();

            // The database filter is broad (type Ambalaj or a name containing KOL); the in-memory
            // step below keeps name matches only when their TurkishText.Katla form starts with
            // KOLI.
            var adayKayitlari = await ctx.Products.AsNoTracking()
                .Where(p => p.IsActive && (p.ProductType == "Ambalaj" || p.ProductName.Contains("KOL")))
                .Select(p => new { p.Id, p.ProductCode, p.ProductName, p.ProductType })
                .ToListAsync();
            _tumAdaylar = adayKayitlari
                .Where(p => p.ProductType == "Ambalaj" || TurkishText.Katla(p.ProductName).StartsWith("KOLI"))
                .Select(p => new KoliAdayi(p.Id, p.ProductCode, p.ProductName))
                .OrderBy(p => p.ProductCode).ToList();

            var satirlar = new List<AmbalajEslestirmeRow>();
            foreach (var u in urunler)
            {
                // When a product has several legacy packaging rows, only the first one found is
                // used.
                var mevcut = mevcutKoliTanimlari.FirstOrDefault(p => p.ProductId == u.Id);
                // Empty legacy values fall back to defaults, so a product coded P100 gets package
                // code P100-KOL and its name gets a Koli suffix; quantities default to 0, which
                // KaydetAsync treats as missing.
                satirlar.Add(new AmbalajEslestirmeRow
                {
                    ProductId = u.Id,
                    ProductCode = u.ProductCode,
                    ProductName = u.ProductName,
                    PackageCode = string.IsNullOrWhiteSpace(mevcut?.PackagingCode) ? u.ProductCode + "-KOL" : mevcut!.PackagingCode!,
                    PackageName = string.IsNullOrWhiteSpace(mevcut?.PackagingName) ? u.ProductName + " Koli" : mevcut!.PackagingName!,
                    ContentQuantity = mevcut?.QuantityPerParent ?? 0,
                    TotalBaseQuantity = mevcut?.TotalBaseQuantity ?? 0,
                    GrossWeight = mevcut?.GrossWeight,
                    TareWeight = mevcut?.TareWeight,
                    PaketlemeGordu = paketlenenIds.Contains(u.Id),
                    PaletIcerik = u.CasesPerPallet ?? 0,
                });
            }

            // Her satır için en benzer koli adayını öner — onaylanmadan otomatik bir şey yapılmaz.
            foreach (var s in satirlar)
            {
                // Only the highest-scoring candidate is kept; on a tie the earlier one in code
                // order wins, because OrderByDescending is stable.
                var en = _tumAdaylar
                    .Select(a => new { Aday = a, Skor = TurkishText.Benzerlik(s.ProductName, a.ProductName) })
                    .OrderByDescending(x => x.Skor)
                    .FirstOrDefault();
                // A suggestion is offered only when the score exceeds 0.25; with no candidates or
                // a lower best score, the row's suggestion fields stay unset.
                if (en != null && en.Skor > 0.25)
                {
                    s.OnerilenKoliId = en.Aday.ProductId;
                    s.OnerilenKoliAd = en.Aday.ProductCode + " - " + en.Aday.ProductName;
                    s.OneriSkoru = en.Skor;
                }
            }

            // Rows seen in packaging orders sort first (true comes before false in descending
            // order), then rows sort by product code. Assigning SeciliSatir triggers
            // AdaylariSirala through the generated change hook.
            Satirlar = new ObservableCollection<AmbalajEslestirmeRow>(satirlar.OrderByDescending(s => s.PaketlemeGordu).ThenBy(s => s.ProductCode));
            SeciliSatir = Satirlar.FirstOrDefault();
            OzetiTazele();
        }
        catch (Exception ex)
        {
            // Errors go to the base error state instead of being rethrown, which keeps the
            // discarded task started from OnYalnizPaketlenenlerChanged from faulting.
            SetError("Sihirbaz yüklenirken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSeciliSatirChanged(AmbalajEslestirmeRow? value) => AdaylariSirala();
    partial void OnAdayAramaChanged(string value) => AdaylariSirala();
    /// <summary>
    /// The returned task is discarded; InitializeAsync catches its own exceptions.
    /// </summary>
    partial void OnYalnizPaketlenenlerChanged(bool value) => _ = InitializeAsync();

    /// <summary>
    /// Filters by the search text, then ranks candidates by score against the selected row's
    /// product name, or by code when no row is selected.
    /// </summary>
    private void AdaylariSirala()
    {
        // The query and each candidate's name and code all pass through TurkishText.Katla before
        // the Contains check, so both sides are compared in the same form.
        var arama = TurkishText.Katla(AdayArama);
        IEnumerable<KoliAdayi> kaynak = _tumAdaylar;
        if (!string.IsNullOrWhiteSpace(arama))
            kaynak = kaynak.Where(a => TurkishText.Katla(a.ProductName).Contains(arama) || TurkishText.Katla(a.ProductCode).Contains(arama));

        if (SeciliSatir != null)
        {
            // Skor is written on each candidate lazily, as the sequence is enumerated when the
            // collection below is built.
            kaynak = kaynak
                .Select(a => { a.Skor = TurkishText.Benzerlik(SeciliSatir.ProductName, a.ProductName); return a; })
                .OrderByDescending(a => a.Skor).ThenBy(a => a.ProductCode);
        }
        else
        {
            kaynak = kaynak.OrderBy(a => a.ProductCode);
        }
        // Take(200) limits how many candidates the view receives.
        Adaylar = new ObservableCollection<KoliAdayi>(kaynak.Take(200));
    }

    [RelayCommand]
    private void AdayiSec(KoliAdayi aday)
    {
        // Ignored when no candidate is passed or no row is selected.
        if (aday == null || SeciliSatir == null) return;
        SeciliSatir.KoliProductId = aday.ProductId;
        SeciliSatir.KoliAd = aday.ProductCode + " - " + aday.ProductName;
        OzetiTazele();
    }

    [RelayCommand]
    private void OneriyiKabulEt(AmbalajEslestirmeRow? row)
    {
        // With no argument, the command acts on the selected row.
        row ??= SeciliSatir;
        // Does nothing unless the row has a positive suggested id.
        if (row?.OnerilenKoliId is not { } id || id <= 0) return;
        row.KoliProductId = id;
        row.KoliAd = row.OnerilenKoliAd;
        OzetiTazele();
    }

    [RelayCommand]
    private void EslesmeyiKaldir(AmbalajEslestirmeRow? row)
    {
        row ??= SeciliSatir;
        if (row == null) return;
        // Clears only the chosen match and keeps the suggestion, so the row counts as waiting
        // again in the summary.
        row.KoliProductId = null;
        row.KoliAd = null;
        OzetiTazele();
    }

    private void OzetiTazele()
    {
        // A row counts as waiting only when it has a suggestion but no chosen match, so matched
        // rows are never counted twice.
        var eslesen = Satirlar.Count(s => s.KoliProductId is > 0);
        var kabulEdilebilir = Satirlar.Count(s => s.KoliProductId is null && s.OnerilenKoliId is > 0);
        Ozet = $"{Satirlar.Count} ürün · {eslesen} eşleştirildi · {kabulEdilebilir} öneri bekliyor";
    }

    [RelayCommand]
    private async Task KaydetAsync()
    {
        // A row is written only with both a chosen case product and a positive TotalBaseQuantity;
        // matched rows with zero quantity are counted separately and reported as skipped in the
        // prompt.
        var yazilacaklar = Satirlar.Where(s => s.KoliProductId is > 0 && s.TotalBaseQuantity > 0).ToList();
        if (yazilacaklar.Count == 0)
        {
            SetError("Kaydedilecek eşleştirme yok. Sağ panelden koli ürünü seçin (ve 'Toplam Adet' alanının dolu olduğundan emin olun).");
            return;
        }
        var toplamBos = Satirlar.Count(s => s.KoliProductId is > 0 && s.TotalBaseQuantity <= 0);
        var paletSatiriSayisi = Satirlar.Count(x => x.PaletOlustur && x.PaletIcerik > 0);
        var onayMesaji =
            $"{yazilacaklar.Count} ürün için koli tanımı oluşturulacak" +
            (paletSatiriSayisi > 0 ? $", bunların {paletSatiriSayisi} tanesine PALET tanımı da eklenecek (koliye bağlı).\n\n" : ".\n\n") +
            "⚠ Tanım girildiği ANDAN itibaren paketleme tamamlamasında bu kolilerin stoğu DÜŞMEYE başlar. Koli ürünlerinde henüz stok yoksa her emirde 'stok yetersiz' uyarısı görürsünüz.\n\n" +
            (toplamBos > 0
                ? $"{toplamBos} satır 'Toplam Adet' boş olduğu için atlanacak.\n\n"
                : "") +
            "Devam edilsin mi?";
        // Nothing is written unless the user answers Yes.
        if (MessageBox.Show(onayMesaji, "Ambalaj Tanımları Oluşturulacak", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        IsLoading = true;
        ClearError();
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Case and pallet definitions share this transaction, so a later failure can undo case
            // rows already saved.
            await using var tx = await ctx.Database.BeginTransactionAsync();

            // FirstOrDefaultAsync yields 0 when no KOL unit exists, and the check below treats
            // that as missing, returning before anything is added.
            var kolUnitId = await ctx.Units.AsNoTracking().Where(u => u.UnitCode == "KOL").Select(u => u.Id).FirstOrDefaultAsync();
            if (kolUnitId <= 0)
            {
                SetError("KOL birimi tanımlı değil — Ana Veri > Birimler ekranından ekleyin.");
                return;
            }

            var paleteBekleyen = new List<(AmbalajEslestirmeRow Satir, ProductPackageDefinition Koli)>();
            var atlandi = 0;
            var yazilan = 0;
            foreach (var s in yazilacaklar)
            {
                // Checks the database again for each row, so a case definition created since the
                // last load is counted in atlandi instead of being duplicated.
                var mevcutKoliVar = await ctx.ProductPackageDefinitions
                    .AnyAsync(d => d.ProductId == s.ProductId && !d.IsDeleted && d.PackageTypeUnitId == kolUnitId);
                if (mevcutKoliVar) { atlandi++; continue; }

                // ContentQuantity falls back to TotalBaseQuantity when no content count was given,
                // so 0 with a total of 24 gives 24.
                var koli = new ProductPackageDefinition
                {
                    ProductId = s.ProductId,
                    PackageTypeUnitId = kolUnitId,
                    PackageCode = s.PackageCode.Trim(),
                    PackageName = string.IsNullOrWhiteSpace(s.PackageName) ? s.PackageCode.Trim() : s.PackageName.Trim(),
                    ContentQuantity = s.ContentQuantity > 0 ? s.ContentQuantity : s.TotalBaseQuantity,
                    TotalBaseQuantity = s.TotalBaseQuantity,
                    PackagingMaterialProductId = s.KoliProductId,
                    MaterialQuantity = 1m,
                    GrossWeight = s.GrossWeight,
                    TareWeight = s.TareWeight,
                    IsDefault = true,
                    IsActive = true,
                    IsDeleted = false,
                    CreatedDate = DateTime.UtcNow,
                    Description = "Ambalaj Tanım Sihirbazı ile oluşturuldu",
                };
                ctx.ProductPackageDefinitions.Add(koli);
                yazilan++;
                // Pallet creation waits until after the save because each pallet must reference
                // its case row's Id.
                if (s.PaletOlustur && s.PaletIcerik > 0)
                    paleteBekleyen.Add((s, koli));
            }
            // Saving here makes koli.Id hold the saved key before the pallet rows reference it.
            await ctx.SaveChangesAsync();

            var paletYazilan = 0;
            if (paleteBekleyen.Count > 0)
            {
                var pltUnitId = await ctx.Units.AsNoTracking().Where(u => u.UnitCode == "PLT").Select(u => u.Id).FirstOrDefaultAsync();
                if (pltUnitId <= 0)
                {
                    // A missing PLT unit rolls back the whole transaction, so the case rows saved
                    // above are discarded too.
                    SetError("PLT birimi tanımlı değil — Ana Veri > Birimler ekranından ekleyin. Koli tanımları yazılmadı (işlem geri alındı).");
                    await tx.RollbackAsync();
                    return;
                }
                foreach (var (s, koli) in paleteBekleyen)
                {
                    var mevcutPaletVar = await ctx.ProductPackageDefinitions
                        .AnyAsync(d => d.ProductId == s.ProductId && !d.IsDeleted && d.PackageTypeUnitId == pltUnitId);
                    // An existing pallet definition for the product is left alone and not counted.
                    if (mevcutPaletVar) continue;

                    // The pallet total is PaletIcerik times the case total, so 40 cases of 24
                    // gives 960.
                    ctx.ProductPackageDefinitions.Add(new ProductPackageDefinition
                    {
                        ProductId = s.ProductId,
                        PackageTypeUnitId = pltUnitId,
                        ParentPackageDefinitionId = koli.Id,
                        PackageCode = s.ProductCode + "-PLT",
                        PackageName = s.ProductName + " Palet",
                        ContentQuantity = s.PaletIcerik,
                        TotalBaseQuantity = s.PaletIcerik * koli.TotalBaseQuantity,
                        MaterialQuantity = 1m,
                        IsDefault = true,
                        IsActive = true,
                        IsDeleted = false,
                        CreatedDate = DateTime.UtcNow,
                        Description = "Ambalaj Tanım Sihirbazı ile oluşturuldu (palet)",
                    });
                    paletYazilan++;
                }
                await ctx.SaveChangesAsync();
            }
            // The sync below runs only after the commit, outside the transaction.
            await tx.CommitAsync();

            var senkronHata = 0;
            // Runs for every product in yazilacaklar, including ones skipped as already defined; a
            // failure is counted and does not stop the loop.
            foreach (var id in yazilacaklar.Select(x => x.ProductId).Distinct())
            {
                try { await _packagingSync.SyncLegacyFieldsAsync(id); }
                catch { senkronHata++; }
            }

            var basariMesaji =
                $"{yazilan} koli tanımı oluşturuldu" +
                (paletYazilan > 0 ? $" · {paletYazilan} palet tanımı koliye bağlandı" : "") +
                (atlandi > 0 ? $" · {atlandi} ürün zaten tanımlıydı, atlandı" : "") +
                (senkronHata > 0 ? $" · ⚠ {senkronHata} üründe birim dönüşümü senkronu başarısız — ürün kartından 'Ambalaj Tanımları'nı açıp kaydedin" : string.Empty) +
                ". Paketleme tamamlamasında koli stoğu artık düşülecek." +
                (paletYazilan > 0 ? " Palet barkodu üretmek için ürün kartı > Ambalaj Tanımları'nı kullanın (barkod, tanım kaydedildikten SONRA üretilir)." : string.Empty);

            // The reload comes first because InitializeAsync resets BasariMesaji to null.
            await InitializeAsync();
            BasariMesaji = basariMesaji;
        }
        catch (Exception ex)
        {
            // GetBaseException reports the innermost exception's message rather than a wrapper's.
            SetError("Kaydedilirken hata: " + ex.GetBaseException().Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task YenileAsync() => await InitializeAsync();
}
