/*
 * Backs an admin page that previews and wipes transaction data through
 * ITransactionDataResetService, and separately creates, re-dates and removes a tagged demo
 * production data set through IDemoUretimSeeder. LoadDataAsync fills both previews. Each action
 * command sets IsLoading, clears the error, calls the service, writes an audit entry through
 * IslemGunlugu.Aktif when one is set, and reports through SetSuccess or SetError. The reset and
 * the demo delete first ask for confirmation in a Yes/No MessageBox, as does demo creation. The
 * reset is gated by CanReset; demo creation and deletion are gated by DemoVarMi, which only
 * DemoOnizlemeYukleAsync updates.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Infrastructure.Services.Admin;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

/// <summary>
/// Muhasebe test ortamı yardımcı ekranı — muhasebe hareket verilerini tek
/// tuşla sıfırlar (tanımlar korunur). Tehlikeli; onay zinciri.
/// </summary>
public partial class DataResetViewModel : PageViewModel
{
    private readonly ITransactionDataResetService _resetService;
    private readonly IDemoUretimSeeder _demoSeeder;

    /// <summary>
    /// Replaced with a new collection on each load rather than mutated, so bindings pick up the
    /// change through the property notification.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ResetPreviewRow> _previewRows;

    [ObservableProperty] private long _totalRows;
    [ObservableProperty] private string _databaseName = "";

    /// <summary>
    /// Raises CanReset's change notification, so the reset button re-evaluates when the backup
    /// checkbox toggles. A successful reset sets it back to false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanReset))]
    private bool _isBackedUp;

    /// <summary>
    /// Passed straight to ResetAsync. The result's Reseeded flag reports whether identity reseeding
    /// actually happened.
    /// </summary>
    [ObservableProperty] private bool _reseedIdentity = true;

    /// <summary>
    /// Also raises CanReset's notification, so every keystroke re-checks the confirmation word.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanReset))]
    private string _confirmText = "";

    // ---- Demo veri üretimi (canlı sistemde muhasebe testi) ----
    [ObservableProperty] private ObservableCollection<DemoTemizlikSatir> _demoPreviewRows;
    [ObservableProperty] private long _demoTotalRows;
    [ObservableProperty] private string? _demoUretimZamani;
    [ObservableProperty] private string? _demoSonuc;

    /// <summary>
    /// Mirrors the preview's ManifestVar flag and drives DemoUretilebilir. It is set to false
    /// whenever the preview call fails.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DemoUretilebilir))]
    private bool _demoVarMi;

    public DataResetViewModel(
        ITransactionDataResetService resetService,
        IDemoUretimSeeder demoSeeder)
        : base("Hareket Verilerini Sıfırla", "Muhasebe testi için tüm hareket verisini sil + bakiyeleri 0'la (tanımlar korunur)", "DatabaseRemove")
    {
        _resetService = resetService;
        _demoSeeder = demoSeeder;
        // Both collections start empty so bindings never see null before LoadDataAsync runs.
        PreviewRows = new ObservableCollection<ResetPreviewRow>();
        DemoPreviewRows = new ObservableCollection<DemoTemizlikSatir>();
    }

    /// <summary>
    /// The input is trimmed and then compared ordinally and case-sensitively: " SIFIRLA " passes,
    /// "sifirla" fails, and a null ConfirmText yields null, which is never equal.
    /// </summary>
    public bool CanReset => IsBackedUp && string.Equals(ConfirmText?.Trim(), "SIFIRLA", StringComparison.Ordinal);

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            var preview = await _resetService.GetPreviewAsync();
            // Sorted by row count, descending, so the largest tables appear first.
            PreviewRows = new ObservableCollection<ResetPreviewRow>(
                preview.Tables.OrderByDescending(t => t.Rows));
            TotalRows = preview.TotalRows;
            DatabaseName = preview.DatabaseName;

            // Runs inside the same try block. An exception here skips IsDataInitialized and
            // surfaces as the preview error.
            await DemoOnizlemeYukleAsync();

            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Önizleme alınamadı: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task ResetAsync()
    {
        // The RelayCommand has no CanExecute binding, so this check is what actually blocks a
        // reset without a backup and the confirmation word.
        if (!CanReset) return;

        var sure = MessageBox.Show(
            $"DİKKAT!\n\n" +
            $"{DatabaseName} veritabanındaki TÜM hareket verisi SİLİNECEK:\n" +
            $"• Faturalar, irsaliyeler, siparişler, mal kabul\n" +
            $"• Tahsilat/tediye, çek, cari/kasa/banka hareketleri\n" +
            $"• Stok lot/hareketleri\n" +
            $"• Muhasebe fişleri, mizan, bakiye snapshot\n\n" +
            $"~{TotalRows:N0} satır silinecek; cari/kasa/banka/hesap bakiyeleri 0'lanacak.\n" +
            $"Tanımlar (müşteri/ürün/iskonto/hesap planı) KORUNUR.\n\n" +
            $"Yedek: Sunucu Yönetimi'nden alındığı ONAYLANDI (pg_dump sunucu diskinde).\n\n" +
            $"Devam edilsin mi? (Geri alınamaz)",
            "Hareket Verilerini Sıfırla", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Any answer other than Yes aborts before IsLoading or the error state is touched.
        if (sure != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            ClearError();

            var result = await _resetService.ResetAsync(ReseedIdentity);
            if (result.IsSuccess && result.Data != null)
            {
                var r = result.Data;
                // Aktif may be null. The null-conditional call then yields a null Task, and the ??
                // fallback keeps the await from throwing.
                await (Infrastructure.Services.SystemAdmin.IslemGunlugu.Aktif?.TryKaydetAsync(
                    "Sistem", "Delete", "TransactionData",
                    null, $"Hareket verileri sıfırlandı ({DatabaseName}): {r.ClearedTables} tablo / {r.DeletedRows:N0} satır silindi, {r.BalanceResets} bakiye 0'landı{(r.Reseeded ? ", ID'ler 1'den" : "")}",
                    onem: "CRITICAL") ?? Task.CompletedTask);
                SetSuccess($"Sıfırlandı: {r.ClearedTables} tablo / {r.DeletedRows:N0} satır silindi, {r.BalanceResets} bakiye 0'landı{(r.Reseeded ? ", ID'ler 1'den" : "")}.");
                // Clearing both inputs turns CanReset false, so a second reset needs a fresh
                // backup tick and confirmation word.
                ConfirmText = "";
                IsBackedUp = false;
                // Reloads both previews so the counts reflect the post-reset state.
                await LoadDataAsync();
            }
            else
            {
                SetError(result.ErrorMessage ?? "Sıfırlama başarısız.");
            }
        }
        catch (Exception ex)
        {
            SetError($"Sıfırlama hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ---------------------------------------------------------------
    //  Demo üretim / kaldırma
    // ---------------------------------------------------------------
    public bool DemoUretilebilir => !DemoVarMi;

    /// <summary>
    /// On an unsuccessful or empty result, all demo state is cleared and no error is set, so a
    /// failed preview looks the same as having no demo data. Exceptions are not caught here and
    /// propagate to the calling command.
    /// </summary>
    private async Task DemoOnizlemeYukleAsync()
    {
        var r = await _demoSeeder.TemizlikOnizlemeAsync();
        if (!r.IsSuccess || r.Data == null)
        {
            DemoPreviewRows = new ObservableCollection<DemoTemizlikSatir>();
            DemoTotalRows = 0;
            DemoVarMi = false;
            DemoUretimZamani = null;
            return;
        }
        var onizleme = r.Data;
        DemoVarMi = onizleme.ManifestVar;
        DemoUretimZamani = onizleme.UretimZamani;
        DemoPreviewRows = new ObservableCollection<DemoTemizlikSatir>(
            onizleme.Tablolar.Where(t => t.Satir > 0));
        DemoTotalRows = onizleme.ToplamSatir;
    }

    [RelayCommand]
    public async Task DemoUretAsync()
    {
        // Generation is refused while a manifest exists, so two demo sets are never stacked.
        if (DemoVarMi)
        {
            SetError("Demo verisi zaten var — önce SİL çalıştırın.");
            return;
        }

        var onay = MessageBox.Show(
            "CANLI SİSTEMDE demo üretim zinciri kurulacak:\n\n" +
            "• Hammadde + AMBALAJ stoğu SAYIM FİŞİ ile girer (UN 700 / SU 250 / TUZ 20 / NİŞASTA 30 KG ·\n" +
            "  paket 500 g 2.000 + 1 Kg 1.000 AD · koli 500 g 500 + 1 Kg 300 AD)\n" +
            "• 5 üretim emri (adımları ilerlemiş + CCP ölçümlü)\n" +
            "• 3 malzeme talebi (Talep Edildi / Hazırlanıyor / Hazır — SEVK EDİLMEZ)\n" +
            "• 2 parti + 2 teslim → ÜRETİM ARA DEPOSU (dökme yarımamul; kuyrukta bekler, KABUL EDİLMEZ)\n" +
            "• 2 PAKETLEME emri (Serbest + Devam Ediyor) — dökmeden ambalajlı MAMUL; TAMAMLANMAZ,\n" +
            "  mamul teslimi siz tamamlayınca doğar (reçete ÇİFT ÇIKTILI: 500 g + 1 Kg)\n\n" +
            "Muhasebe fişi ÜRETİLMEZ. Ancak sayım eşitlemesi GERÇEK stok hareketi (Düzeltme) yazdığı için\n" +
            "demo süresince STOK DEFTERİ 150 HESABIYLA TUTMAZ; SİL çalıştırıldığında parite geri gelir.\n\n" +
            "Üretilen her kayıt işaretlenir ve SİL ile tamamen kaldırılabilir.\n\n" +
            "Devam edilsin mi?",
            "Demo Üretim Verisi Üret", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (onay != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            ClearError();
            // Clears the previous summary so a failed run doesn't show stale output.
            DemoSonuc = null;

            var result = await _demoSeeder.UretAsync();
            if (result.IsSuccess && result.Data != null)
            {
                DemoSonuc = result.Data.Ozet;
                // Each note goes on its own line after the summary; an empty list adds nothing.
                var notlar = result.Data.Notlar.Count > 0
                    ? "\n" + string.Join("\n", result.Data.Notlar)
                    : "";
                await (Infrastructure.Services.SystemAdmin.IslemGunlugu.Aktif?.TryKaydetAsync("Sistem", "Create", "DemoData",
                    null, $"Demo üretim verisi üretildi: {result.Data.Ozet}", "DEMO-UE01", "INFO") ?? Task.CompletedTask);
                SetSuccess("Demo üretildi: " + result.Data.Ozet + notlar);
            }
            else
            {
                SetError(result.ErrorMessage ?? "Demo üretilemedi.");
            }

            // Reloads whether generation succeeded or not, so DemoVarMi turns true after a
            // successful run and the delete path becomes available.
            await DemoOnizlemeYukleAsync();
        }
        catch (Exception ex)
        {
            SetError($"Demo üretim hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Var olan #DEMO-UE01 verisinin tarihlerini bugüne taşır.
    /// </summary>
    [RelayCommand]
    public async Task DemoTarihKaydirAsync()
    {
        // Unlike the create and delete commands, this one checks neither DemoVarMi nor a
        // confirmation, and it does not reload the preview afterwards.
        try
        {
            IsLoading = true;
            ClearError();

            var result = await _demoSeeder.TarihleriBugunuKaydirAsync();
            if (result.IsSuccess && result.Data != null)
            {
                await (Infrastructure.Services.SystemAdmin.IslemGunlugu.Aktif?.TryKaydetAsync("Sistem", "Update", "DemoData",
                    null, $"Demo verisi tarihleri bugüne kaydırıldı: {result.Data.GuncellenenEmir} emir, {result.Data.GuncellenenAdim} adım, {result.Data.GuncellenenParti} parti, {result.Data.GuncellenenPaket} paketleme emri",
                    "DEMO-UE01", "INFO") ?? Task.CompletedTask);
                SetSuccess($"Tarihler bugüne kaydırıldı: {result.Data.GuncellenenEmir} emir, {result.Data.GuncellenenAdim} adım, " +
                    $"{result.Data.GuncellenenCcp} CCP ölçümü, {result.Data.GuncellenenParti} parti, {result.Data.GuncellenenTeslim} teslim, " +
                    $"{result.Data.GuncellenenTalep} malzeme talebi, {result.Data.GuncellenenPaket} paketleme emri.");
            }
            else
            {
                SetError(result.ErrorMessage ?? "Tarihler kaydırılamadı.");
            }
        }
        catch (Exception ex)
        {
            SetError($"Tarih kaydırma hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task DemoSilAsync()
    {
        // DemoVarMi may be stale here; the refresh below updates the counts before the user
        // confirms.
        if (!DemoVarMi)
        {
            SetError("Silinecek demo verisi yok.");
            return;
        }

        // Önizleme üzerinden onayla (ekran açık kalmış olabilir — güncel say)
        await DemoOnizlemeYukleAsync();

        // Builds one bullet per table that has rows, using the freshly loaded preview. For
        // example, a table with 1500 rows renders as "   • name: 1,500" under the current culture.
        var dokum = string.Join("\n", DemoPreviewRows.Select(t => $"   • {t.Tablo}: {t.Satir:N0}"));
        var onay = MessageBox.Show(
            $"Demo üretim verisi (#DEMO-UE01) SİLİNECEK.\n\n" +
            $"Toplam ~{DemoTotalRows:N0} satır:\n{dokum}\n\n" +
            $"Rezerve edilen stok geri açılır, ürettiğimiz demo tanımları kaldırılır.\n" +
            $"🔴 Silme, demo ÜRÜNLERİNİN TAMAMINA (BRIVALIX-HM-* hammadde · BRIVALIX-AM-* ambalaj/koli ·\n" +
            $"BRIVALIX-YM-* dökme · BRIVALIX-MM-* mamul) ait TÜM izleri kapsar — bu ürünlerde demo öncesinden\n" +
            $"kalmış kayıt varsa o da gider. Paketlemeden doğan mamul lotu, teslimi ve tüketim\n" +
            $"hareketleri de silinir. Başka ürünlere dokunulmaz.\n\n" +
            $"Devam edilsin mi?",
            "Demo Üretim Verisini Sil", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Anything other than Yes leaves the data untouched.
        if (onay != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            ClearError();

            var result = await _demoSeeder.SilAsync();
            if (result.IsSuccess && result.Data != null)
            {
                // The earlier generation summary no longer applies once the demo data is removed.
                DemoSonuc = null;
                await (Infrastructure.Services.SystemAdmin.IslemGunlugu.Aktif?.TryKaydetAsync("Sistem", "HardDelete", "DemoData",
                    null, $"Demo üretim verisi silindi: {result.Data.SilinenSatir:N0} satır / {result.Data.DokunulanTablo} tablo{(result.Data.TamTemizlik ? "" : " (KISMEN)")}",
                    "DEMO-UE01", "CRITICAL") ?? Task.CompletedTask);
                var ek = result.Data.Notlar.Count > 0
                    ? "\n" + string.Join("\n", result.Data.Notlar)
                    : "";
                // A partial cleanup is still reported through SetSuccess, only with a different
                // heading; the audit entry marks it with "(KISMEN)".
                var baslik = result.Data.TamTemizlik ? "Demo temizlendi" : "Demo KISMEN temizlendi";
                // Optional clauses appear only for positive counts or a set flag. For example,
                // CozulenRezerv 3, DuzeltilenLokasyon 0 and no flag give "…tablo, 3 lot rezervi
                // çözüldü." followed by any notes.
                SetSuccess($"{baslik}: {result.Data.SilinenSatir:N0} satır / {result.Data.DokunulanTablo} tablo" +
                    (result.Data.CozulenRezerv > 0 ? $", {result.Data.CozulenRezerv} lot rezervi çözüldü" : "") +
                    (result.Data.DuzeltilenLokasyon > 0 ? $", {result.Data.DuzeltilenLokasyon} raf boşaltıldı" : "") +
                    (result.Data.AnaDepoBayragiGeriAlindi ? ", ana depo bayrağı geri alındı" : "") + "." + ek);
            }
            else
            {
                SetError(result.ErrorMessage ?? "Demo silinemedi.");
            }

            // Reloads after both success and failure, so DemoVarMi reflects whatever the deletion
            // actually left behind.
            await DemoOnizlemeYukleAsync();
        }
        catch (Exception ex)
        {
            SetError($"Demo silme hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
