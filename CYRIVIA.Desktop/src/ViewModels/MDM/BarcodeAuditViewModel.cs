/*
 * Scans products, barcodes and brand configurations through the audit service, keeps every finding
 * in a full list and shows a filtered copy of it. Chosen findings are repaired in two passes: a
 * preview call whose result fills a confirmation dialog, then the same call in apply mode, then a
 * fresh scan. Selection counters are computed over the full list, so rows hidden by filters still
 * count and are reported. A second flow proposes result products for package definitions through
 * the package barcode service, using the same preview, confirm and apply pattern. The visible rows
 * can also be exported to a semicolon-separated CSV file.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Desktop.Services;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>
/// GS1 / Barkod Denetimi ekranı — kalite operatörü için "Veri Kalite Denetimi"nin barkod kardeşi.
/// Bozuk ve çakışan barkod verileri taranır; güvenli olanlar önizleme ve onaydan sonra onarılır.
/// </summary>
public partial class BarcodeAuditViewModel : PageViewModel
{
    /// <summary>
    /// Serves both the scan (AuditAsync) and the repair (RepairAsync), which is called once with
    /// true for the preview and once with false to apply.
    /// </summary>
    private readonly IGs1DataAuditService _denetim;
    private readonly IDialogService _dialog;
    /// <summary>
    /// Used only by the result product proposal flow, whose preview and apply calls differ only in
    /// their boolean argument.
    /// </summary>
    private readonly IPackageBarcodeService _packageBarcode;

    public override string RequiredPermissionCode => "MDM.BARCODES.MANAGE";

    /// <summary>Filtreden geçen bulgular (ekranda gösterilenler).</summary>
    [ObservableProperty]
    private ObservableCollection<BarkodBulguSatiri> _items = new();

    /// <summary>Tüm bulgular — yeniden tarama gerektirmeden filtre/arama için.</summary>
    private List<BarkodBulguSatiri> _tumBulgular = new();

    [ObservableProperty]
    private BarkodBulguSatiri? _selectedItem;

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>Filtre değeri: "Tümü" ya da sınıf adı.</summary>
    [ObservableProperty]
    private string _activeKategori = "Tümü";

    /// <summary>Şiddet filtresi: Tümü / Kritik / Uyarı / Bilgi.</summary>
    [ObservableProperty]
    private string _siddetFiltresi = "Tümü";

    // Özet sayaçları — her zaman TÜM bulgular üzerinden (filtreden bağımsız); böylece kullanıcı
    // filtre değiştirince rakamlar oynayıp onarımsız-bulgu algısı yaratmaz.
    [ObservableProperty] private int _kritikSayisi;
    [ObservableProperty] private int _uyariSayisi;
    [ObservableProperty] private int _otomatikOnarilabilirSayisi;
    [ObservableProperty] private int _temizKayitSayisi;
    [ObservableProperty] private int _taranaKayitSayisi;
    /// <summary>
    /// Unlike the counters above, which come straight from the report, this is the number of rows
    /// left after filtering and is reset on every filter pass.
    /// </summary>
    [ObservableProperty] private int _totalCount;

    /// <summary>Seçili (onarılacak) satır sayısı — tüm bulgular üzerinden; filtre değişince de korunur.</summary>
    [ObservableProperty] private int _seciliSayisi;

    /// <summary>Seçili ama mevcut filtrede GÖRÜNMEYEN satır sayısı. Bu satırlar yine de onarılır —
    /// kullanıcı bunu bilmeli.</summary>
    [ObservableProperty] private int _gizliSeciliSayisi;

    /// <summary>Uzun sürebilen tarama/öneri işlemi sırasında gösterilen bilgilendirici metin.</summary>
    [ObservableProperty] private string _taramaDurumu = string.Empty;

    /// <summary>
    /// The title, description and icon name are passed to the base page; the three services are
    /// only stored here.
    /// </summary>
    public BarcodeAuditViewModel(
        IGs1DataAuditService denetim,
        IDialogService dialog,
        IPackageBarcodeService packageBarcode)
        : base("Barkod Denetimi", "Bozuk ve çakışan barkod verilerini bulur, güvenli olanları onarır", "ShieldCheck")
    {
        _denetim = denetim;
        _dialog = dialog;
        _packageBarcode = packageBarcode;
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            // The status text is cleared in the finally block, so it disappears on success, on an
            // error message and on an exception alike.
            TaramaDurumu = "Ürün kartları, barkodlar ve marka konfigürasyonları taranıyor…";

            var rapor = await _denetim.AuditAsync();

            // A report carrying an error stops here, before the full list and counters are
            // replaced, so the previous findings stay on screen.
            if (!string.IsNullOrEmpty(rapor.HataMesaji))
            {
                SetError(rapor.HataMesaji);
                return;
            }

            // Rows are built fresh from the report, each given SeciliSayisiTazele as its callback
            // so that changing a row's selection recomputes the selected and hidden-selected
            // counts.
            _tumBulgular = rapor.Bulgular.Select(b => new BarkodBulguSatiri(b) { SecimDegisti = SeciliSayisiTazele }).ToList();

            // These counters are taken from the report itself rather than counted from the rows,
            // so they do not move when filters change.
            KritikSayisi = rapor.KritikSayisi;
            UyariSayisi = rapor.UyariSayisi;
            OtomatikOnarilabilirSayisi = rapor.OtomatikOnarilabilirSayisi;
            TemizKayitSayisi = rapor.TemizKayitSayisi;
            TaranaKayitSayisi = rapor.TaranaKayitSayisi;

            // The current category, severity and search values are reapplied, so the filters
            // survive a rescan or a refresh after repair.
            SuzgeciUygula();
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Denetim sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
            TaramaDurumu = string.Empty;
        }
    }

    private void SuzgeciUygula()
    {
        // Each active filter narrows the previous result: with category X, severity Kritik and
        // search "abc", a row must match all three.
        IEnumerable<BarkodBulguSatiri> sorgu = _tumBulgular;

        if (ActiveKategori != "Tümü")
        {
            sorgu = sorgu.Where(b => b.KategoriAdi == ActiveKategori);
        }

        if (SiddetFiltresi != "Tümü")
        {
            sorgu = sorgu.Where(b => b.SiddetAdi == SiddetFiltresi);
        }

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The trimmed term is matched case-insensitively against code, name and current value;
            // a null current value is treated as empty and never matches.
            var ara = SearchText.Trim();
            sorgu = sorgu.Where(b =>
                b.KayitKodu.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                b.KayitAdi.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                (b.MevcutDeger ?? string.Empty).Contains(ara, StringComparison.OrdinalIgnoreCase));
        }

        // Items is replaced by a new collection rather than edited, then the counts are refreshed
        // because the visible set has changed.
        Items = new ObservableCollection<BarkodBulguSatiri>(sorgu);
        TotalCount = Items.Count;
        SeciliSayisiTazele();
    }

    /// <summary>
    /// Sayı tüm bulgular üzerinden hesaplanır (filtre dışında kalanlar da).
    /// </summary>
    public void SeciliSayisiTazele()
    {
        // Example: 5 rows selected in the full list, 3 of them visible, gives SeciliSayisi 5 and
        // GizliSeciliSayisi 2.
        SeciliSayisi = _tumBulgular.Count(b => b.Secili);
        GizliSeciliSayisi = SeciliSayisi - Items.Count(i => i.Secili);
    }

    [RelayCommand]
    private Task Search()
    {
        // Filters are applied only when one of these commands runs.
        SuzgeciUygula();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task ClearFilters()
    {
        SearchText = string.Empty;
        ActiveKategori = "Tümü";
        SiddetFiltresi = "Tümü";
        SuzgeciUygula();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task Refresh() => LoadDataAsync();

    [RelayCommand]
    private Task SetKategori(string? kategori)
    {
        // A null or blank category resets the filter to "Tümü".
        ActiveKategori = string.IsNullOrWhiteSpace(kategori) ? "Tümü" : kategori;
        SuzgeciUygula();
        return Task.CompletedTask;
    }

    /// <summary>Listedeki otomatik onarılabilir satırların hepsini seçer / seçimi kaldırır.</summary>
    [RelayCommand]
    private void ToggleTumunuSec()
    {
        // If any visible auto-repairable row is unselected, all visible auto-repairable rows
        // become selected; otherwise all of them are cleared. Rows hidden by filters keep their
        // state.
        var hepsi = Items.Any(i => i.OtomatikOnarilabilir && !i.Secili);
        foreach (var satir in Items.Where(i => i.OtomatikOnarilabilir))
        {
            satir.Secili = hepsi;
        }
        SeciliSayisiTazele();
    }

    [RelayCommand]
    private Task SecilenleriOnar()
    {
        // Taken from the full list, so hidden selections are included; rows marked selected but
        // not auto-repairable are dropped.
        var secilenler = _tumBulgular.Where(b => b.Secili && b.OtomatikOnarilabilir).ToList();
        if (secilenler.Count == 0)
        {
            SetError("Onarılacak bulgu seçilmedi. Yalnız 'otomatik onarılabilir' satırlar seçilebilir.");
            return Task.CompletedTask;
        }

        // Hidden selected rows are not removed; secilenler already contains them and goes on to
        // repair.
        if (GizliSeciliSayisi > 0)
        {
            SetError(
                $"Dikkat: seçili {SeciliSayisi} kaydın {GizliSeciliSayisi} tanesi geçerli " +
                "filtrede GÖRÜNMÜYOR ve onlar da onarılacak. Yalnız görünenleri onarmak istiyorsanız önce seçimi temizleyin.");
        }

        return OnarAsync(secilenler);
    }

    [RelayCommand]
    private Task TumunuOnarGuvenli()
    {
        // The safe scope ignores selection and filters: every auto-repairable finding of these
        // three kinds in the full list.
        var guvenli = _tumBulgular
            .Where(b => b.OtomatikOnarilabilir && b.Kategori is
                Gs1BulguTuru.CopDeger or
                Gs1BulguTuru.BosluklıBarkod or
                Gs1BulguTuru.UyusmazlikAmac)
            .ToList();

        if (guvenli.Count == 0)
        {
            SetError("Güvenli kapsamda onarılacak bulgu yok.");
            return Task.CompletedTask;
        }

        return OnarAsync(guvenli);
    }

    [RelayCommand]
    private Task TekOnar(BarkodBulguSatiri? satir)
    {
        // A null row or one that is not auto-repairable is ignored without a message.
        if (satir is null || !satir.OtomatikOnarilabilir)
        {
            return Task.CompletedTask;
        }

        return OnarAsync(new List<BarkodBulguSatiri> { satir });
    }

    private async Task OnarAsync(List<BarkodBulguSatiri> secilenler)
    {
        try
        {
            IsLoading = true;
            ClearError();

            // Example: 250 selected findings ask for confirmation, then only the first 200 in
            // full-list order go on to preview and repair.
            if (secilenler.Count > 200)
            {
                // Parti sınırı kullanıcıya açıkça söylenir.
                if (!_dialog.ShowConfirmation(
                        $"{secilenler.Count} bulgu seçildi; tek seferde en fazla 200 onarılabilir.\n\n" +
                        "İlk 200 tanesi onarılsın mı? (kalanlar için işlemi tekrarlayın)",
                        "Parti Sınırı"))
                {
                    return;
                }

                secilenler = secilenler.Take(200).ToList();
            }

            // The same key list is sent to both the preview and the apply call.
            var anahtarlar = secilenler.Select(s => s.Anahtar).ToList();

            var onizleme = await _denetim.RepairAsync(anahtarlar, true);
            if (!string.IsNullOrEmpty(onizleme.HataMesaji))
            {
                SetError(onizleme.HataMesaji);
                return;
            }

            // Preview rows marked Basarili become the repair count; when none qualify, up to three
            // distinct reasons are shown instead.
            var onarilabilir = onizleme.Satirlar.Where(s => s.Basarili).ToList();
            if (onarilabilir.Count == 0)
            {
                SetError("Seçilen bulguların hiçbiri otomatik onarılamıyor: " +
                         string.Join(" · ", onizleme.Satirlar.Select(s => s.Gerekce).Distinct().Take(3)));
                return;
            }

            // One line per finding kind, for example "  • 3 × çöp değer temizlenecek" when three
            // preview rows share that kind.
            var turAdi = string.Join("\n", onarilabilir
                .GroupBy(s => s.Tur)
                .Select(g => $"  • {g.Count()} × {KategoriMetni(g.Key)}"));

            // Example: 10 preview rows with 7 successful give 3 rows reported as skipped.
            var atlanacak = onizleme.Satirlar.Count - onarilabilir.Count;

            var onay = _dialog.ShowDangerConfirmation(
                $"{onarilabilir.Count} bulgu onarılacak:\n\n{turAdi}\n" +
                (atlanacak > 0 ? $"\n{atlanacak} satır atlanacak (kullanıcı kararı gerektiriyor).\n" : "") +
                "\nEski değerler İşlem Günlüğü'ne (GS1) yazılacak — rapor ve günlük birlikte geri alma reçetesidir.\n\n" +
                "Bu işlem geri alınamaz. Devam edilsin mi?",
                "Barkod Onarımı");

            if (!onay)
            {
                return;
            }

            // The apply call receives all keys, not only the successful preview rows, and the
            // counts shown afterwards come from this result.
            var sonuc = await _denetim.RepairAsync(anahtarlar, false);
            if (!string.IsNullOrEmpty(sonuc.HataMesaji))
            {
                SetError(sonuc.HataMesaji);
                return;
            }

            SetSuccess($"{sonuc.Onarilan} kayıt onarıldı" + (sonuc.Atlanan > 0 ? $", {sonuc.Atlanan} atlandı." : "."));
            // The rescan rebuilds the rows and counters, so repaired findings drop out of the
            // list.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Onarım sırasında hata: {ex.Message}");
        }
        finally
        {
            // LoadDataAsync also clears IsLoading in its own finally, so the flag is already false
            // when the rescan has run.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Sonuç ürünü önerisi — ürün kodu deseninden ambalaj tanımlarına sonuç ürünü adayları önerir.
    /// Önce önizleme gösterilir; onaydan sonra bağlar 'Bilgi' türünde (stok etkisi olmadan) yazılır.
    /// </summary>
    [RelayCommand]
    private async Task SonucUrunuOnerAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            TaramaDurumu = "Ürün kodu deseninden sonuç ürünü adayları çıkarılıyor…";

            // The call with true is used as the preview; nothing is applied before the user
            // confirms below.
            var onizleme = await _packageBarcode.SuggestResultProductsAsync(true);

            if (!string.IsNullOrEmpty(onizleme.HataMesaji))
            {
                SetError(onizleme.HataMesaji);
                return;
            }

            // With no proposal the outcome is reported as success, and the text depends on whether
            // candidates were dropped or none were found.
            if (onizleme.Onerilen == 0)
            {
                SetSuccess(onizleme.Atlanan > 0
                    ? $"Uygulanabilir öneri yok ({onizleme.Atlanan} aday elendi: ad benzerliği düşük " +
                      "ya da kart zaten başka bir ambalajın sonucu)."
                    : "Kod deseninden sonuç ürünü adayı çıkmadı.");
                return;
            }

            // Only rows without an Atlama reason are listed, at most 12. The name similarity
            // prints as a whole percentage, so 0.87 shows as 87% in the current culture's format.
            var ornek = string.Join("\n", onizleme.Satirlar
                .Where(s => s.Atlama == null)
                .Take(12)
                .Select(s => $"  • {s.UrunKodu} / {s.AmbalajKodu}  →  {s.AdayKodu}   ({s.AdBenzerligi:P0})"));

            // Beyond 12 proposals a remainder line is added; with 20 proposals it reads "… ve 8
            // tane daha".
            var onay = _dialog.ShowConfirmation(
                $"{onizleme.Onerilen} ambalaj tanımına sonuç ürünü bağlanacak:\n\n{ornek}" +
                (onizleme.Onerilen > 12 ? $"\n  … ve {onizleme.Onerilen - 12} tane daha" : "") +
                (onizleme.Atlanan > 0
                    ? $"\n\n{onizleme.Atlanan} aday elendi (ad benzerliği düşük ya da " +
                      "kart zaten başka bir ambalajın sonucu)."
                    : "") +
                "\n\n🔴 Bağ türü DAİMA 'Bilgi' olacak — STOK ETKİSİ YOKTUR. 'Stok İkizi'ne yükseltmek her zaman elle karardır.\n\n" +
                "Her satır 'K/O kod deseni önerisi — DOĞRULANMADI' damgası taşır ve toplu geri alınabilir.\n\n" +
                "Devam edilsin mi?",
                "Sonuç Ürünü Önerisi");

            if (!onay)
            {
                return;
            }

            // Applied only after confirmation; the success text uses this result's counts, not the
            // preview's.
            var sonuc = await _packageBarcode.SuggestResultProductsAsync(false);
            if (!string.IsNullOrEmpty(sonuc.HataMesaji))
            {
                SetError(sonuc.HataMesaji);
                return;
            }

            SetSuccess($"{sonuc.Uygulanan} ambalaj tanımına sonuç ürünü bağlandı " +
                       $"(bağ türü: Bilgi, stok etkisi yok)" +
                       (sonuc.Atlanan > 0 ? $", {sonuc.Atlanan} atlandı." : "."));
            // Rescans so the barcode findings reflect the new links.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Sonuç ürünü önerisi hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
            TaramaDurumu = string.Empty;
        }
    }

    [RelayCommand]
    private void ExportExcel()
    {
        // Only the filtered rows in Items are exported, not the full list.
        if (Items.Count == 0)
        {
            SetError("Dışa aktarılacak bulgu yok.");
            return;
        }

        try
        {
            // The name carries the date and time to the minute, so two exports in the same minute
            // write to the same path and the second replaces the first.
            var dosya = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                $"Barkod_Denetimi_{DateTime.Now:yyyyMMdd_HHmm}.csv");

            var sb = new StringBuilder();
            // Column order here matches the value order written for each row below.
            sb.AppendLine("Siddet;Sorun;Kaynak;Alan;Kayit Kodu;Kayit Adi;Mevcut Deger;Onerilen;Aciklama;Otomatik");
            foreach (var s in Items)
            {
                // Name and description are wrapped in double quotes; the other fields are written
                // as they are, with null values written as empty.
                sb.AppendLine(string.Join(';',
                    s.SiddetAdi, s.KategoriAdi, s.Kaynak, s.Alan, s.KayitKodu,
                    $"\"{s.KayitAdi}\"", s.MevcutDeger ?? "", s.OnerilenDeger ?? "", $"\"{s.Aciklama}\"",
                    s.OtomatikOnarilabilir ? "Evet" : "Hayir"));
            }

            // UTF8Encoding(true) writes a byte order mark at the start of the file, so readers
            // such as Excel detect UTF-8 and show Turkish characters.
            File.WriteAllText(dosya, sb.ToString(), new UTF8Encoding(true));
            SetSuccess($"Dışa aktarıldı: {dosya}");
        }
        catch (Exception ex)
        {
            SetError($"Dışa aktarım hatası: {ex.Message}");
        }
    }

    /// <summary>Onay penceresinde bulgu türlerinin anlatımı için.</summary>
    private static string KategoriMetni(Gs1BulguTuru tur) => tur switch
    {
        Gs1BulguTuru.CopDeger => "çöp değer temizlenecek",
        Gs1BulguTuru.BosluklıBarkod => "boşluklu barkod sıkıştırılacak",
        Gs1BulguTuru.UyusmazlikAmac => "amaç 'Ürün Barkodu' yapılacak",
        Gs1BulguTuru.AynıKaydaMukerrer => "mükerrer kayıt pasiflenecek",
        Gs1BulguTuru.YanlisKontrolHane => "kontrol hanesi düzeltilecek",
        Gs1BulguTuru.AmbalajTanimiEksik => "ambalaj tanımı oluşturulacak (barkod ÜRETİLMEZ)",
        Gs1BulguTuru.KoliyeUrunBağıEksik => "boş koli ürüne bağlanacak + barkod kaydı pasiflenecek",
        _ => tur.ToString()
    };
}
