/*
 * View model for the server management page. LoadDataAsync fires four API reads at once, fills
 * each panel on its own and then raises change notifications for the formatted text properties.
 * The commands log in to the API, restart a container, request a PostgreSQL backup or run audit
 * log cleanup. Restart and backup poll the server until a result appears, report progress through
 * IslemSonucu and then reload the page through LoadDataAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Services.Api;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using System.Net.Http;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

/// <summary>
/// Sunucu Yönetimi. Yalnız API-modu: /api/v1/sunucu/* uçları.
/// Rol-tabanlı kod: SYS.SERVER.VIEW (izleme), SYS.SERVER.MANAGE (restart/yedek).
/// </summary>
public partial class SunucuYonetimiViewModel : PageViewModel
{
    /// <summary>
    /// Every server call goes through this client, and its OturumVar flag decides whether the page
    /// can load at all.
    /// </summary>
    private readonly CyriviaApiClientWpf _api;
    private readonly IAuthService _auth;
    private readonly IAuthorizationService _authz;

    /// <summary>
    /// Source for the CPU, RAM, disk, uptime, API and load texts; those getters are computed, so
    /// LoadDataAsync raises their notifications by hand.
    /// </summary>
    [ObservableProperty]
    private SunucuDurum? _durum;

    [ObservableProperty]
    private ObservableCollection<SunucuKonteyner> _konteynerler = new();

    [ObservableProperty]
    private SunucuPgDurum? _pg;

    [ObservableProperty]
    private ObservableCollection<SunucuPgBaglanti> _pgBaglantilar = new();

    [ObservableProperty]
    private ObservableCollection<SunucuPgTablo> _pgTablolar = new();

    [ObservableProperty]
    private ObservableCollection<SunucuYedekDosya> _yedekler = new();

    [ObservableProperty]
    private string? _yedekIstekDurumu;

    /// <summary>
    /// True when the API client has no session; LoadDataAsync then stops before sending any
    /// request.
    /// </summary>
    [ObservableProperty]
    private bool _apiOturumuYok;

    /// <summary>
    /// Joined per-panel failure messages, kept apart from SetError so one failing endpoint does not
    /// hide the others.
    /// </summary>
    [ObservableProperty]
    private string? _panelHatasi;

    /// <summary>
    /// Progress and outcome text shared by the restart, backup and cleanup commands.
    /// </summary>
    [ObservableProperty]
    private string? _islemSonucu;

    public SunucuYonetimiViewModel(CyriviaApiClientWpf api, IAuthService auth, IAuthorizationService authz)
        : base("Sunucu Yönetimi", "Sunucu durumu, konteynerler, PostgreSQL ve yedekler", "ServerNetwork")
    {
        _api = api;
        _auth = auth;
        _authz = authz;
    }

    public override string RequiredPermissionCode => "SYS.SERVER.VIEW";

    // XAML binding yardımcıları — ham rakamı tek consumer'dan format'lar.
    public string CpuMetni => Durum?.Host != null ? $"%{Durum.Host.CpuYuzde:N1}" : "—";
    /// <summary>
    /// Used RAM is total minus available, and KB divided by 1048576 gives GB: a total of 8388608 KB
    /// with 2097152 KB available shows as 6.0 / 8.0 GB, with the decimal separator taken from the
    /// current culture.
    /// </summary>
    public string RamMetni => Durum?.Host != null
        ? $"{(Durum.Host.RamToplamKb - Durum.Host.RamKullanilabilirKb) / 1048576.0:N1} / {Durum.Host.RamToplamKb / 1048576.0:N1} GB"
        : "—";
    /// <summary>
    /// Bytes divided by 1073741824 give GB, and N0 rounds to whole numbers: 53687091200 free bytes
    /// show as 50 GB.
    /// </summary>
    public string DiskMetni => Durum?.SrvDisk != null
        ? $"{Durum.SrvDisk.BosBayt / 1073741824.0:N0} GB boş / {Durum.SrvDisk.ToplamBayt / 1073741824.0:N0} GB"
        : "—";
    /// <summary>
    /// Only whole days are shown: 200000 seconds is 2.3 days and displays as 2 gün.
    /// </summary>
    public string HostUptimeMetni => Durum?.Host != null
        ? $"{TimeSpan.FromSeconds(Durum.Host.UptimeSn).Days} gün" : "—";
    /// <summary>
    /// Uptime is shown in hours to one decimal place, so 5400 seconds displays as 1.5 sa.
    /// </summary>
    public string ApiMetni => Durum != null
        ? $"v{Durum.Api.Surum} · {TimeSpan.FromSeconds(Durum.Api.UptimeSn).TotalHours:N1} sa" : "—";
    public string PgMetni => Pg != null ? $"{Pg.DbBoyutBayt / 1048576.0:N0} MB" : "—";
    /// <summary>
    /// The cache hit ratio arrives as a fraction and is scaled by 100: 0.987 displays as %98.7.
    /// </summary>
    public string CacheHitMetni => Pg?.CacheHitOrani != null ? $"%{Pg.CacheHitOrani * 100:N1}" : "—";
    public string LoadMetni => Durum?.Host != null
        ? $"{Durum.Host.Load1:N2} · {Durum.Host.Load5:N2} · {Durum.Host.Load15:N2}" : "—";

    /// <summary>
    /// Computed with no backing field, so the view only learns of changes through the notification
    /// at the end of LoadDataAsync.
    /// </summary>
    public bool CanManage => _authz.IsAdmin || _authz.CanView("SYS.SERVER.MANAGE");

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            PanelHatasi = null;
            // When there is no session the method returns and the previous panel data stays as it
            // was.
            ApiOturumuYok = !_api.OturumVar;
            if (ApiOturumuYok) return;

            // All four requests start before any await, so they run concurrently; after WhenAll,
            // each .Result reads a completed task and does not block.
            var tDurum = _api.GetAsync<SunucuDurum>("api/v1/sunucu/durum");
            var tKon = _api.GetAsync<List<SunucuKonteyner>>("api/v1/sunucu/konteynerler");
            var tPg = _api.GetAsync<SunucuPgDurum>("api/v1/sunucu/pg");
            var tYed = _api.GetAsync<SunucuYedekEnvanter>("api/v1/sunucu/yedekler");
            await Task.WhenAll(tDurum, tKon, tPg, tYed);

            // Panel izolasyonu: biri patlasa diğerleri dolu gelir (J5 dersi — tek toplu SetError yok).
            var sorunlar = new List<string>();
            // On failure Durum is not reassigned, so the panel keeps its last good value next to
            // the error text.
            if (tDurum.Result.BasariliMi) Durum = tDurum.Result.Veri;
            else sorunlar.Add("Durum: " + tDurum.Result.Hata);

            // A successful response with no body gives an empty list.
            if (tKon.Result.BasariliMi) Konteynerler = new ObservableCollection<SunucuKonteyner>(tKon.Result.Veri ?? new());
            else sorunlar.Add("Konteynerler: " + tKon.Result.Hata);

            // A success with a null body also counts as a problem and adds an entry with the
            // response's Hata text.
            if (tPg.Result.BasariliMi && tPg.Result.Veri != null)
            {
                Pg = tPg.Result.Veri;
                // The collections are replaced, not filled in place, so the generated setters
                // raise change notifications and the bound grids rebind.
                PgBaglantilar = new ObservableCollection<SunucuPgBaglanti>(Pg.Baglantilar);
                PgTablolar = new ObservableCollection<SunucuPgTablo>(Pg.EnBuyukTablolar);
            }
            else sorunlar.Add("PostgreSQL: " + tPg.Result.Hata);

            if (tYed.Result.BasariliMi && tYed.Result.Veri != null)
            {
                Yedekler = new ObservableCollection<SunucuYedekDosya>(tYed.Result.Veri.Dosyalar);
                // Maps the latest backup request's state to a status line; a missing or
                // unrecognised state gives null, which clears the line.
                YedekIstekDurumu = tYed.Result.Veri.SonIstek?.Durum switch
                {
                    "bekliyor" => "⏳ Yedek isteği bekliyor (bekçi ~1 dk)",
                    "isleniyor" => "⚙ Yedek alınıyor…",
                    "tamam" => "✓ Son istek: " + tYed.Result.Veri.SonIstek.Dosya,
                    "hata" => "✕ Son istek HATA: " + tYed.Result.Veri.SonIstek.Hata,
                    _ => null
                };
            }
            else sorunlar.Add("Yedekler: " + tYed.Result.Hata);

            // The session flag is read again after the requests.
            ApiOturumuYok = !_api.OturumVar;
            // PanelHatasi was cleared at the start, so it stays null when every panel succeeded.
            if (sorunlar.Count > 0) PanelHatasi = string.Join("  ·  ", sorunlar);

            // Notifications for the computed text properties, raised after Durum and Pg hold their
            // new values.
            OnPropertyChanged(nameof(CpuMetni)); OnPropertyChanged(nameof(RamMetni));
            OnPropertyChanged(nameof(DiskMetni)); OnPropertyChanged(nameof(HostUptimeMetni));
            OnPropertyChanged(nameof(ApiMetni)); OnPropertyChanged(nameof(PgMetni));
            OnPropertyChanged(nameof(CacheHitMetni)); OnPropertyChanged(nameof(LoadMetni));
            OnPropertyChanged(nameof(CanManage));
        }
        catch (Exception ex) { SetError("Sunucu bilgileri yüklenirken hata: " + ex.Message); }
        finally { IsDataInitialized = true; IsLoading = false; }
    }

    /// <summary>
    /// API oturumu yokken oturumdaki kullanıcının parolası sorulur ve API'ye giriş yapılır;
    /// giriş başarılıysa sunucu bilgileri yeniden yüklenir.
    /// </summary>
    [RelayCommand]
    private async Task ApiyeBaglanAsync()
    {
        // The user name comes from the desktop login, and only the password is asked for; an empty
        // or cancelled password aborts without an error.
        var kullanici = _auth.CurrentUser?.Username;
        if (string.IsNullOrEmpty(kullanici)) { SetError("Oturum bilgisi yok."); return; }
        var parola = Views.Dialogs.ParolaSorDialog.Sor($"API oturumu için '{kullanici}' parolası:");
        if (string.IsNullOrEmpty(parola)) return;

        IsLoading = true;
        try
        {
            var sonuc = await _api.GirisAsync(kullanici, parola);
            if (!sonuc.BasariliMi) { SetError("API girişi başarısız: " + sonuc.Hata); return; }
            // After a successful login the whole page reloads, which also clears ApiOturumuYok.
            await LoadDataAsync();
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task KonteynerRestartAsync(SunucuKonteyner? k)
    {
        // A null container or one marked as not restartable is ignored silently.
        if (k == null || !k.RestartEdilebilir) return;
        // Restarting cyrivia-api drops this client's own connection, so the prompt adds a warning
        // and the reply is handled differently below.
        var uyari = k.Ad == "cyrivia-api"
            ? "API yeniden başlarken TÜM istemciler 10-30 sn bağlantı kaybeder.\n\n"
            : "";
        if (System.Windows.MessageBox.Show(
                $"{uyari}'{k.Ad}' konteyneri yeniden başlatılsın mı?",
                "Sunucu Operasyonu",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            return;

        IslemSonucu = $"'{k.Ad}' yeniden başlatılıyor…";
        var sonuc = await _api.PostAsync<object>($"api/v1/sunucu/konteyner/{k.Ad}/restart", null);
        if (!sonuc.BasariliMi) { IslemSonucu = null; SetError("Restart başarısız: " + sonuc.Hata); return; }

        // API restart'ında client kopar — bekle, health'le geri gelmeyi göster, yenile.
        if (k.Ad == "cyrivia-api")
        {
            // Waits 3 s, then checks health every 2 s until 60 s after the start. Exceptions are
            // swallowed as not back yet, so an answer on the third check arrives after about 7 s
            // plus request time.
            var basladi = DateTime.UtcNow;
            await Task.Delay(3000);
            while ((DateTime.UtcNow - basladi).TotalSeconds < 60)
            {
                try
                {
                    if ((await _api.GetAsync<object>("health")).BasariliMi)
                    {
                        IslemSonucu = $"✓ API geri geldi ({(DateTime.UtcNow - basladi).TotalSeconds:N0} sn)";
                        await LoadDataAsync();
                        return;
                    }
                }
                catch { /* hâlâ yok — devam */ }
                await Task.Delay(2000);
            }
            IslemSonucu = "⚠ API 60 sn içinde geri gelmedi — sunucuyu kontrol edin.";
        }
        else
        {
            // Other containers get a fixed 2.5 s pause before the reload, with no health check.
            IslemSonucu = $"✓ '{k.Ad}' yeniden başlatıldı.";
            await Task.Delay(2500);
            await LoadDataAsync();
        }
    }

    [RelayCommand]
    private async Task YedekAlAsync()
    {
        if (System.Windows.MessageBox.Show(
                "PostgreSQL yedeği ŞİMDİ alınsın mı? (Host bekçisi ~1 dk içinde pg_dump koşar.)",
                "Sunucu Operasyonu",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            return;

        var sonuc = await _api.PostAsync<object>("api/v1/sunucu/yedek", null);
        if (!sonuc.BasariliMi) { SetError("Yedek isteği başarısız: " + sonuc.Hata); return; }
        IslemSonucu = "⏳ Yedek isteği bırakıldı — sonuç bekleniyor…";

        // İlerleme: ~1 dk içinde bekçi alır; 5 sn'de bir yoklayıp sonucu göster (max 5 dk).
        var basladi = DateTime.UtcNow;
        var yeniIstekGoruldu = false;
        // The inventory is polled every 5 s for up to 5 minutes, about 60 polls; a failed poll
        // simply moves on to the next one.
        while ((DateTime.UtcNow - basladi).TotalMinutes < 5)
        {
            await Task.Delay(5000);
            var env = await _api.GetAsync<SunucuYedekEnvanter>("api/v1/sunucu/yedekler");
            var son = env.Veri?.SonIstek;
            // SonIstek is the most recent request; a final state counts only after this request
            // has been seen waiting or running, so an earlier backup's result is not reported.
            if (env.BasariliMi && son != null && (son.Durum == "bekliyor" || son.Durum == "isleniyor"))
                yeniIstekGoruldu = true;
            // Only a terminal state for the request seen in this loop ends it; the page then
            // reloads so the new file appears in Yedekler.
            if (yeniIstekGoruldu && env.BasariliMi && son != null && (son.Durum == "tamam" || son.Durum == "hata"))
            {
                IslemSonucu = son.Durum == "tamam"
                    ? $"✓ Yedek alındı: {son.Dosya}"
                    : $"✕ Yedek HATASI: {son.Hata}";
                await LoadDataAsync();
                return;
            }
        }
        // Reached only on timeout; the request may still finish later on the server.
        IslemSonucu = "⚠ Yedek sonucu 5 dk içinde gelmedi — envanteri yenileyip kontrol edin.";
    }

    [RelayCommand]
    private async Task GunlukTemizligiAsync()
    {
        if (System.Windows.MessageBox.Show(
                "İşlem Günlüğü saklama temizliği çalıştırılsın mı?\n" +
                "(AUDIT.RETENTION_DAYS'ten eski satırlar silinir; CRITICAL izler 10 yıl korunur.)",
                "Sunucu Operasyonu",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            return;

        IsLoading = true;
        try
        {
            // An audit entry at CRITICAL level is written before the cleanup runs. When
            // IslemGunlugu.Aktif is null, both calls turn into completed tasks.
            await (IslemGunlugu.Aktif?.TryKaydetAsync("Sunucu", "Delete", "AuditLog",
                null, "Saklama temizliği elle tetiklendi", null, "CRITICAL") ?? Task.CompletedTask);
            await (IslemGunlugu.Aktif?.TrySaklamaTemizligiAsync() ?? Task.CompletedTask);
            // This message is set whenever both awaits finish without an exception, including when
            // no active log instance existed.
            IslemSonucu = "✓ Saklama temizliği tamamlandı.";
        }
        finally { IsLoading = false; }
    }
}
