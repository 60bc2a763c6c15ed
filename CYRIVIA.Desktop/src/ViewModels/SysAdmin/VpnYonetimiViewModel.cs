/*
 * Manages WireGuard VPN client profiles through an HTTP API: it loads the peer list, creates and
 * revokes peers, and opens a dialog to share a peer's config text. Create and revoke only submit a
 * request. The outcome is then learned by polling a shared request-status endpoint every 3 seconds
 * until a matching finished entry appears or 90 seconds pass. One page-lifetime cancellation
 * source is passed to those posts and polls, and the Mesgul flag stops create and revoke from
 * overlapping. Without an API session, loading stops early and ApiyeBaglanAsync asks for a
 * password, logs in and reloads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Services.Api;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

public class VpnPeerVm
{
    public int Id { get; set; }
    public string Description { get; set; } = null!;
    public string PublicKey { get; set; } = null!;
    public string AllowedIp { get; set; } = null!;
    public string? ConfigFileName { get; set; }
    public string? CreatedByUsername { get; set; }
    public bool Revoked { get; set; }
    public DateTime CreatedDate { get; set; }

    public string DurumMetni => Revoked ? "İptal edildi" : "Aktif";
    /// <summary>
    /// ToLocalTime treats a UTC or unspecified CreatedDate as UTC and shifts it to local time
    /// before formatting it as day.month.year hours:minutes.
    /// </summary>
    public string TarihMetni => CreatedDate.ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    /// <summary>
    /// PeerName, not Description, is the key used in the conf download and revoke URLs; it stays
    /// "?" when the API sends no value.
    /// </summary>
    public string PeerName { get; set; } = "?";
    /// <summary>
    /// Only non-revoked peers are shareable; PaylasAsync checks Revoked again before downloading.
    /// </summary>
    public bool PaylasilabilirMi => !Revoked;
}

/// <summary>
/// Holds the single status entry returned by the request-status endpoint; the poll compares Durum
/// with "tamam" and "hata", and IptalMi tells a revoke request from a create request.
/// </summary>
public class VpnIstekDurumVm
{
    public string? Ad { get; set; }
    public string Durum { get; set; } = "?";
    public string? Ip { get; set; }
    public string? PublicKey { get; set; }
    public bool IptalMi { get; set; }
    public string? Hata { get; set; }
}

public partial class VpnYonetimiViewModel : PageViewModel
{
    private readonly CYRIVIA.Desktop.Services.Api.CyriviaApiClientWpf _api;
    private readonly IAuthService _auth;
    private readonly IAuthorizationService _authz;

    [ObservableProperty] private ObservableCollection<VpnPeerVm> _peerler = [];
    [ObservableProperty] private bool _apiOturumuYok;
    [ObservableProperty] private string? _panelHatasi;
    [ObservableProperty] private string? _islemSonucu;
    [ObservableProperty] private bool _mesgul;

    /// <summary>
    /// Its token is used by the create and revoke posts and by the polling loop; SayfadanCikildi
    /// cancels it.
    /// </summary>
    private readonly CancellationTokenSource _sayfaCts = new();

    /// <summary>
    /// Raised again after each load so bindings that depend on admin rights are re-evaluated.
    /// </summary>
    public bool CanManage => _authz.IsAdmin;

    public VpnYonetimiViewModel(
        CYRIVIA.Desktop.Services.Api.CyriviaApiClientWpf api,
        IAuthService auth,
        IAuthorizationService authz)
        : base("VPN İstemci Yönetimi", "WireGuard uzak erişim profilleri", "ShieldLock")
    {
        _api = api;
        _auth = auth;
        _authz = authz;
    }

    /// <summary>Sayfadan çıkınca bekleme döngüsü (3 sn poll) anında durur.</summary>
    public void SayfadanCikildi()
    {
        // Any exception from Cancel is ignored so leaving the page never throws.
        try { _sayfaCts.Cancel(); } catch { }
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            PanelHatasi = null;
            // Checked before the request so that no call is made without a session.
            ApiOturumuYok = !_api.OturumVar;
            if (ApiOturumuYok) return;

            var sonuc = await _api.GetAsync<List<VpnPeerVm>>("api/v1/vpn/liste");
            // Re-read after the call because the client's session state can change while the
            // request runs.
            ApiOturumuYok = !_api.OturumVar;
            if (sonuc.BasariliMi)
                Peerler = new(sonuc.Veri ?? new List<VpnPeerVm>());
            else
                PanelHatasi = "Liste yüklenemedi: " + sonuc.Hata;

            OnPropertyChanged(nameof(CanManage));
        }
        catch (Exception ex)
        {
            SetError("VPN istemcileri yüklenirken hata: " + ex.Message);
        }
        finally
        {
            // Set on every path, including a missing session or an exception, so the page counts
            // as initialized after any attempt.
            IsDataInitialized = true;
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ApiyeBaglanAsync()
    {
        var kullanici = _auth.CurrentUser?.Username;
        if (string.IsNullOrEmpty(kullanici)) { SetError("Oturum bilgisi yok."); return; }
        var parola = CYRIVIA.Desktop.Views.Dialogs.ParolaSorDialog.Sor(
            $"API oturumu için '{kullanici}' parolası:");
        // A cancelled dialog or an empty password ends the command without an error.
        if (string.IsNullOrEmpty(parola)) return;

        IsLoading = true;
        try
        {
            var sonuc = await _api.GirisAsync(kullanici, parola);
            if (!sonuc.BasariliMi)
            {
                SetError("API girişi başarısız: " + sonuc.Hata);
                return;
            }
            // LoadDataAsync clears IsLoading itself; the outer finally still covers the
            // failed-login path.
            await LoadDataAsync();
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task OlusturAsync()
    {
        // Rejects non-admins and a second create or revoke while one is still running.
        if (!CanManage || Mesgul) return;
        var giris = CYRIVIA.Desktop.Views.Dialogs.VpnPeerOlusturDialog.Sor();
        if (giris == null) return;
        var (ad, aciklama) = giris.Value;

        Mesgul = true;
        try
        {
            ClearError();
            var ct = _sayfaCts.Token;

            IslemSonucu = $"⏳ '{ad}' için istek bırakılıyor…";
            var ist = await _api.PostAsync<object>("api/v1/vpn/olustur", new { name = ad, description = aciklama }, ct);
            if (!ist.BasariliMi)
            {
                IslemSonucu = null;
                SetError("Oluşturma başarısız: " + ist.Hata);
                return;
            }
            IslemSonucu = $"⏳ '{ad}' üretiliyor — bekçi birkaç saniye içinde tamamlar…";

            // Waits for a finished create entry (iptalBeklenen false) whose name matches ad.
            var durum = await IstekBiteneKadarBekleAsync(ad, iptalBeklenen: false, ct);
            // Null means no matching finished entry appeared within 90 seconds; the peer may still
            // be produced later, so the user is asked to refresh.
            if (durum == null) { IslemSonucu = "⚠ Üretim 90 sn içinde tamamlanmadı — listeyi yenileyin."; return; }
            if (durum.Durum == "hata") { IslemSonucu = null; SetError("Üretim HATASI: " + durum.Hata); return; }
            // If the page was left after polling ended, the reload and the share dialog are
            // skipped.
            if (ct.IsCancellationRequested) return;

            await LoadDataAsync();
            IslemSonucu = $"✓ '{ad}' üretildi. Profil paylaşım penceresi açılıyor…";
            // Goes straight into downloading and sharing the new peer's profile by name.
            await ProfilPaylasAsync(ad);
        }
        catch (OperationCanceledException) { }
        finally { Mesgul = false; }
    }

    [RelayCommand]
    private async Task PaylasAsync(VpnPeerVm peer)
    {
        if (peer == null) return;
        if (peer.Revoked)
        {
            SetError("İptal edilmiş istemcinin profili paylaşılamaz.");
            return;
        }
        await ProfilPaylasAsync(peer.PeerName);
    }

    private async Task ProfilPaylasAsync(string ad)
    {
        // Downloads the config as text by peer name; a success with blank text is treated as a
        // failure as well.
        var ind = await _api.IndirMetinAsync("api/v1/vpn/conf/" + ad);
        if (!ind.BasariliMi || string.IsNullOrWhiteSpace(ind.Veri))
        {
            SetError("Profil indirilemedi: " + ind.Hata);
            return;
        }
        // Shown modally over the main window, so the calling command only finishes after the
        // dialog closes.
        new CYRIVIA.Desktop.Views.Dialogs.VpnPaylasDialog(ad, ind.Veri)
        {
            Owner = System.Windows.Application.Current.MainWindow
        }.ShowDialog();
    }

    [RelayCommand]
    private async Task IptalAsync(VpnPeerVm peer)
    {
        if (peer == null || !CanManage || Mesgul) return;
        if (peer.Revoked) return; // iptal edilmiş istemci tekrar iptal edilemez
        if (System.Windows.MessageBox.Show(
                $"'{peer.PeerName}' istemcisinin VPN erişimi İPTAL edilsin mi?\n\n" +
                "Bu profille kurulmuş tüm tüneller düşer ve profil geçersiz olur. " +
                "Kayıt denetim için saklanır (geri alınamaz).",
                "VPN İstemci İptali",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            return;

        Mesgul = true;
        try
        {
            ClearError();
            var ct = _sayfaCts.Token;
            // No body is sent; the peer name in the path selects which peer to revoke.
            var ist = await _api.PostAsync<object>($"api/v1/vpn/{peer.PeerName}/iptal", null, ct);
            if (!ist.BasariliMi)
            {
                SetError("İptal başarısız: " + ist.Hata);
                return;
            }
            IslemSonucu = $"⏳ '{peer.PeerName}' iptal ediliyor…";

            // Expects a finished revoke entry (iptalBeklenen true) for this peer's name.
            var durum = await IstekBiteneKadarBekleAsync(peer.PeerName, iptalBeklenen: true, ct);
            if (durum == null) { IslemSonucu = "⚠ İptal 90 sn içinde tamamlanmadı — listeyi yenileyin."; return; }
            if (durum.Durum == "hata") { IslemSonucu = null; SetError("İptal HATASI: " + durum.Hata); return; }

            IslemSonucu = $"✓ '{peer.PeerName}' iptal edildi.";
            // The success message is shown even if the page was left, but the list reload is
            // skipped.
            if (!ct.IsCancellationRequested) await LoadDataAsync();
        }
        catch (OperationCanceledException) { }
        finally { Mesgul = false; }
    }

    /// <summary>İstek durumunu 3 sn arayla, en fazla saniyeTavan süresince sorgular;
    /// beklenen istek "tamam" ya da "hata" ile bitince durumu döner. Dönüş null =
    /// süre içinde tamamlanmadı.</summary>
    private async Task<VpnIstekDurumVm?> IstekBiteneKadarBekleAsync(
        string beklenenAd, bool iptalBeklenen, CancellationToken ct, int saniyeTavan = 90)
    {
        // The 3-second delay comes before each query, so the first check is at about 3 seconds and
        // about 30 queries fit in 90 seconds.
        var basladi = DateTime.UtcNow;
        while ((DateTime.UtcNow - basladi).TotalSeconds < saniyeTavan)
        {
            // If the token is cancelled, Delay throws OperationCanceledException, which the create
            // and revoke commands catch.
            await Task.Delay(3000, ct);
            var sonuc = await _api.GetAsync<VpnIstekDurumVm>("api/v1/vpn/istek-durum", ct);
            // Failed queries and unfinished states simply continue the loop.
            if (sonuc.BasariliMi && sonuc.Veri != null
                && (sonuc.Veri.Durum == "tamam" || sonuc.Veri.Durum == "hata"))
            {
                // Başka bir isteğin cevabıyla karışmasın: ad ya da işlem türü eşleşmiyorsa bekle.
                if ((string.IsNullOrEmpty(sonuc.Veri.Ad)
                     || string.Equals(sonuc.Veri.Ad, beklenenAd, StringComparison.OrdinalIgnoreCase))
                    && sonuc.Veri.IptalMi == iptalBeklenen)
                {
                    return sonuc.Veri;
                }
            }
        }
        // Reached when saniyeTavan seconds pass without a matching finished entry.
        return null;
    }
}
