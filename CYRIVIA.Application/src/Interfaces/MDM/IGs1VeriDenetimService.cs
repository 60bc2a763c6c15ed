namespace CYRIVIA.Application.Interfaces.MDM;

/// <summary>
/// GS1 ödevi Bölüm A — veri kalitesi denetimi + otomatik onarım sözleşmesi.
///
/// Master data talimatı §24-§32: GS1 uyumlu master data platformu için bu
/// kayıtlar minimum tüketici etiketi gereksinimlerini karşılamalı (urun adı,
/// marka, brüt ağırlık, boyutlar, UoM, menşe, BB tarihi). Eksik veri varsa
/// basmadan önce bu modül onarır; basması zaten yapılmışsa uyarı verir.
/// </summary>
public interface IGs1VeriDenetimService
{
    Task<Gs1DenetimRaporu> DenetleProductAsync(CancellationToken ct);
    Task<Gs1DenetimRaporu> DenetlePackageDefinitionAsync(CancellationToken ct);
    Task<Gs1DenetimRaporu> DenetleTumuAsync(CancellationToken ct);

    /// <summary>
    /// Otomatik onarılabilir bulgular için düzeltmeyi yapar (idempotent).
    /// KuruCalisma=true ise yalnız raporlar; DB'ye dokunmaz.
    /// </summary>
    Task<Gs1OnarimRaporu> OtomatikOnarAsync(
        IReadOnlyList<Gs1Bulgu> bulgular,
        bool kuruCalisma,
        string? kullanici,
        CancellationToken ct);
}

public enum Gs1BulguTuru
{
    // Ürün (Product) — CU uyumluluğu
    EksikUrunAdi,
    EksikMarka,
    IcKoliEksikUrunAdi,

    EksikBarkod,
    GecersizBarkodFormati,

    EksikGrossAgirlik,
    GecersizGrossAgirlik,
    EksikNetAgirlik,
    NetGrossUyumsuzu,

    EksikUzunluk,
    EksikGenislik,
    EksikYukseklik,
    GecersizBoyut,

    EksikUom,
    YanlisUomKategorisi,

    EksikMensei,
    EksikBBSuresi,

    // Ambalaj (PackageDefinition) — CT uyumluluğu
    EksikIcMiktar,
    EksikIcUzunluk,
    EksikIcAgirlik,
    EksikDisUzunluk,

    // Etiket kalitesi
    EksikUrunCinsi,
    EksikIcIcerik,
    StandartIcKoliBelirsiz,

    // Barkod kayıtları (ProductBarcode) — barkod verisi denetimi
    CopDeger,
    BosluklıBarkod,
    UyusmazlikAmac,
    AynıKaydaMukerrer,
    YanlisKontrolHane,
    AmbalajTanimiEksik,
    KoliyeUrunBağıEksik,
}

/// Bulgunun bulunduğu kayıt + hangi alan eksik olarak sınıflandırıldı.
public sealed record Gs1Bulgu(
    Gs1BulguTuru Tur,
    Gs1Siddet Siddet,
    string Kaynak,             // "Product" | "PackageDefinition"
    string Tablo,              // "products" | "package_definitions"
    int KayitId,
    string Alan,
    string? KayitKodu,
    string? KayitAdi,
    string? MevcutDeger,
    string? OnerilenDeger,
    string Aciklama,
    bool OtomatikOnarilabilir)
{
    /// <summary>
    /// The key omits severity and values, so two findings of the same type on the same table,
    /// record and field share one key; repair matching relies on this tuple only.
    /// </summary>
    public Gs1BulguAnahtari Anahtar => new(Tur, Tablo, KayitId, Alan);
}

public enum Gs1Siddet
{
    Kritik,   // Etiket basmayı engeller — ürün yayınlanmamalı
    Uyari,    // Sınır/eksik alan, operatör fark edebilir
}

/// <summary>
/// Denetim sonucu. Bulgular listesi + özet sayıları.
/// </summary>
public sealed class Gs1DenetimRaporu
{
    public List<Gs1Bulgu> Bulgular { get; init; } = [];

    /// <summary>
    /// TaranaKayitSayisi and TemizKayitSayisi are set by the producer and are not derived from
    /// Bulgular, so they can disagree with the finding counts.
    /// </summary>
    public int TaranaKayitSayisi { get; init; }
    public int TemizKayitSayisi { get; init; }

    /// <summary>
    /// A non-null message marks a failed check; Bulgular may then be empty without meaning the data
    /// is clean.
    /// </summary>
    public string? HataMesaji { get; init; }

    /// <summary>
    /// These counts are recomputed from Bulgular on every read; adding to the list after the report
    /// is built changes them.
    /// </summary>
    public int KritikSayisi => Bulgular.Count(b => b.Siddet == Gs1Siddet.Kritik);
    public int UyariSayisi => Bulgular.Count(b => b.Siddet == Gs1Siddet.Uyari);
    /// <summary>
    /// A finding can be Kritik and auto-repairable at once, so this count overlaps the severity
    /// counts.
    /// </summary>
    public int OtomatikOnarilabilirSayisi => Bulgular.Count(b => b.OtomatikOnarilabilir);
}

/// <summary>
/// Onarım sonucu — hangi alan, neden, eski değer, yeni değer kaydı.
/// </summary>
public sealed record Gs1OnarimSatiri(
    Gs1BulguTuru Tur,
    string Tablo,
    int KayitId,
    string Alan,
    string? EskiDeger,
    string? YeniDeger,
    string Gerekce,
    bool Basarili,
    string? Hata);

public sealed class Gs1OnarimRaporu
{
    public List<Gs1OnarimSatiri> Satirlar { get; init; } = [];

    /// <summary>
    /// Every repair row counts once as repaired or skipped, so Onarilan plus Atlanan always equals
    /// the row count, including dry runs.
    /// </summary>
    public int Onarilan => Satirlar.Count(s => s.Basarili);
    public int Atlanan => Satirlar.Count(s => !s.Basarili);

    /// <summary>
    /// When true, rows describe what would change and the database is left untouched.
    /// </summary>
    public bool KuruCalisma { get; init; }

    public string? HataMesaji { get; init; }
}

/// <summary>
/// Perakende dürüstlük ödevi — SONUC_URUNU kodlarına ürün (packages.products)
/// öneri satırları + operatörün kabul ettiği isim hizalamaları için denetim izi.
/// </summary>
public sealed record SonucUrunuOneriSatiri(
    int PackageDefinitionId,
    string UrunKodu,
    string UrunAdi,          // operatörün export'ta girdiği (eksik olabilir)
    string AmbalajKodu,
    string AdayKodu,         // öneri listesinden
    string AdayAdi,          // öneri listesinden (kod→isim haritası)
    double AdBenzerligi,     // 0.0-1.0
    bool Uygulandi,          // operatör kabul etti + mevcut değer boş
    string? Atlama);         // Uygulandi=false nedeni
