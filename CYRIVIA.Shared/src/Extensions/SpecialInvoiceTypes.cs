/*
 * Codes, accounting account strings and arithmetic for special invoice types: sales,
 * export-registered, withholding and returns. The type predicates compare the whole string
 * ordinally, ignoring case, without trimming. PayableAmount uses them to pick a formula, and uses
 * WithheldTax for the withholding case. The account helpers build "header-rate" strings from a VAT
 * rate.
 */
using System.Collections.Generic;

namespace CYRIVIA.Shared.Extensions;

/// <summary>
/// İade, tevkifat ve ihraç kayıtlı faturalara özel muhasebe/UBL sabitleri
/// ve hesaplamaları.
/// </summary>
public static class SpecialInvoiceTypes
{
    /// <summary>
    /// Type codes in uppercase; the Is* checks below accept any casing of these exact strings.
    /// </summary>
    public const string Satis = "SATIS";
    public const string IhracKayitli = "IHRACKAYITLI";
    public const string Tevkifat = "TEVKIFAT";
    public const string Iade = "IADE";
    /// <summary>Yalnızca fatura tipi filtresinde seçilen ihracat seçeneği;
    /// faturanın kendi tipi değildir.</summary>
    public const string ExportFilterSentinel = "IHRACAT";
    /// <summary>
    /// Exemption code, exemption text and invoice note kept together for the IHRACKAYITLI case.
    /// </summary>
    public const string IhracKayitliExemptionCode = "701";
    public const string IhracKayitliExemptionText = "İhraç Kayıtlı Satış";
    public const string IhracKayitliNote = "3065 sayılı Katma Değer Vergisi Kanununun (11/1-c) maddesi hükümlerine göre, ihraç edilmek şartıyla teslim edildiğinden Katma Değer Vergisi tahsil edilmemiştir.";

    /// <summary>
    /// Account code strings exposed as-is; nothing in this class combines them.
    /// </summary>
    public const string TecilEdilecekKdvAccount = "192-001";
    public const string TevkifatliKdvHeaderAccount = "391-011";

    /// <summary>Satış iade faturası KDV'sinin üst hesabı; alt hesap olarak KDV oranı eklenir.</summary>
    public const string SalesReturnVatHeaderAccount = "191-053";

    /// <summary>
    /// The rate is rounded to an integer and zero-padded to four digits: 20 gives "391-011-0020".
    /// Math.Round defaults to banker's rounding, so 18.5 gives 18.
    /// </summary>
    public static string TevkifatliKdvAccount(decimal kdvRate)
        => TevkifatliKdvHeaderAccount + "-" + ((int)Math.Round(kdvRate)).ToString("0000");

    public const string PurchaseReturnVatHeaderAccount = "391-046";

    /// <summary>Satış iade faturasının KDV hesabı (191-053-{oran}).</summary>
    public static string SalesReturnVatAccount(decimal kdvRate)
        => SalesReturnVatHeaderAccount + "-" + ((int)Math.Round(kdvRate)).ToString("0000");
    /// <summary>
    /// Same pattern on the purchase-return header: 10 gives "391-046-0010".
    /// </summary>
    public static string PurchaseReturnVatAccount(decimal kdvRate)
        => PurchaseReturnVatHeaderAccount + "-" + ((int)Math.Round(kdvRate)).ToString("0000");

    /// <summary>
    /// Ordinal, case-insensitive, whole-string comparison; null never matches.
    /// </summary>
    public static bool IsIhracKayitli(string? invoiceTypeCode)
        => string.Equals(invoiceTypeCode, IhracKayitli, StringComparison.OrdinalIgnoreCase);

    public static bool IsTevkifat(string? invoiceTypeCode)
        => string.Equals(invoiceTypeCode, Tevkifat, StringComparison.OrdinalIgnoreCase);

    public static bool IsReturn(string? invoiceTypeCode)
        => string.Equals(invoiceTypeCode, Iade, StringComparison.OrdinalIgnoreCase);

    /// <summary>Vade/ödeme tarihi yalnız normal satış (SATIS) faturalarında taşınır.</summary>
    public static bool CarriesPaymentDueDate(string? typeCode)
        => string.Equals(typeCode, Satis, StringComparison.OrdinalIgnoreCase);

    /// <summary>Tevkifat oranı yüzde biçiminde: %20=2/10, %30=3/10 ... %100=10/10.</summary>
    public static readonly IReadOnlyList<(decimal Rate, string Name)> WithholdingRates = new[]
    {
        (20m,"2/10"),(30m,"3/10"),(40m,"4/10"),(50m,"5/10"),(70m,"7/10"),(90m,"9/10"),(100m,"10/10")
    };

    /// <summary>GİB tevkifat kod listesi (601-625).</summary>
    public static readonly IReadOnlyList<(string Code, string Description)> WithholdingCodes = new[]
    {
        ("601","Yapım işleri ile bu işlerle birlikte ifa edilen mühendislik-mimarlık ve etüt-proje hizmetleri"),
        ("602","Etüt, plan-proje, danışmanlık, denetim ve benzeri hizmetler"),
        ("603","Makine, teçhizat, demirbaş ve taşıtlara ait tadil, bakım ve onarım hizmetleri"),
        ("604","Yemek servis hizmeti"),
        ("605","Organizasyon hizmeti"),
        ("606","İşgücü temin hizmeti"),
        ("607","Özel güvenlik hizmeti"),
        ("608","Yapı denetim hizmeti"),
        ("609","Fason olarak yaptırılan tekstil ve konfeksiyon işleri"),
        ("610","Turistik mağazalara verilen müşteri bulma/götürme hizmeti"),
        ("611","Spor kulüplerinin yayın, reklâm ve isim hakkı gelirlerine konu işlemleri"),
        ("612","Temizlik hizmeti"),
        ("613","Çevre ve bahçe bakım hizmetleri"),
        ("614","Servis taşımacılığı hizmeti"),
        ("615","Her türlü baskı ve basım hizmeti"),
        ("616","Diğer hizmetler"),
        ("617","Hurda metalden elde edilen külçe teslimleri"),
        ("618","Bakır, çinko, alüminyum ve kurşun ürünlerinin teslimi"),
        ("619","İstisnadan vazgeçenlerin hurda ve atık teslimi"),
        ("620","Metal, plastik, lastik, kauçuk, kâğıt, cam hurda ve atıklardan elde edilen hammadde teslimi"),
        ("621","Pamuk, tiftik, yün ve yapağı ile ham post ve deri teslimleri"),
        ("622","Ağaç ve orman ürünleri teslimi"),
        ("623","Yük taşımacılığı hizmeti"),
        ("624","Ticari reklam hizmetleri"),
        ("625","Diğer teslimler"),
    };

    /// <summary>Hesaplanan KDV'den tevkifat oranı (yüzde, en çok 100) kadar kesilen tutar.</summary>
    public static decimal WithheldTax(decimal calculatedVat, decimal withholdingRate)
    {
        // No withholding on zero or negative VAT, or on a zero or negative rate.
        if (calculatedVat <= 0 || withholdingRate <= 0) return 0;
        // Rates above 100 percent are clamped, so at most the full VAT is withheld.
        var rate = withholdingRate > 100m ? 100m : withholdingRate;
        // Example: VAT 180.05 at 30 percent is 54.015, rounded away from zero to 54.02.
        return Math.Round(calculatedVat * rate / 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Ödenecek tutar: ihraç kayıtlıda KDV hariç toplam, tevkifatta kesilen
    /// KDV düşülmüş toplam, diğer tiplerde fatura toplamı.</summary>
    public static decimal PayableAmount(string? invoiceTypeCode, decimal totalAmount, decimal taxAmount, decimal? withholdingRate)
    {
        // Example: total 1200 with tax 200 gives 1000, because VAT is not collected on this type.
        if (IsIhracKayitli(invoiceTypeCode)) return totalAmount - taxAmount;
        // Example: total 1200, tax 200, rate 50 withholds 100 and gives 1100. A null rate becomes
        // 0, so the whole total is payable.
        if (IsTevkifat(invoiceTypeCode)) return totalAmount - WithheldTax(taxAmount, withholdingRate ?? 0);
        return totalAmount;
    }
}
