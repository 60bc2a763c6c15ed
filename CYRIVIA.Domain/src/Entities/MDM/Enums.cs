/*
 * Master data enums grouped by region: packaging levels, barcode and label kinds, e-document types
 * and invoice scenarios, allergen content, and barcode allocation settings. Several enums add
 * alias members sharing an existing number, and two are backed by short instead of int.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.MDM;

#region Product & Packaging Enums

/// <summary>
/// Paketleme seviyeleri - Ambalaj hiyerarşisi
/// </summary>
public enum PackagingLevel
{
    /// <summary>
    /// Levels rise in size from a single piece (1) to a pallet (4), so comparing numbers orders the
    /// packaging hierarchy.
    /// </summary>
    [Description("Adet")]
    Piece = 1,

    [Description("Ic Paket")]
    InnerPack = 2,

    [Description("Koli")]
    Case = 3,

    [Description("Palet")]
    Pallet = 4
}

/// <summary>
/// Barkod tipleri
/// </summary>
public enum BarcodeType
{
    [Description("EAN-13")]
    EAN13 = 1,
    [Description("EAN-8")]
    EAN8 = 2,
    [Description("ITF-14 (Koli)")]
    ITF14 = 3,
    [Description("SSCC (Palet)")]
    SSCC = 4,
    [Description("GS1-128")]
    GS1128 = 5,
    [Description("QR Code")]
    QRCode = 6,
    [Description("Data Matrix")]
    DataMatrix = 7
}

/// <summary>
/// Etiket tipi
/// </summary>
public enum LabelType
{
    [Description("Ürün Etiketi")]
    Product = 1,
    [Description("Koli Etiketi")]
    Case = 2,
    [Description("Palet Etiketi")]
    Pallet = 3,
    [Description("Raf Etiketi")]
    Shelf = 4,
    [Description("Fiyat Etiketi")]
    Price = 5,
    [Description("Sevkiyat Etiketi")]
    Shipping = 6
}

#endregion

#region e-Document Enums

/// <summary>
/// E-Belge tipi
/// </summary>
public enum EDocumentType
{
    EInvoice = 1,           // e-Fatura
    EDespatch = 2,          // e-İrsaliye
    EArchive = 3,           // e-Arşiv
    EProducerReceipt = 4,   // e-Müstahsil
    ESelfEmploymentReceipt = 5 // Serbest Meslek Makbuzu
}

/// <summary>
/// E-Fatura senaryosu
/// </summary>
public enum EInvoiceScenario
{
    [Description("Ticari Fatura (TICARIFATURA)")]
    Commercial = 1,
    [Description("Temel Fatura (TEMELFATURA)")]
    Basic = 2,
    [Description("İhracat Faturası (IHRACAT)")]
    Export = 3,
    [Description("Yolcu Beraberi (YOLCUBERABERI)")]
    PassengerAccompanied = 4,
    [Description("e-Arşiv Fatura")]
    EArchive = 5,
    /// <summary>
    /// Every member from here on is an alias: Exports and Ihracat both equal Export (3), and each
    /// Turkish name equals its English counterpart, so either spelling parses to the same value and
    /// a switch may list only one name of each pair.
    /// </summary>
    Exports = Export,
    Ticari = Commercial,
    Temel = Basic,
    Ihracat = Export,
    YolcuBeraberi = PassengerAccompanied,
    EArsiv = EArchive,
}

#endregion

#region Allergen Enums

/// <summary>
/// Alerjen içerik tipi
/// </summary>
public enum AllergenContentType
{
    Contains = 1,   // İçerir
    MayContain = 2, // İçerebilir (çapraz bulaşma riski)
    Free = 3        // İçermez
}

#endregion

#region Barcode allocation

/// <summary>
/// Backed by short, so it stores in two bytes; Manuel is 0 and is the value of an unset field.
/// </summary>
public enum BarcodeOwnerKind : short
{
    [Description("Elle")]          Manuel           = 0,
    [Description("Ambalaj Senkronu")] AmbalajSenkronu = 1,
    [Description("Göç")]           Goc              = 2
}

/// <summary>
/// Also short-backed but numbered from 1, so a zero value is none of the three modes.
/// </summary>
public enum BarcodeAllocationMode : short
{
    [Description("Boşluk Doldur")]    GapFill = 1,
    [Description("Sıradan Devam")]    Monotonic = 2,
    [Description("Eski Desen (Çeşit No)")] LegacyProductCode = 3
}

public enum BarcodePurpose
{
    [Description("Ürün Barkodu")]        Product    = 1,
    [Description("Koli Barkodu")]        Case       = 2,
    [Description("OPP Barkodu")]         OPP        = 3,
    [Description("Promosyon Barkodu")]   Promotional = 4,
    [Description("Ic Paket Barkodu")]    InnerPack  = 5
}

/// <summary>
/// No Description attributes; VKN is 1 and TCKN is 2, so zero is undefined.
/// </summary>
public enum IdentificationType
{
    VKN  = 1,
    TCKN = 2
}

#endregion
