/*
 * Holds the outcome of resolving one address: the resolved field values, the field differences
 * found, warnings, and an optional reason for skipping. Confidence, applicability and overwrite
 * status are all derived from the Farklar list.
 */
namespace CYRIVIA.Desktop.Services.AddressResolution;

/// <summary>
/// Adres çözümleme sonucu: çözülen alanlar, bulunan farklar ve uyarılar.
/// </summary>
public sealed class AdresCozumSonucu
{
    public string? Mahalle { get; set; }
    public string? Sokak { get; set; }
    public string? KapiNo { get; set; }
    public int? CityId { get; set; }
    public int? DistrictId { get; set; }
    public string? PostaKodu { get; set; }
    public string? IlAdi { get; set; }
    public string? IlceAdi { get; set; }
    public string? AtlanmaGerekcesi { get; set; }
    public string? TespitKaynagi { get; set; }

    /// <summary>Seçilen il sentineldi; gerçek il ilçeden türetildi.</summary>
    public bool SentinelIlDuzeltmesi { get; set; }

    public List<AdresAlanFarki> Farklar { get; } = [];
    public List<string> Uyarilar { get; } = [];

    /// <summary>
    /// Enum Min compares underlying values, so the lowest-valued difference sets the overall
    /// confidence; with no differences it is Yok.
    /// </summary>
    public AdresCozumGuveni Guven => Farklar.Count == 0 ? AdresCozumGuveni.Yok : Farklar.Min(f => f.Guven);
    /// <summary>
    /// A result is applicable only with at least one difference and no skip reason set.
    /// </summary>
    public bool Uygulanabilir => Farklar.Count > 0 && AtlanmaGerekcesi is null;
    public bool MevcutDegerleriEziyor => Farklar.Any(f => f.MevcutDegeriEziyor);
}
