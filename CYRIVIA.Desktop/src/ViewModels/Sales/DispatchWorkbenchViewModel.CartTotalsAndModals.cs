/*
 * Keeps the cart (Sepet) in step with case assignments on pool lines, rebuilds the grouped and
 * per-product views and summary properties from it, and runs the shipping-address and packaging
 * correction modals. AtamaDegisti is the entry point for an assignment change: it rejects user
 * edits in read-only mode or without a cart, updates Sepet, then refreshes the order card and
 * totals unless _toplamAskida is set. ToplamlariTazele rebuilds SepetGruplari and UrunOzetleri and
 * raises change notifications for the summaries and the save and confirm commands. The address
 * modal opens a fresh DbContext, filters out locked orders through SalesOrderShippingEditService,
 * and builds selectable rows; saving writes each selection, then refreshes the pool. The packaging
 * modal reads packaging data through ProductPackagingSyncService into editable rows.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.MDM;
using CYRIVIA.Infrastructure.Services.Sales;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class DispatchWorkbenchViewModel : PageViewModel, INavigationGuard
{
    private void AtamaDegisti(PoolLineItem satir)
    {
        // The checks and the unsaved marker apply only to user edits; while _duzenlemeYukleniyor
        // is set, the line is synced into the cart without validation.
        if (!_duzenlemeYukleniyor)
        {
            if (IsReadOnlyMode)
            {
                if (satir.AssignedCases > 0)
                {
                    // Birak undoes a positive assignment before the error is shown; a change that
                    // already leaves the line at zero cases just returns.
                    satir.Birak();
                    SetError("Bu liste salt okunur — toplama başlamış liste düzenlenemez.");
                }
                return;
            }

            if (Sepet is null)
            {
                if (satir.AssignedCases > 0)
                {
                    satir.Birak();
                    SetError("Önce araç seçin — kalemler seçilen araca yüklenir; araç seçilmeden kalem eklenemez.");
                }
                return;
            }

            // An accepted edit marks the work as not saved.
            _kaydedildi = false;
        }

        // Checked again because the loading path skips the guard above.
        if (Sepet is null)
            return;

        // Three cases: a positive count on a line not yet in the cart adds it; zero or less
        // removes it; a positive count on a line already present only needs Recalculate. The
        // negated _toplamAskida flag is forwarded to Ekle and Cikar.
        if (satir.AssignedCases > 0 && !Sepet.Lines.Contains(satir))
            Sepet.Ekle(satir, !_toplamAskida);
        else if (satir.AssignedCases <= 0)
            Sepet.Cikar(satir, !_toplamAskida);
        else if (!_toplamAskida)
            Sepet.Recalculate();

        // While _toplamAskida is set, the order card and totals are left stale.
        if (_toplamAskida)
            return;

        SiparisKartiniTazele(satir);
        ToplamlariTazele();
    }

    private void SiparisKartiniTazele(PoolLineItem satir)
    {
        // The pool order is found by SalesOrderId; when it is not indexed, only the currently
        // selected order is notified.
        if (_havuzSiparisIndeksi.TryGetValue(satir.SalesOrderId, out var siparis))
        {
            siparis.BildirSecim();
            return;
        }
        SelectedOrder?.BildirSecim();
    }

    private void ToplamlariTazele()
    {
        // The collections are rebuilt before the notifications so that bound views read the new
        // groups and product rows.
        SepetGruplariniKur();
        UrunOzetleriniKur();
        OnPropertyChanged(nameof(TotalAssignedLineCount));
        OnPropertyChanged(nameof(PlanSummary));
        OnPropertyChanged(nameof(PoolSummary));
        OnPropertyChanged(nameof(GorunenSiparisSayisi));
        OnPropertyChanged(nameof(HasUnsavedWork));
        OnPropertyChanged(nameof(KapasiteAsildi));
        OnPropertyChanged(nameof(AdressizSiparisVar));
        OnPropertyChanged(nameof(GizlenenAtanmisKalemSayisi));
        OnPropertyChanged(nameof(GizlenenAtanmisUyarisiVar));
        OnPropertyChanged(nameof(UrunOzetiVar));
        // Lets save and confirm re-evaluate whether they can run after the cart changed.
        SaveDraftCommand.NotifyCanExecuteChanged();
        ConfirmPlanCommand.NotifyCanExecuteChanged();
    }

    // Sağ paneldeki aynı-siparişli gruplar; açık/kapalı durumu sipariş bazında korunur.
    private void SepetGruplariniKur()
    {
        // A missing or empty cart yields a fresh empty collection rather than null.
        if (Sepet is null || Sepet.LineCount == 0)
        {
            SepetGruplari = new ObservableCollection<SepetSiparisGrubu>();
            return;
        }

        // Pallets and m3 are prorated by the share of plannable cases assigned, e.g. 4 pallets, 20
        // plannable cases, 5 assigned gives 4 × 5 / 20 = 1 pallet. Lines with unknown data or zero
        // PlannableCases are left out of the sum and instead set the Bilinmiyor flag. Orders never
        // toggled start expanded, and AcikDurumDegisti writes toggles back to _grupAcikDurumu so
        // the state survives this rebuild.
        SepetGruplari = new ObservableCollection<SepetSiparisGrubu>(Sepet.Lines
            .GroupBy(l => l.SalesOrderId)
            .Select(g => new SepetSiparisGrubu
            {
                SalesOrderId = g.Key,
                OrderNumber = g.First().OrderNumber,
                MusteriGosterim = g.First().MusteriGosterim,
                Koli = g.Sum(l => l.AssignedCases),
                KalemSayisi = g.Count(),
                Palet = g.Where(l => !l.Kaynak.PalletUnknown && l.PlannableCases > 0)
                    .Sum(l => l.Kaynak.Pallets * l.AssignedCases / l.PlannableCases),
                PaletBilinmiyor = g.Any(l => l.Kaynak.PalletUnknown),
                M3 = g.Where(l => !l.Kaynak.VolumeUnknown && l.PlannableCases > 0)
                    .Sum(l => l.Kaynak.VolumeM3 * l.AssignedCases / l.PlannableCases),
                M3Bilinmiyor = g.Any(l => l.Kaynak.VolumeUnknown),
                Lines = new ObservableCollection<PoolLineItem>(g),
                AcikDurumDegisti = (id, acik) => _grupAcikDurumu[id] = acik,
                IsExpanded = !_grupAcikDurumu.TryGetValue(g.Key, out var acik) || acik,
            })
            .OrderBy(x => x.MusteriGosterim));
    }

    // Hangi üründen kaç koli yüklendiği; sadece atanmış kalemler sayılır.
    private void UrunOzetleriniKur()
    {
        if (Sepet is null || Sepet.LineCount == 0)
        {
            UrunOzetleri = new ObservableCollection<UrunOzetSatiri>();
            return;
        }

        // Only lines with positive AssignedCases count. The key includes UnitCode, so one product
        // in two units yields two rows, ordered by Ad.
        UrunOzetleri = new ObservableCollection<UrunOzetSatiri>(Sepet.Lines
            .Where(l => l.AssignedCases > 0)
            .GroupBy(l => new { l.ProductId, l.ProductCode, l.ProductName, l.UnitCode })
            .Select(g => new UrunOzetSatiri(
                g.Key.ProductCode,
                g.Key.ProductName,
                g.Sum(l => l.AssignedCases),
                g.Sum(l => l.AssignedQuantity),
                g.Key.UnitCode))
            .OrderBy(u => u.Ad));
    }

    public int TotalAssignedLineCount => Sepet?.LineCount ?? 0;

    /// <summary>
    /// E.g. 3 orders, 7 lines, 1250 cases and 8400 kg read as 3 orders · 7 lines · 1,250 cases ·
    /// 8.4 tonnes; separators follow the current culture.
    /// </summary>
    public string PlanSummary
    {
        get
        {
            var pieces = TotalAssignedLineCount;
            if (pieces == 0)
                return "Araca kalem eklenmedi";
            var cases = Sepet?.Cases ?? 0;
            var kg = Sepet?.WeightKg ?? 0m;
            var orderCount = Sepet?.OrderCount ?? 0;
            return $"{orderCount} sipariş · {pieces} kalem · {cases:N0} koli · {kg / 1000m:N1} ton";
        }
    }

    /// <summary>
    /// False when there is no cart or no Fill result.
    /// </summary>
    public bool KapasiteAsildi => Sepet?.Fill?.IsOverCapacity ?? false;

    // Sepetteki siparişlerden herhangi birinin sevk adresi eksik.
    public bool AdressizSiparisVar
    {
        get
        {
            if (Sepet is null)
                return false;
            // Each order is checked once; orders absent from _havuzSiparisIndeksi never count as
            // missing an address.
            foreach (var o in Sepet.Lines.Select(l => l.SalesOrderId).Distinct())
            {
                if (_havuzSiparisIndeksi.TryGetValue(o, out var p) && !p.IsAddressComplete)
                    return true;
            }
            return false;
        }
    }

    // Sepete eklenmiş olup da şu an görünen havuzda olmayan satırlar.
    public int GizlenenAtanmisKalemSayisi
    {
        get
        {
            if (Sepet is null)
                return 0;
            var n = 0;
            // Counts cart lines whose SalesOrderDetailId is not in _gorunenSatirIdleri.
            foreach (var l in Sepet.Lines)
            {
                if (!_gorunenSatirIdleri.Contains(l.SalesOrderDetailId))
                    n++;
            }
            return n;
        }
    }

    public bool GizlenenAtanmisUyarisiVar => GizlenenAtanmisKalemSayisi > 0;

    public bool AdresModalHataVar => !string.IsNullOrWhiteSpace(AdresModalHata);

    [RelayCommand]
    private async Task OpenAdresModalAsync(PoolOrderItem? siparis)
    {
        try
        {
            // Any page error and any earlier modal error are cleared before a new target set is
            // chosen.
            ClearError();
            AdresModalHata = null;
            // Parametre = tek sipariş; parametresiz = havuzdaki tüm adressiz siparişler.
            var hedefler = siparis is null
                ? PoolOrders.Where(o => !o.IsAddressComplete).ToList()
                : new List<PoolOrderItem> { siparis };
            if (hedefler.Count == 0)
            {
                SetSuccess("Havuzda sevk adresi eksik sipariş yok.");
                return;
            }

            IsLoading = true;
            // A new context is created per opening and disposed when the method ends; the row
            // builder below uses the same context.
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var servis = new SalesOrderShippingEditService(ctx, SevkDuzeltmeKaynagi);

            // Çıkış listesindeki siparişlerin sevk adresi değiştirilemez; bunlar modala alınmaz.
            var kilitSonucu = await servis.SevkKilitleriAsync(hedefler.Select(o => o.OrderId).ToList());
            // If the lock query fails, no orders are treated as locked.
            var kilitler = kilitSonucu.IsSuccess
                ? kilitSonucu.Data!
                : new Dictionary<int, SiparisSevkKilidiDto>();
            var duzenlenebilir = hedefler.Where(o => !kilitler.ContainsKey(o.OrderId)).ToList();
            if (duzenlenebilir.Count == 0)
            {
                // A single locked order shows its own lock message; several show a count-based
                // message.
                SetError(hedefler.Count == 1 && kilitler.TryGetValue(hedefler[0].OrderId, out var kilit)
                    ? kilit.Mesaj
                    : $"Seçilen {hedefler.Count} siparişin tamamı bir çıkış listesinde — sevk adresi değiştirilemez. " +
                      "Önce siparişleri listeden çıkarın.");
                return;
            }

            // Preselecting the current address is requested only when a single order was passed
            // in.
            AdresDuzeltmeSatirlari = new ObservableCollection<AdresDuzeltmeSatiri>(
                await AdresSatirlariKurAsync(ctx, duzenlenebilir, mevcuduSec: siparis is not null));
            AdresModalBaslik = siparis is null
                ? "SEVK ADRESİ EKSİK SİPARİŞLER"
                : $"SEVK ADRESİ — {siparis.OrderNumber}";
            // The lock warning is set after opening and lists at most five order numbers; with 7
            // locked orders, five numbers are followed by an ellipsis.
            IsAdresModalOpen = true;
            // Listeye alınmayan kilitli siparişler modalda uyarı olarak gösterilir.
            if (kilitler.Count > 0)
                AdresModalHata =
                    $"{kilitler.Count} sipariş çıkış listesinde olduğu için listeye alınmadı " +
                    $"({string.Join(", ", kilitler.Values.Select(k => k.OrderNumber).Take(5))}" +
                    $"{(kilitler.Count > 5 ? " …" : "")}) — sevk adresleri değiştirilemez.";
        }
        catch (Exception ex)
        {
            SetError($"Adres düzeltme penceresi açılamadı: {ex.Message}");
        }
        finally
        {
            // Reached on every exit, including the early returns.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Builds one row per order, querying address options once per (CustomerId, CustomerBranchId).
    /// A failed query is cached as an empty list, so that customer is not queried again during this
    /// build.
    /// </summary>
    private static async Task<List<AdresDuzeltmeSatiri>> AdresSatirlariKurAsync(
        CyriviaDbContext ctx, IReadOnlyList<PoolOrderItem> siparisler, bool mevcuduSec)
    {
        var servis = new SalesOrderShippingEditService(ctx, SevkDuzeltmeKaynagi);
        // Aynı müşterinin siparişlerinde adres seçenekleri de aynı.
        var onbellek = new Dictionary<(int customerId, int? branchId), List<AdresSecenek>>();
        var satirlar = new List<AdresDuzeltmeSatiri>(siparisler.Count);
        foreach (var o in siparisler)
        {
            var anahtar = (o.CustomerId, o.CustomerBranchId);
            if (!onbellek.TryGetValue(anahtar, out var adresler))
            {
                var sonuc = await servis.MusteriSevkAdresleriAsync(o.CustomerId, o.CustomerBranchId);
                // Labels mark branch addresses and addresses that fell back to the main account.
                adresler = sonuc.IsSuccess
                    ? sonuc.Data!.Select(a => new AdresSecenek(
                        a.AddressId,
                        a.SubeAdresi ? $"{a.Gosterim} · şube adresi" :
                            a.AnaCariyeDusuldu ? $"{a.Gosterim} · ana cari adresi (şubenin adresi yok)" :
                            a.Gosterim)).ToList()
                    : new List<AdresSecenek>();
                onbellek[anahtar] = adresler;
            }

            // Each row gets its own ObservableCollection built from the cached list.
            satirlar.Add(new AdresDuzeltmeSatiri
            {
                OrderId = o.OrderId,
                OrderNumber = o.OrderNumber,
                MusteriGosterim = o.DisplayName,
                EksikNotu = o.MissingAddressFields,
                Adresler = new ObservableCollection<AdresSecenek>(adresler),
                SeciliAdres = mevcuduSec
                    ? adresler.FirstOrDefault(a => a.Id == o.ShippingAddressId)
                    : null,
            });
            // When nothing was preselected, or the current address is not among the options, a
            // lone option is chosen automatically; with two or more, the user must pick.
            satirlar[^1].SeciliAdres ??= adresler.Count == 1 ? adresler[0] : null;
        }
        return satirlar;
    }

    [RelayCommand]
    private void CloseAdresModal()
    {
        IsAdresModalOpen = false;
    }

    [RelayCommand]
    private async Task SaveAdreslerAsync()
    {
        // Kaydedilmiş satır tekrar kaydedilmez.
        var kaydedilecekler = AdresDuzeltmeSatirlari
            .Where(s => !s.Kaydedildi && s.SeciliAdres is not null).ToList();
        // Empty when all rows are saved or none has a selection; the modal stays open with an
        // error.
        if (kaydedilecekler.Count == 0)
        {
            AdresModalHata = "Kaydedilecek seçim yok — en az bir siparişe adres seçin.";
            return;
        }

        try
        {
            IsLoading = true;
            AdresModalHata = null;
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var servis = new SalesOrderShippingEditService(ctx, SevkDuzeltmeKaynagi);
            var hatalar = new List<string>();
            var basarili = 0;
            // Orders are updated one by one on the same context, and a failure for one order does
            // not stop the rest.
            foreach (var satir in kaydedilecekler)
            {
                // A missing current user id is sent as 0.
                var sonuc = await servis.SiparisSevkAdresiGuncelleAsync(
                    satir.OrderId, satir.SeciliAdres!.Id,
                    _mainViewModel.CurrentUserId ?? 0,
                    _mainViewModel.CurrentUserDisplayName);
                if (sonuc.IsSuccess)
                {
                    basarili++;
                    satir.Kaydedildi = true;
                }
                else
                {
                    hatalar.Add($"{satir.OrderNumber}: {sonuc.ErrorMessage ?? "adres güncellenemedi"}");
                }
            }

            // Kısmi başarıda bile havuzu yenile.
            if (basarili > 0)
                await RefreshPoolAsync(ctx);

            // The modal closes only when every attempted order succeeded.
            if (hatalar.Count == 0)
            {
                IsAdresModalOpen = false;
                SetSuccess($"{basarili} siparişin sevk adresi güncellendi — adres bundan SONRAKİ irsaliye kesimlerinde kullanılır.");
                return;
            }

            // Kaydedilen satırlar listeden kaldırılır; kalanlar hatayla birlikte gösterilir.
            foreach (var tamam in AdresDuzeltmeSatirlari.Where(s => s.Kaydedildi).ToList())
                AdresDuzeltmeSatirlari.Remove(tamam);
            // Shows the success count, if any, plus up to five failure messages joined together.
            AdresModalHata = $"{(basarili > 0 ? $"{basarili} sipariş güncellendi; " : "")}" +
                             $"{hatalar.Count} sipariş güncellenemedi: {string.Join(" · ", hatalar.Take(5))}";
        }
        catch (Exception ex)
        {
            // Errors from this method stay inside the modal rather than going to the page error.
            AdresModalHata = $"Adres kaydetme hatası: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    public bool PaketModalHataVar => !string.IsNullOrWhiteSpace(PaketModalHata);

    /// <summary>
    /// Without a line, every pool line with unknown pallet or case data is collected, one line per
    /// ProductId (the first found), ordered by ProductCode; with a line, only that product is
    /// edited.
    /// </summary>
    [RelayCommand]
    private async Task OpenPaketModalAsync(PoolLineItem? satir)
    {
        try
        {
            ClearError();
            PaketModalHata = null;
            var urunler = satir is null
                ? PoolOrders.SelectMany(o => o.Lines)
                    .Where(l => l.Kaynak.PalletUnknown || l.KoliBilinmiyor)
                    .GroupBy(l => l.ProductId).Select(g => g.First())
                    .OrderBy(l => l.ProductCode).ToList()
                : new List<PoolLineItem> { satir };
            if (urunler.Count == 0)
            {
                SetSuccess("Havuzda palet bilgisi eksik ürün yok.");
                return;
            }

            IsLoading = true;
            // The sync service is given the context factory, not a context.
            var paketSync = new ProductPackagingSyncService(_contextFactory);
            var paket = await paketSync.UrunPaketBilgileriAsync(
                urunler.Select(l => l.ProductId).Distinct().ToList());
            if (!paket.IsSuccess)
            {
                SetError(paket.ErrorMessage ?? "Ürün paket bilgileri okunamadı.");
                return;
            }

            // Packaging data is keyed by ProductId, so duplicate ids in the result throw and end
            // in the catch.
            var paylar = paket.Data!.ToDictionary(p => p.ProductId);
            PaketDuzeltmeSatirlari = new ObservableCollection<PaketDuzeltmeSatiri>(
                urunler.Select(l =>
                {
                    // A product with no packaging data gets null values. Both editable flags are
                    // then true, because the property patterns do not match null.
                    paylar.TryGetValue(l.ProductId, out var p);
                    return new PaketDuzeltmeSatiri
                    {
                        ProductId = l.ProductId,
                        Kod = l.ProductCode,
                        Ad = l.ProductName,
                        KoliIci = p?.PackQuantity,
                        PaletKoli = p?.CasesPerPallet,
                        KoliIciDuzenlenebilir = p is not { PackQuantityKilitli: true },
                        PaletDuzenlenebilir = p is not { CasesPerPalletKilitli: true },
                        KilitNotu = p?.KilitNotu,
                    };
                })
                .ToList());
            // The header names either the whole problem set or the single product code.
            PaketModalBaslik = satir is null
                ? "PALET-BAŞINA-KOLİ TANIMSIZ ÜRÜNLER"
                : $"ÜRÜN PAKET BİLGİSİ — {satir.ProductCode}";
            IsPaketModalOpen = true;
        }
        catch (Exception ex)
        {
            SetError($"Paket düzeltme penceresi açılamadı: {ex.Message}");
        }
        finally
        {
            // Clears IsLoading on every exit, including the early returns.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ClosePaketModal()
    {
        IsPaketModalOpen = false;
    }

    public bool SubeModalHataVar => !string.IsNullOrWhiteSpace(SubeModalHata);

    /// <summary>
    /// True when _subeModalAktifSubeSayisi is zero.
    /// </summary>
    public bool SubeYok => _subeModalAktifSubeSayisi == 0;

    public bool SubeModalDurumNotuVar => !string.IsNullOrWhiteSpace(SubeModalDurumNotu);

    // Mevcut şube bağı varken "şubesiz" seçeneği seçildiyse bağ kaldırılacak.
    public bool SubeBagiKaldirilacak =>
        _subeModalMevcutSubeId is > 0 && SeciliSube is not null && SeciliSube.Id is null;

    /// <summary>
    /// True exactly when SubeKaydiKilitli is false.
    /// </summary>
    private bool SubeKaydedilebilirMi() => !SubeKaydiKilitli;

    [RelayCommand]
    private void CloseSubeModal()
    {
        IsSubeModalOpen = false;
    }
}
