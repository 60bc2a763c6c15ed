/*
 * Classifies stored addresses by how complete their city, district, neighborhood, street and
 * postal code data is, asks IAddressResolutionService for a preview of proposed fixes, and writes
 * the ones the user keeps. The constructor starts loading active cities for the optional city
 * filter. OnizleAsync builds the filter from a client-side classification of each address, turns
 * the report into selectable rows and preselects the certain ones. UygulaAsync sends the selected
 * applicable rows to the service and then reruns the preview. Both share one cancellation source
 * that Iptal cancels, and both show progress as a "done/total" text.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services.AddressResolution;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Desktop.Services;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

/// <summary>
/// Adres çözümleme: kayıtlı adresleri sınıflar, il/ilçe/mahalle/sokak/posta kodu önerilerini
/// önizler ve seçilenleri uygular (IAddressResolutionService).
/// </summary>
public partial class AddressResolutionViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IAddressResolutionService _service;
    private readonly IAuthService _auth;
    /// <summary>
    /// Replaced by each preview and each apply run, so Iptal cancels whichever run was started
    /// last.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty] private ObservableCollection<IlSecenegi> _iller = new();
    [ObservableProperty] private IlSecenegi? _seciliIl;
    [ObservableProperty] private ObservableCollection<AdresCozumSatiriGorunum> _satirlar = new();
    [ObservableProperty] private AdresCozumSatiriGorunum? _seciliSatir;
    [ObservableProperty] private AdresUygulamaSecenekleri _secenekler = new();
    [ObservableProperty] private string _ilerlemeMetni = "";
    [ObservableProperty] private string _ozetMetni = "";
    [ObservableProperty] private int _uygulanacakAdet;

    public override string RequiredPermissionCode => "SYS.ADDRESS.RESOLVE";

    public AddressResolutionViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IAddressResolutionService service, IAuthService auth)
        : base("Adres Çözümleme", "Adreslerde eksik il/ilçe/mahalle bilgisini tamamla", "MapMarkerCheck")
    {
        _contextFactory = contextFactory;
        _service = service;
        _auth = auth;
        // Fire-and-forget; failures are caught inside and shown with SetError.
        _ = LoadIllerAsync();
    }

    private async Task LoadIllerAsync()
    {
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync();
            Iller = new(await db.Cities.AsNoTracking().Where(c => c.IsActive && !c.IsDeleted).OrderBy(c => c.CityName)
                .Select(c => new IlSecenegi(c.Id, c.CityName ?? "")).ToListAsync());
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"İller yüklenemedi: {ex.Message}");
        }
    }

    /// <summary>İl/ilçe yoksa eksik; mahalle/sokak/posta kodundan biri yoksa yapısına göre seçilebilir; yoksa tam.</summary>
    private static AdresCozumKategorisi Sinifla(Address a) =>
        a.CityId == null || a.DistrictId == null ? AdresCozumKategorisi.Eksik
        : string.IsNullOrWhiteSpace(a.Neighborhood) || string.IsNullOrWhiteSpace(a.StreetName) || string.IsNullOrWhiteSpace(a.PostalCode)
            ? AdresCozumKategorisi.YapisinaGoreSecilebilir : AdresCozumKategorisi.Tam;

    [RelayCommand]
    private async Task OnizleAsync()
    {
        _cts = new CancellationTokenSource();
        try
        {
            IsLoading = true;
            ClearError();
            await using var db = await _contextFactory.CreateDbContextAsync();
            var q = db.Addresses.AsNoTracking().Where(a => !a.IsDeleted);
            // Without a selected city, every non-deleted address is loaded.
            if (SeciliIl != null) q = q.Where(a => a.CityId == SeciliIl.Id);
            var adresler = await q.ToListAsync(_cts.Token);
            // Classification happens in memory with Sinifla. An address with CityId and DistrictId
            // set but an empty PostalCode gets YapisinaGoreSecilebilir, and one missing DistrictId
            // gets Eksik.
            var filtre = new AdresCozumFiltresi { Kategoriler = adresler.Select(a => new AdresSiniflamasi(a, Sinifla(a))).ToList() };
            // Progress<T> runs its callback on the context that created it, here the UI thread, so
            // IlerlemeMetni can be set directly, for example "120/480".
            var ilerleme = new Progress<(int cozulen, int toplam)>(p => IlerlemeMetni = $"{p.cozulen}/{p.toplam}");
            var rapor = await _service.AdresCozumlemeOnizleAsync(filtre, Secenekler, ilerleme, _cts.Token);
            // Each row gets SayaciGuncelle as its SecimDegisti callback, so the apply count can
            // follow the user's ticks.
            Satirlar = new(rapor.Satirlar.Select(s => new AdresCozumSatiriGorunum(s) { SecimDegisti = SayaciGuncelle }));
            // Only rows that are both applicable and KesinMi start selected; the others wait for
            // the user.
            foreach (var s in Satirlar) s.Secili = s.Uygulanabilir && s.KesinMi;
            OzetMetni = string.Join("  ·  ", rapor.Ozet.Select(o => $"{o.Key}: {o.Value}"));
            // Recomputes the count once, after all preselection is done.
            SayaciGuncelle();
        }
        catch (OperationCanceledException) { IlerlemeMetni = "İptal edildi"; }
        catch (Exception ex) { SetError($"Önizleme hatası: {ex.Message}"); }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Counts rows that are both selected and applicable; a selected row that is not applicable is
    /// never sent.
    /// </summary>
    private void SayaciGuncelle() => UygulanacakAdet = Satirlar.Count(s => s.Secili && s.Uygulanabilir);

    [RelayCommand]
    private async Task UygulaAsync()
    {
        // Each item carries the address Id, the resolved city and district Ids, and the row's new
        // neighborhood, street, door number and postal code.
        var kalemler = Satirlar.Where(s => s.Secili && s.Uygulanabilir).Select(s => s.Satir)
            .Select(s => new AdresUygulamaKalemi(s.AdresId, s.Cozum.CityId, s.Cozum.DistrictId, s.YeniMahalle, s.YeniSokak, s.YeniKapiNo, s.YeniPostaKodu))
            .ToList();
        // With nothing selected there is no prompt and no service call.
        if (kalemler.Count == 0) return;
        if (System.Windows.MessageBox.Show($"{kalemler.Count} adres güncellenecek. Devam edilsin mi?", "Adres Çözümleme",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        _cts = new CancellationTokenSource();
        try
        {
            IsLoading = true;
            ClearError();
            var ilerleme = new Progress<(int islenen, int toplam)>(p => IlerlemeMetni = $"{p.islenen}/{p.toplam}");
            // The current user's Id and name go along with the items; both are null when no user
            // is signed in.
            var rapor = await _service.AdresCozumlemeUygulaAsync(kalemler, Secenekler, _auth.CurrentUser?.Id, _auth.CurrentUser?.Username, ilerleme, _cts.Token);
            // A report-level error message takes precedence over the counts.
            if (rapor.HataMesaji != null) SetError(rapor.HataMesaji);
            else SetSuccess($"{rapor.Uygulanan} adres güncellendi, {rapor.Atlanan} atlandı ({rapor.DegisenAlanSayisi} alan).");
            // Reloads the preview so applied addresses are classified again from the database;
            // this creates a new cancellation source.
            await OnizleAsync();
        }
        catch (OperationCanceledException) { IlerlemeMetni = "İptal edildi"; }
        catch (Exception ex) { SetError($"Uygulama hatası: {ex.Message}"); }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private void Iptal() => _cts?.Cancel();

    [RelayCommand]
    private void TumunuSec(bool secili)
    {
        // Rows that are not applicable keep their state, so select-all never picks them.
        foreach (var s in Satirlar.Where(s => s.Uygulanabilir)) s.Secili = secili;
    }
}
