namespace CYRIVIA.Desktop.Services.AddressResolution;

/// <summary>
/// Çözümlenecek adres: ham metin ve kayıttaki mevcut alanlar (il/ilçe kimliği, mahalle, sokak,
/// kapı no, posta kodu).
/// </summary>
public sealed record AdresGirdisi(
    string? HamMetin,
    int? CityId = null,
    int? DistrictId = null,
    string? Mahalle = null,
    string? Sokak = null,
    string? KapiNo = null,
    string? PostaKodu = null);

/// <summary>Çözümleyicinin davranış seçenekleri.</summary>
public class AdresCozumSecenekleri
{
    /// <summary>Yapısal parçalara ek olarak metindeki her token il/ilçe adayı sayılır.</summary>
    public bool SerbestTokenTaramasi { get; set; }
    /// <summary>Dolu alanlar da yeni değerle değiştirilebilir.</summary>
    public bool MevcutDegerleriEz { get; set; }
    /// <summary>İl adı ancak ilçe ya da mahalle ile birlikte doğrulanırsa yazılır.</summary>
    public bool IlDogrulamaZorunlu { get; set; } = true;
    /// <summary>Bir ilde aynı adlı birden çok ilçe varsa ilki seçilir.</summary>
    public bool IkizIlceyeIlkiniSec { get; set; }
    /// <summary>Dataset ilçesi tam eşleşmezse "içerir" eşleşmesi denenir.</summary>
    public bool IlceIcerirYedegi { get; set; }
}

/// <summary>
/// Çözüm güveni; sıralama zayıftan kesine doğrudur, bir sonucun güveni farklarının en
/// düşüğüdür. Yok: fark yok.
/// </summary>
public enum AdresCozumGuveni
{
    Yok,
    Zayif,
    Orta,
    Kesin
}

/// <summary>Tek bir alan için önerilen değişiklik.</summary>
public sealed record AdresAlanFarki(
    string Alan,
    string? Oncesi,
    string? Sonrasi,
    AdresCozumGuveni Guven,
    string Gerekce,
    bool MevcutDegeriEziyor);

/// <summary>İl/ilçe kanıtının kaynağı.</summary>
public enum IlIlceKaynagi
{
    Yok,
    PostaKodu,
    AdresMetni,
    Unvan,
    Geocoding
}
