using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// A single product price within a list; nullable fields fall back to values on the list or the
/// product.
/// </summary>
public class PriceListItem : BaseEntity
{
    /// <summary>
    /// Bagli oldugu fiyat listesi.
    /// </summary>
    public int PriceListId { get; set; }

    /// <summary>
    /// Fiyatlandirilan urun.
    /// </summary>
    public int ProductId { get; set; }

    /// <summary>
    /// Urun icin belirlenen birim fiyat.
    /// </summary>
    public decimal UnitPrice { get; set; }

    /// <summary>
    /// Minimum miktar siniri (bu fiyat uygulanmak icin gereken min adet).
    /// NULL ise sinir yok.
    /// </summary>
    public decimal? MinQuantity { get; set; }

    /// <summary>
    /// Maksimum miktar siniri.
    /// NULL ise sinir yok.
    /// </summary>
    public decimal? MaxQuantity { get; set; }

    /// <summary>
    /// Bu satir icin bireysel gecerlilik baslangic tarihi (opsiyonel).
    /// </summary>
    public DateTime? EffectiveDate { get; set; }

    /// <summary>
    /// Bu satir icin bireysel gecerlilik bitis tarihi (opsiyonel).
    /// </summary>
    public DateTime? ExpiryDate { get; set; }

    /// <summary>
    /// Bu satir icin para birimi (NULL ise PriceList.CurrencyId kullanilir).
    /// </summary>
    public int? CurrencyId { get; set; }

    /// <summary>
    /// KDV orani referansi (NULL ise urunun varsayilan KDV orani kullanilir).
    /// </summary>
    public int? TaxId { get; set; }

    /// <summary>
    /// KDV tutari (Net fiyat ile KDV haric fiyat arasindaki fark).
    /// </summary>
    [NotMapped]
    public decimal KdvTutar => Math.Round(UnitPrice * TaxRate / 100m, 2);

    /// <summary>
    /// KDV dahil fiyat.
    /// </summary>
    [NotMapped]
    public decimal KdvDahilFiyat { get; set; }

    /// <summary>
    /// KDV orani navigation.
    /// </summary>
    [NotMapped]
    public decimal TaxRate => Tax?.Rate ?? Product?.Tax?.Rate ?? 0;

    // Navigation properties
    public virtual PriceList? PriceList { get; set; }
    /// <summary>
    /// Navigation for ProductId; it may be null if it was not loaded.
    /// </summary>
    public virtual Product? Product { get; set; }
    /// <summary>
    /// Null means the line uses PriceList.CurrencyId.
    /// </summary>
    public virtual Currency? Currency { get; set; }
    /// <summary>
    /// Without a loaded Tax, TaxRate falls back to the loaded Product's Tax, and without either it
    /// is 0, as is KdvTutar; for example UnitPrice 100 with Rate 18 gives 18.00.
    /// </summary>
    public virtual Tax? Tax { get; set; }
    /// <summary>
    /// The price-change records for this line.
    /// </summary>
    public virtual ICollection<PriceListItemHistory> PriceHistories { get; set; } = new List<PriceListItemHistory>();
}
