using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.Extensions.Configuration;

namespace CYRIVIA.Infrastructure.Services;

/// <summary>
/// Google Maps API anahtarının TEK çözümleme noktası — tüm masaüstü client'lar buradan okur.
/// Sıra: <b>1.</b> <c>System.SystemSettings['Google:MapsApiKey']</c> (sistem ayarları ekranından girilen
/// PAYLAŞILMIŞ anahtar — proje klasöründe dosya düzenlemeye GEREK KALMAZ) · <b>2.</b> ortam değişkeni
/// <c>CYRIVIA_GOOGLE_MAPS_KEY</c> · <b>3.</b> <c>appsettings.json</c> <c>Google:MapsApiKey</c>.
/// Anahtar değiştirilince <see cref="OnbellegiBosalt"/> ile anında yansır.
/// </summary>
public static class GoogleMapsAnahtari
{
    /// <summary>appsettings.json'daki yapılandırma anahtarı (Google:MapsApiKey).</summary>
    public const string YapilandirmaAnahtari = "Google:MapsApiKey";

    /// <summary>Makineye özel ortam değişkeni adı.</summary>
    public const string OrtamDegiskeni = "CYRIVIA_GOOGLE_MAPS_KEY";

    /// <summary>SystemSettings tablosundaki ayar anahtarı.</summary>
    public const string AyarAnahtari = YapilandirmaAnahtari;

    /// <summary>Sistem ayarları ekranında "Grup" kolonunda görünür.</summary>
    public const string AyarGrubu = "Google";

    /// <summary>Sistem ayarları ekranındaki açıklama.</summary>
    public const string AyarAciklamasi =
        "Google Maps API anahtarı (Geocoding + Routes). Sistem Yönetimi → Adres Çözümleme ekranından " +
        "girilir; tüm masaüstü client'lar buradan okur. Ekranda daima maskelidir.";

    /// <summary>Anahtar kurulum rehberi.</summary>
    public const string RehberYolu = "docs/google-maps-kurulum.md";

    /// <summary>
    /// Anahtar tanımlı değilken gösterilen uyarı — anahtarsız çalışma (OpenStreetMap + kuş uçuşu)
    /// sessiz kalmasın, görünür olsun.
    /// </summary>
    public const string AnahtarYokMesaji =
        "Google anahtarı tanımlı değil — konum OpenStreetMap (Nominatim) ile bulunuyor, mesafe/süre " +
        "KUŞ UÇUŞU tahmini. Yönetici bir kez girmeli: Sistem Yönetimi → Adres Çözümleme → Google Maps " +
        "API Anahtarı. Kurulum: " + RehberYolu;

    /// <summary>
    /// Sistem ayarları deposu. <c>null</c> ise okuma yalnız ortam değişkeni + appsettings'e düşer.
    /// </summary>
    public static ISistemAyarDeposu? AyarDeposu { get; set; }

    /// <summary>
    /// Anahtarı çözümler (sıra: DB ayarı → ortam değişkeni → appsettings). DB ayarı deponun
    /// önbelleğinden okunur. Bulunamazsa null — o zaman OSM / düz-çizgi geri düşüşü devreye girer ve
    /// <see cref="AnahtarYokMesaji"/> üretilir.
    /// </summary>
    public static string? Coz(IConfiguration? configuration = null)
    {
        // Reads only the store's cache, so a value saved elsewhere shows up here only after
        // OnbellegiBosalt clears it. A null store and a blank or whitespace-only stored value both
        // fall through to the environment variable and then the config file.
        var veritabaniDegeri = AyarDeposu?.Onbellekten(AyarAnahtari);
        if (!string.IsNullOrWhiteSpace(veritabaniDegeri)) return veritabaniDegeri.Trim();
        return OrtamVeYapilandirma(configuration);
    }

    /// <summary>
    /// <see cref="Coz"/>'un asenkron karşılığı — DB ayarını depodan okuyarak çözümler.
    /// </summary>
    public static async Task<string?> CozAsync(IConfiguration? configuration = null,
        CancellationToken ct = default)
    {
        if (AyarDeposu != null)
        {
            // Unlike Coz, this asks the store directly instead of going through Onbellekten. The
            // sync and async paths can therefore disagree until the cache is cleared.
            var veritabaniDegeri = await AyarDeposu.OkuAsync(AyarAnahtari, ct);
            if (!string.IsNullOrWhiteSpace(veritabaniDegeri)) return veritabaniDegeri.Trim();
        }
        return OrtamVeYapilandirma(configuration);
    }

    /// <summary>Veritabanı ayarı hariç kaynaklar: önce ortam değişkeni, sonra appsettings.</summary>
    private static string? OrtamVeYapilandirma(IConfiguration? configuration)
    {
        // 2) Ortam değişkeni (yalnız bu bilgisayar).
        var ortamAnahtari = Environment.GetEnvironmentVariable(OrtamDegiskeni);
        // A whitespace-only variable counts as unset, so it cannot hide the appsettings value. Any
        // value returned is trimmed, in all three sources.
        if (!string.IsNullOrWhiteSpace(ortamAnahtari)) return ortamAnahtari.Trim();
        // 3) appsettings.json (Google:MapsApiKey).
        var appAnahtari = configuration?[YapilandirmaAnahtari];
        if (!string.IsNullOrWhiteSpace(appAnahtari)) return appAnahtari.Trim();
        // Null, never an empty string, means no key anywhere. Callers treat null as the signal for
        // the OpenStreetMap and straight-line fallback.
        return null;
    }

    /// <summary>
    /// Anahtarın KAYNAĞI — gerçekten değer getiren ilk kaynak (tanılama ekranı ve log için).
    /// </summary>
    public static GoogleAnahtarKaynagi Kaynak(IConfiguration? configuration = null)
    {
        // This must test the same source, in the same order and with the same whitespace rule, as
        // Coz. Otherwise the diagnostics screen would name a source other than the one that
        // actually supplied the key.
        if (!string.IsNullOrWhiteSpace(AyarDeposu?.Onbellekten(AyarAnahtari)))
            return GoogleAnahtarKaynagi.Veritabani;
        return OrtamVeYapilandirmaKaynagi(configuration);
    }

    /// <summary>
    /// <see cref="Kaynak"/>'ın asenkron karşılığı — DB ayarını depodan okur (<see cref="CozAsync"/> gibi).
    /// </summary>
    public static async Task<GoogleAnahtarKaynagi> KaynakAsync(IConfiguration? configuration = null,
        CancellationToken ct = default)
    {
        // The && skips OkuAsync entirely when no store is set, which is the same as a blank stored
        // value.
        if (AyarDeposu != null && !string.IsNullOrWhiteSpace(await AyarDeposu.OkuAsync(AyarAnahtari, ct)))
            return GoogleAnahtarKaynagi.Veritabani;
        return OrtamVeYapilandirmaKaynagi(configuration);
    }

    /// <summary>
    /// This shares the order and blank rule of OrtamVeYapilandirma but returns where the key came
    /// from, not the key itself. If one of the two changes, the other must change with it.
    /// </summary>
    private static GoogleAnahtarKaynagi OrtamVeYapilandirmaKaynagi(IConfiguration? configuration)
    {
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(OrtamDegiskeni)))
            return GoogleAnahtarKaynagi.OrtamDegiskeni;
        if (!string.IsNullOrWhiteSpace(configuration?[YapilandirmaAnahtari]))
            return GoogleAnahtarKaynagi.Yapilandirma;
        return GoogleAnahtarKaynagi.Yok;
    }

    /// <summary>Tanı/log için insan dili kaynak adı.</summary>
    public static string KaynakAdi(GoogleAnahtarKaynagi kaynak) => kaynak switch
    {
        GoogleAnahtarKaynagi.Veritabani => "veritabanı → System.SystemSettings['" + AyarAnahtari
                                           + "'] (tüm bilgisayarlar buradan okur)",
        GoogleAnahtarKaynagi.OrtamDegiskeni => "ortam değişkeni → " + OrtamDegiskeni + " (yalnız bu bilgisayar)",
        GoogleAnahtarKaynagi.Yapilandirma => "appsettings.json → " + YapilandirmaAnahtari
                                             + " (🔴 git'e girmemeli · yayın paketiyle dağıtılmaz)",
        _ => "TANIMSIZ",
    };

    /// <summary>Ayar kaydedilince anında yansısın diye deponun bu anahtara ait önbelleğini boşaltır.</summary>
    public static void OnbellegiBosalt()
    {
        // Only this key's cache entry is cleared, and only when a store is set. Without a store it
        // does nothing, because the environment variable and config file are read fresh on every
        // call.
        AyarDeposu?.OnbellegiBosalt(AyarAnahtari);
    }

    /// <summary>
    /// Ekranda göstermek için güvenli maske: ilk 6 + son 4 karakter dışı • (anahtar TAMAMEN
    /// ekrana basılmaz).
    /// </summary>
    public static string Maskele(string? anahtar)
    {
        // Null, empty and whitespace-only keys all show as a dash, so an unset key never looks
        // like a masked one.
        if (string.IsNullOrWhiteSpace(anahtar)) return "—";
        var k = anahtar.Trim();
        // Above 12 characters, 6 are shown at the start and 4 at the end, so at least 3 stay
        // hidden. The middle is always 8 dots, whatever the real length. Example: a 39-character
        // key becomes 6 chars, 8 dots, 4 chars and "(39 karakter)".
        if (k.Length > 12)
            return k[..6] + new string('•', 8) + k[^4..] + $" ({k.Length} karakter)";
        // Çok kısa (yanlış yapıştırma olabilir) — tamamı maskeli
        return new string('•', k.Length) + $" ({k.Length} karakter)";
    }

    /// <summary>Tanılamada "tanımlı mı / hangi anahtar" için: son 4 karakter (kısaysa tamamı maskeli).</summary>
    public static string Son4(string? anahtar)
    {
        if (string.IsNullOrWhiteSpace(anahtar)) return "—";
        var k = anahtar.Trim();
        // Longer than 4 characters gives "…" plus the last 4. Exactly 4 or fewer is fully masked,
        // so a very short value is never shown in full.
        return k.Length > 4 ? "…" + k[^4..] : new string('•', k.Length);
    }

    /// <summary>
    /// Biçim sağlaması: Google API anahtarları "AIza" ile başlar ve kabaca 35+ karakterdir.
    /// Bu denetim KESİN DEĞİLDİR (başka biçimli anahtar türleri de olabilir) — yalnız tanılamada
    /// yapıştırma hatasını (başa/sona harf vb.) yakalamak içindir.
    /// </summary>
    public static bool BicimeUyuyor(string? anahtar)
    {
        // Trims first, so surrounding spaces from a paste do not fail the check. A null input
        // gives null here and the result is false.
        var k = anahtar?.Trim();
        // The prefix test is ordinal, so case matters. Example: "aiza…" fails, and so does a
        // 34-character "AIza…".
        return !string.IsNullOrWhiteSpace(k) && k.StartsWith("AIza", StringComparison.Ordinal)
               && k.Length >= 35;
    }

    /// <summary>
    /// Google Geocoding status kodu → operatörün anlayacağı, NE YAPACAĞINI söyleyen mesaj.
    /// </summary>
    public static string GeocodeDurumMesaji(string? status, string? errorMessage)
    {
        // A missing status becomes "?" and falls through to the unexpected-response message.
        var kod = string.IsNullOrWhiteSpace(status) ? "?" : status.Trim();
        var mesaj = kod switch
        {
            "OK" => "Google Geocoding yanıt verdi.",
            "ZERO_RESULTS" => "Google bu adres için sonuç bulamadı (ZERO_RESULTS) — adres yazımı eksik/hatalı olabilir. Anahtarla ilgisi YOK.",
            "REQUEST_DENIED" => "Google anahtarı REDDEDİLDİ (REQUEST_DENIED). En sık üç sebep: (1) Geocoding API projede etkin değil, (2) faturalandırma hesabı bağlı değil, (3) anahtar kısıtı bu bilgisayarın çıkış IP'sini kapsamıyor.",
            "OVER_QUERY_LIMIT" => "Google kotası doldu (OVER_QUERY_LIMIT) — günlük/dakikalık sınır aşıldı ya da faturalandırma sınırına gelindi. Kota bitene kadar OpenStreetMap kullanılacak.",
            "OVER_DAILY_LIMIT" => "Google günlük kotası doldu (OVER_DAILY_LIMIT) — faturalandırma kapalı ya da anahtar kısıtı isteği reddediyor olabilir.",
            "INVALID_REQUEST" => "Google isteği geçersiz (INVALID_REQUEST) — adres alanı boş ya da parametre hatalı.",
            "UNKNOWN_ERROR" => "Google tarafında geçici sunucu hatası (UNKNOWN_ERROR) — birkaç saniye sonra tekrar deneyin.",
            "AG_HATASI" => "Google'a ULAŞILAMADI (ağ/DNS/vekil hatası) — internet çıkışını ve güvenlik duvarını denetleyin.",
            _ => "Google beklenmeyen yanıt verdi (" + kod + ").",
        };
        // The setup-guide pointer is left out for OK and ZERO_RESULTS, since neither points to a
        // key or setup problem. Google's own text is added only when it is non-blank.
        return mesaj
               + (string.IsNullOrWhiteSpace(errorMessage) ? "" : " Google'ın açıklaması: \"" + errorMessage.Trim() + "\".")
               + (kod is "OK" or "ZERO_RESULTS" ? "" : " Kurulum/sorun giderme: " + RehberYolu);
    }

    /// <summary>Google Routes sonucu → aynı biçimde insan dili mesaj (durum kodu yoksa HTTP koduna göre).</summary>
    public static string RotaDurumMesaji(int httpKodu, string? status, string? errorMessage)
    {
        // When there is no status, the code becomes "HTTP <n>". It can then match only the 403,
        // 429 or default arms; the named-status arms are checked first.
        var kod = string.IsNullOrWhiteSpace(status) ? $"HTTP {httpKodu}" : status.Trim();
        var mesaj = kod switch
        {
            "AG_HATASI" => "Google Routes'a ULAŞILAMADI (ağ/DNS/vekil hatası) — mesafe kuş uçuşu hesaplandı.",
            "PERMISSION_DENIED" => "Google rota isteği REDDEDİLDİ (PERMISSION_DENIED). En sık üç sebep: (1) Routes API projede etkin değil, (2) faturalandırma hesabı bağlı değil, (3) anahtar kısıtı bu bilgisayarın çıkış IP'sini kapsamıyor.",
            "UNAUTHENTICATED" => "Google rota isteği kimliksiz sayıldı (UNAUTHENTICATED) — anahtar geçersiz ya da silinmiş.",
            "RESOURCE_EXHAUSTED" => "Google rota kotası doldu (RESOURCE_EXHAUSTED) — kota bitene kadar kuş uçuşu tahmin kullanılacak.",
            "INVALID_ARGUMENT" => "Google rota isteği geçersiz (INVALID_ARGUMENT) — durak koordinatları hatalı olabilir.",
            "NOT_FOUND" => "Google verilen duraklar arasında yol bulamadı (NOT_FOUND).",
            _ when httpKodu == 403 => "Google rota isteği REDDEDİLDİ (HTTP 403) — Routes API etkin değil, faturalandırma yok ya da anahtar kısıtı bu IP'yi kapsamıyor.",
            _ when httpKodu == 429 => "Google rota kotası doldu (HTTP 429) — istek hızı sınırı aşıldı.",
            _ => "Google Routes beklenmeyen yanıt verdi (" + kod + ").",
        };
        // Unlike the geocoding message, the guide pointer is always added, because no Routes
        // status here counts as success.
        return mesaj
               + (string.IsNullOrWhiteSpace(errorMessage) ? "" : " Google'ın açıklaması: \"" + errorMessage.Trim() + "\".")
               + " Kurulum/sorun giderme: " + RehberYolu;
    }
}
