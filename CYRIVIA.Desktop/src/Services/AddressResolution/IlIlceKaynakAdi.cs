/*
 * Maps each province/district evidence source value to its Turkish display label, returning a dash
 * for any value not listed.
 */
namespace CYRIVIA.Desktop.Services.AddressResolution;

/// <summary>
/// İl/ilçe kanıt kaynağının <b>arayüz</b> adı.
/// </summary>
public static class IlIlceKaynakAdi
{
    public static string Ad(IlIlceKaynagi k) => k switch
    {
        IlIlceKaynagi.PostaKodu => "posta kodu",
        IlIlceKaynagi.AdresMetni => "adres metni",
        IlIlceKaynagi.Unvan => "ünvan",
        IlIlceKaynagi.Geocoding => "geocoding",
        _ => "—",
    };
}
