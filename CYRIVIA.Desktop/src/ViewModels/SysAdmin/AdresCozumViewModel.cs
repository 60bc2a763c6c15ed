/*
 * Wraps one address-resolution plan row for display, alongside a small record for province
 * choices. The constructor fixes the confidence label once, and the get-only properties format the
 * owner, province/district, before/after summaries and per-field differences from the wrapped row
 * on each read. Selection is the only mutable state: changing it raises the toolkit's change
 * notification and then calls a callback the view model supplies at creation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.Services.AddressResolution;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

/// <summary>İl seçim listesi satırı.</summary>
public sealed record IlSecenegi(int Id, string Ad);

/// <summary>
/// Adres çözüm planındaki tek bir satırın görünümü: güven düzeyi, sahip bilgisi,
/// önceki/önerilen adres özetleri ve alan bazında gerekçeli farklar.
/// </summary>
public partial class AdresCozumSatiriGorunum : ObservableObject
{
    [ObservableProperty]
    private bool _secili;

    /// <summary>Seçim değiştiğinde (uygulanır adet/onay butonu durumu için) çağrılır — ViewModel'den atanır.</summary>
    public Action? SecimDegisti { get; init; }

    public AdresCozumSatiriGorunum(AdresCozumSatiri satir)
    {
        Satir = satir;
        // In detection mode the label depends only on the Kesin flag, so a row whose Guven is Orta
        // but whose Kesin is false shows "Aday". Outside detection mode the enum is mapped, and
        // any unlisted value shows "—".
        GuvenAdi = satir.TespitModu
            ? (satir.Kesin ? "Kesin" : "Aday")
            : satir.Guven switch
            {
                AdresCozumGuveni.Kesin => "Kesin",
                AdresCozumGuveni.Orta => "Orta",
                AdresCozumGuveni.Zayif => "Zayıf",
                _ => "—",
            };
    }

    public AdresCozumSatiri Satir { get; }
    public string GuvenAdi { get; }

    /// <summary>Sahip adı varsa o, yoksa kayıt numarası gösterilir.</summary>
    public string SahipGosterim =>
        !string.IsNullOrWhiteSpace(Satir.SahipAdi)
            ? Satir.SahipAdi!
            : $"(#{Satir.EntityId})";
    public string SahipAltMetin => $"{Satir.SahipTuruAdi} · {Satir.SahipKodu ?? "—"}";
    public string HamMetin => Satir.HamMetin;
    public string DegisecekAlanlar => Satir.DegisecekAlanlar;
    public bool Uygulanabilir => Satir.Uygulanabilir;
    public bool MevcutDegerleriEziyor => Satir.MevcutDegerleriEziyor;
    public bool BelgedeKullaniliyor => Satir.BelgedeKullaniliyor;
    public bool GibBelgesindeDondu => Satir.GibBelgesindeDondu;

    /// <summary>
    /// A row counts as skipped whenever a skip reason is present, even an empty one, because only
    /// null means not skipped.
    /// </summary>
    public bool AtlanacakMi => Satir.AtlanmaGerekcesi is not null;
    public string? AtlanmaGerekcesi => Satir.AtlanmaGerekcesi;
    public string? Uyari => Satir.Uyari;
    public bool KesinMi => Satir.Guven == AdresCozumGuveni.Kesin;
    public bool ZayifMi => Satir.Guven == AdresCozumGuveni.Zayif;
    public bool AdayMi => Satir.TespitModu && !Satir.Kesin;
    public bool SentinelIlDuzeltmesi => Satir.SentinelIlDuzeltmesi;
    public string KaynakAdi => Satir.TespitKaynagi ?? "—";
    public string MevcutIlIlce => IlIlceGosterim(Satir.OncekiIl, Satir.OncekiIlce);
    public string OnerilenIlIlce => IlIlceGosterim(Satir.YeniIl, Satir.YeniIlce);
    /// <summary>
    /// Blank parts become "—", and the whole result is a single "—" only when both parts are blank.
    /// For example, il "A" with a blank ilce gives "A / —".
    /// </summary>
    private static string IlIlceGosterim(string? il, string? ilce)
    {
        var i = string.IsNullOrWhiteSpace(il) ? "—" : il;
        var ilc = string.IsNullOrWhiteSpace(ilce) ? "—" : ilce;
        return i == "—" && ilc == "—" ? "—" : i + " / " + ilc;
    }
    public string OncekiOzet => Ozet(Satir.OncekiMahalle, Satir.OncekiSokak, Satir.OncekiKapiNo, Satir.OncekiIlce, Satir.OncekiIl, Satir.OncekiPostaKodu);
    public string SonrakiOzet => Ozet(Satir.YeniMahalle, Satir.YeniSokak, Satir.YeniKapiNo, Satir.YeniIlce, Satir.YeniIl, Satir.YeniPostaKodu);
    /// <summary>
    /// Each difference becomes one line, with a blank previous value shown as "(boş)". A warning
    /// marker is appended only for fields that overwrite an existing value.
    /// </summary>
    public string FarkDetayi => string.Join("\n", Satir.Farklar.Select(f =>
        $"{f.Alan}: {(string.IsNullOrWhiteSpace(f.Oncesi) ? "(boş)" : f.Oncesi)} → {f.Sonrasi}   [{f.Gerekce}]"
        + (f.MevcutDegeriEziyor ? "  🔴 MEVCUT DEĞERİ EZER" : "")));

    /// <summary>
    /// Parts are joined in a fixed order and blank ones are dropped, with the door number prefixed
    /// "No: ". For example, mah "M" and kapi "5" with everything else blank give "M / No: 5", and
    /// all blanks give "—".
    /// </summary>
    private static string Ozet(string? mah, string? sok, string? kapi, string? ilce, string? il, string? pk)
    {
        var parcalar = new List<string>();
        if (!string.IsNullOrWhiteSpace(mah)) parcalar.Add(mah!);
        if (!string.IsNullOrWhiteSpace(sok)) parcalar.Add(sok!);
        if (!string.IsNullOrWhiteSpace(kapi)) parcalar.Add("No: " + kapi);
        if (!string.IsNullOrWhiteSpace(ilce)) parcalar.Add(ilce!);
        if (!string.IsNullOrWhiteSpace(il)) parcalar.Add(il!);
        if (!string.IsNullOrWhiteSpace(pk)) parcalar.Add(pk!);
        return parcalar.Count > 0 ? string.Join(" / ", parcalar) : "—";
    }

    /// <summary>
    /// This hook runs only when Secili actually changes. The callback is optional, so the null
    /// check covers rows created without one.
    /// </summary>
    partial void OnSeciliChanged(bool value) => SecimDegisti?.Invoke();
}
