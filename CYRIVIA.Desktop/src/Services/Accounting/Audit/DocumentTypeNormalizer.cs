/*
 * Raw document-type codes are mapped to BelgeAilesi families through a case-insensitive lookup
 * table. Coz trims the input and looks it up. AyniAile compares two codes by family, and the Ad
 * overloads turn a family or a raw code into a Turkish display name. Codes that are not in the
 * table resolve to Bilinmeyen.
 */
using System.Collections.Generic;

namespace CYRIVIA.Desktop.Services.Accounting.Audit;

/// <summary>
/// Ham belge tipi kodlarının belge ailelerine normalizasyon tablosu; aile
/// karşılaştırması <see cref="AyniAile"/> / <see cref="Coz"/> üzerinden yapılır.
/// </summary>
public static class DocumentTypeNormalizer
{
    /// <summary>
    /// OrdinalIgnoreCase lets "efatura" and "EFATURA" resolve alike. Several codes share one
    /// family, for example SALES_INVOICE, EINVOICE and SATIS. No key maps to Diger.
    /// </summary>
    private static readonly Dictionary<string, BelgeAilesi> Harita = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SALES_INVOICE"] = BelgeAilesi.SatisFaturasi,
        ["EINVOICE"] = BelgeAilesi.SatisFaturasi,
        ["EFATURA"] = BelgeAilesi.SatisFaturasi,
        ["INVOICE"] = BelgeAilesi.SatisFaturasi,
        ["SATIS"] = BelgeAilesi.SatisFaturasi,

        ["SALES_RETURN"] = BelgeAilesi.SatisIadesi,
        ["RETURN"] = BelgeAilesi.SatisIadesi,
        ["RETURN_DIFF"] = BelgeAilesi.SatisIadesi,

        ["PURCHASE_INVOICE"] = BelgeAilesi.AlisFaturasi,
        ["EINVOICE_PURCHASE"] = BelgeAilesi.AlisFaturasi,
        ["ALIS"] = BelgeAilesi.AlisFaturasi,

        ["PURCHASE_RETURN"] = BelgeAilesi.AlisIadesi,

        ["PAYMENT_RECEIPT"] = BelgeAilesi.Tahsilat,
        ["RECEIPT"] = BelgeAilesi.Tahsilat,
        ["CUSTOMER_PAYMENT"] = BelgeAilesi.Tahsilat,

        ["SUPPLIER_PAYMENT"] = BelgeAilesi.Tediye,
        ["PAYMENT"] = BelgeAilesi.Tediye,

        ["EXPENSE_VOUCHER"] = BelgeAilesi.GiderFisi,
        ["EXPENSE"] = BelgeAilesi.GiderFisi,
        ["EXPENSE_DIFF"] = BelgeAilesi.GiderFisi,

        ["CHECK"] = BelgeAilesi.Cek,
        ["CHECK_RETURNED"] = BelgeAilesi.Cek,
        ["CHECK_CANCELLED"] = BelgeAilesi.Cek,

        ["NOTE"] = BelgeAilesi.Senet,
        ["PROMISSORY_NOTE"] = BelgeAilesi.Senet,

        ["TRANSFER"] = BelgeAilesi.Virman,
        ["OPENING"] = BelgeAilesi.Acilis,
        ["OPENING_BALANCE"] = BelgeAilesi.Acilis,
        ["FX_DIFF"] = BelgeAilesi.KurFarki,
    };

    public static BelgeAilesi Coz(string? documentType)
    {
        // Null becomes empty, and trimming lets " CHECK " match the CHECK key.
        var tip = (documentType ?? string.Empty).Trim();
        if (tip.Length == 0)
            return BelgeAilesi.Bilinmeyen;
        // A code missing from the table yields Bilinmeyen and is never reported as an error.
        return Harita.TryGetValue(tip, out var aile) ? aile : BelgeAilesi.Bilinmeyen;
    }

    public static bool AyniAile(string? a, string? b)
    {
        var aileA = Coz(a);
        // Unknown codes never count as the same family. AyniAile("FOO", "BAR") is false even
        // though both resolve to Bilinmeyen, while AyniAile("EINVOICE", "satis") is true.
        return aileA != BelgeAilesi.Bilinmeyen && aileA == Coz(b);
    }

    /// <summary>
    /// Aile için okunabilir Türkçe ad.
    /// </summary>
    public static string Ad(BelgeAilesi aile) => aile switch
    {
        BelgeAilesi.SatisFaturasi => "Satış Faturası",
        BelgeAilesi.SatisIadesi => "Satış İadesi",
        BelgeAilesi.AlisFaturasi => "Alış Faturası",
        BelgeAilesi.AlisIadesi => "Alış İadesi",
        BelgeAilesi.Tahsilat => "Tahsilat",
        BelgeAilesi.Tediye => "Tediye",
        BelgeAilesi.GiderFisi => "Gider Fişi",
        BelgeAilesi.Cek => "Çek",
        BelgeAilesi.Senet => "Senet",
        BelgeAilesi.Virman => "Virman",
        BelgeAilesi.Acilis => "Açılış/Devir",
        BelgeAilesi.KurFarki => "Kur Farkı",
        BelgeAilesi.Diger => "Diğer",
        _ => "Bilinmeyen",
    };

    /// <summary>
    /// Bilinmeyen aile (<see cref="BelgeAilesi.Bilinmeyen"/>) için ham gelen
    /// metni döndürür; boş/null için "Bilinmeyen".
    /// </summary>
    public static string Ad(string? documentType)
    {
        // Known codes get the family name, so "receipt" returns "Tahsilat".
        var aile = Coz(documentType);
        if (aile != BelgeAilesi.Bilinmeyen)
            return Ad(aile);
        // Unknown codes echo back trimmed, so "XYZ " returns "XYZ". Null, empty or whitespace-only
        // input returns "Bilinmeyen".
        return string.IsNullOrWhiteSpace(documentType) ? "Bilinmeyen" : documentType.Trim();
    }
}
