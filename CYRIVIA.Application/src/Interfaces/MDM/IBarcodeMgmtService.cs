/*
 * Declares immutable records for barcode management contracts: a preview row with slot usage
 * figures, an operation outcome with factory helpers, ownership details and an alignment request
 * whose KuruCalisma flag defaults to true.
 */
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Application.Interfaces.MDM;

// === Ortak sonuc kayitlari ===

/// <summary>Onizleme icin tek bir barkod satiri. Kaydedilmez, yalnizca gosterilir.</summary>
public sealed record BarcodePreview(
    bool Basarili, string? Barkod, int? Sira,
    string MarkaAdi, string TamOnek, int KullanilanSlot, int ToplamSlot,
    string? HataMesaji)
{
    /// <summary>
    /// Clamped at zero, so overfilled usage such as 12 of 10 slots gives 0 rather than -2.
    /// </summary>
    public int KalanSlot => Math.Max(0, ToplamSlot - KullanilanSlot);
    /// <summary>
    /// 100.0 forces floating division, so 3 of 12 gives 25.0; a zero total returns 0 instead of
    /// dividing by zero.
    /// </summary>
    public double DolulukYuzdesi => ToplamSlot > 0 ? (KullanilanSlot * 100.0 / ToplamSlot) : 0;
}

/// <summary>Yazma/atama gibi atomik islemlerin sonucu.</summary>
public sealed record BarcodeIslemSonucu(bool Basarili, string? Mesaj = null)
{
    public static BarcodeIslemSonucu Ok(string? mesaj = null) => new(true, mesaj);
    /// <summary>
    /// Unlike Ok, a failure must carry a message.
    /// </summary>
    public static BarcodeIslemSonucu Hata(string mesaj) => new(false, mesaj);
}

/// <summary>Barkodun sahiplik bilgisi.</summary>
public sealed record BarcodeSahiplik(
    string Barkod, int? ProductId, string? UrunKodu, string UrunAdi,
    string Kaynak,
    string Durum,
    string Tur,
    short? IndicatorDigit, PackagingLevel? Seviye);

// === Hizalama istegi ===

public sealed record BarcodeHizalamaIstegi(
    bool KuruCalisma = true, int? ConfigId = null, bool GeriAlmayaIzinVer = false);
