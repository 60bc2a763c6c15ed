using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Desktop.Services.AddressResolution;

/// <summary>Toplu adres çözümleme / uygulama işlemleri.</summary>
public interface IAddressResolutionService
{
    /// <summary>Filtredeki adresleri çözer ve yazma planını döndürür; veritabanına yazmaz.</summary>
    Task<AdresCozumRaporu> AdresCozumlemeOnizleAsync(AdresCozumFiltresi filtre,
        AdresUygulamaSecenekleri secenekler, IProgress<(int cozulen, int toplam)>? ilerleme = null,
        CancellationToken ct = default);

    /// <summary>Seçilen kalemleri 200'lük partilerde adreslere yazar.</summary>
    Task<AdresUygulamaRaporu> AdresCozumlemeUygulaAsync(
        IReadOnlyList<AdresUygulamaKalemi> kalemler, AdresUygulamaSecenekleri secenekler,
        int? userId, string? userName, IProgress<(int islenen, int toplam)>? ilerleme = null,
        CancellationToken ct = default);
}

/// <summary>Adresin sınıfı: yazma adayı olanlar Eksik ve YapisinaGoreSecilebilir'dir.</summary>
public enum AdresCozumKategorisi
{
    Tam,
    Eksik,
    YapisinaGoreSecilebilir
}

/// <summary>Sınıflandırılmış adres: kategori, gerekçesi ve metinde bulunan yazım.</summary>
public sealed record AdresSiniflamasi(Address Adres, AdresCozumKategorisi Kategori, string? Gerekce = null,
    string? BulunanYazim = null);

/// <summary>Önizlemeye giren adresler.</summary>
public sealed class AdresCozumFiltresi
{
    public List<AdresSiniflamasi> Kategoriler { get; set; } = new();
}

/// <summary>Çözümleme seçeneklerine ek olarak yazma kuralları.</summary>
public sealed class AdresUygulamaSecenekleri : AdresCozumSecenekleri
{
    /// <summary>Dolu alanlara hiç yazılmaz.</summary>
    public bool YalnizBosAlanlariDoldur { get; set; } = true;
    public bool DepoAdreslerineDokunma { get; set; } = true;
    public bool BelgedeKullanilanlariAtla { get; set; }
    /// <summary>Tespit edilemeyen il yerine konmuş sahte il (<see cref="SahteCityId"/>) boş sayılır.</summary>
    public bool SahteIlUzerineYaz { get; set; }
    public int? SahteCityId { get; set; }
}

/// <summary>Önizlemedeki tek adresin çözümü ve yazma planı.</summary>
public sealed record AdresCozumSatiri(
    int AdresId, AdresCozumKategorisi Sinif, string? SinifGerekce, string? BulunanYazim,
    string? MevcutIl, string? MevcutIlce, string? Mahalle, string? Sokak, string? KapiNo, string? PostaKodu,
    string? KaynakIl, string? KaynakIlce, AdresCozumSonucu Cozum, string HamMetin,
    bool Belgede, bool GibdeGonderilmis, string? SahipTur, string? SahipAdi, bool? SahipAlt,
    string? EntityType, int EntityId, string? SahipKodu = null)
{
    public bool TespitModu { get; init; }
    public AdresCozumGuveni Guven => Cozum.Guven;
    public bool Kesin => Guven == AdresCozumGuveni.Kesin;
    public string? SahipTuruAdi => SahipTur;
    public string DegisecekAlanlar => string.Join(", ", Cozum.Farklar.Select(f => f.Alan));
    public bool Uygulanabilir => Cozum.Uygulanabilir;
    public bool MevcutDegerleriEziyor => Cozum.MevcutDegerleriEziyor;
    public bool BelgedeKullaniliyor => Belgede;
    public bool GibBelgesindeDondu => GibdeGonderilmis;
    public string? AtlanmaGerekcesi => Cozum.AtlanmaGerekcesi;
    public string? Uyari => Cozum.Uyarilar.Count == 0 ? null : string.Join("\n", Cozum.Uyarilar);
    public bool SentinelIlDuzeltmesi => Cozum.SentinelIlDuzeltmesi;
    public string? TespitKaynagi => Cozum.TespitKaynagi;
    public IReadOnlyList<AdresAlanFarki> Farklar => Cozum.Farklar;

    public string? OncekiIl => MevcutIl;
    public string? OncekiIlce => MevcutIlce;
    public string? OncekiMahalle => Mahalle;
    public string? OncekiSokak => Sokak;
    public string? OncekiKapiNo => KapiNo;
    public string? OncekiPostaKodu => PostaKodu;
    public string? YeniIl => Yeni("İl", MevcutIl);
    public string? YeniIlce => Yeni("İlçe", MevcutIlce);
    public string? YeniMahalle => Yeni("Mahalle", Mahalle);
    public string? YeniSokak => Yeni("Sokak", Sokak);
    public string? YeniKapiNo => Yeni("Kapı No", KapiNo);
    public string? YeniPostaKodu => Yeni("Posta Kodu", PostaKodu);

    /// <summary>Alan için önerilen değer; öneri yoksa mevcut değer kalır.</summary>
    private string? Yeni(string alan, string? mevcut) =>
        Cozum.Farklar.FirstOrDefault(f => f.Alan == alan) is { } f ? f.Sonrasi : mevcut;
}

/// <summary>Önizleme sonucu: yazma adayı satırlar ve kategori başına adres sayısı.</summary>
public sealed class AdresCozumRaporu
{
    public List<AdresCozumSatiri> Satirlar { get; set; } = new();
    public Dictionary<string, int> Ozet { get; set; } = new();
}

/// <summary>Bir adrese yazılacak değerler (önizlemede seçilen satırdan).</summary>
public sealed record AdresUygulamaKalemi(int AddressId, int? CityId, int? DistrictId, string? Mahalle,
    string? Sokak, string? KapiNo, string? PostaKodu);

/// <summary>Tek adresin uygulama sonucu.</summary>
public sealed record AdresUygulamaSatirSonucu(int AddressId, bool Uygulandi, string? Not, int AlanSayisi = 0);

/// <summary>Uygulama sonucu: satırlar, sayılar ve varsa hata.</summary>
public sealed class AdresUygulamaRaporu
{
    public List<AdresUygulamaSatirSonucu> Satirlar { get; set; } = new();
    public int Uygulanan { get; set; }
    public int Atlanan { get; set; }
    public int DegisenAlanSayisi { get; set; }
    public string? HataMesaji { get; set; }
}
