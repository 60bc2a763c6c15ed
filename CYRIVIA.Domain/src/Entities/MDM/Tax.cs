using System.ComponentModel.DataAnnotations;

namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// KDV (Katma Deger Vergisi) oranlari.
/// </summary>
public class Tax : BaseEntity
{
    /// <summary>
    /// Vergi kodu (ornek: KDV, KDV8, ZR).
    /// </summary>
    public string TaxCode { get; set; } = null!;

    /// <summary>
    /// Vergi adi (ornek: KDV - %18 Temel Gida).
    /// </summary>
    public string TaxName { get; set; } = null!;

    /// <summary>
    /// Vergi turu: KDV, OTV, SGK.
    /// </summary>
    public string TaxType { get; set; } = "KDV";

    /// <summary>
    /// Vergi orani (yuzde olarak, ornek: 18, 8, 1).
    /// </summary>
    public decimal Rate { get; set; }

    /// <summary>
    /// Aciklama.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Varsayilan olarak kullanilacak vergi mi?
    /// </summary>
    public bool IsDefault { get; set; }

    /// <summary>
    /// Satis faturaları için Hesap kodu Tax Ödemesi
    /// </summary>
    public string? SalesTaxAccountCode { get; set; }

    /// <summary>
    /// Alis faturaları için Hesap kodu Tax Ödemesi
    /// </summary>
    public string? PurchaseTaxAccountCode { get; set; }

    /// <summary>
    /// Tax Taşıma Hesap kodu (TaxMatch)
    /// </summary>
    public string? CarryForwardAccountCode { get; set; }

    /// <summary>
    /// Satis Hasılatı Hesap kodu (TaxSales)
    /// </summary>
    public string? SalesRevenueAccountCode { get; set; }

    /// <summary>
    /// Bu vergi oranini kullanan urunler.
    /// </summary>
    public virtual ICollection<Product> Products { get; set; } = new List<Product>();
}
