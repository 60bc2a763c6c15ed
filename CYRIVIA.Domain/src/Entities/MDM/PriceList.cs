using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// A header for a set of prices; the lines are in Items, and Priority and IsDefault decide which
/// list is chosen.
/// </summary>
public class PriceList : AuditableEntity
{
    /// <summary>
    /// Declared with null!, so Code and Name must be assigned before saving; no length limit is
    /// declared on them.
    /// </summary>
    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;

    /// <summary>
    /// Optional free-text description.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Fiyat listesi tipi: Satis / Alis / Iskonto / Promosyon.
    /// </summary>
    public PriceListType ListType { get; set; } = PriceListType.Satis;

    /// <summary>
    /// Fiyat listesinin sahibi olan cari hesap.
    /// NULL ise genel (paylasilan) liste, musteriye atanabilir.
    /// </summary>
    public int? CustomerOwnerId { get; set; }

    /// <summary>
    /// Fiyat listesinin para birimi.
    /// </summary>
    public int CurrencyId { get; set; }

    /// <summary>
    /// Listenin gecerlilik baslangic tarihi.
    /// </summary>
    public DateTime EffectiveDate { get; set; }

    /// <summary>
    /// Listenin gecerlilik bitis tarihi (opsiyonel, surekli gecerli olabilir).
    /// </summary>
    public DateTime? ExpiryDate { get; set; }

    /// <summary>
    /// Varsayilan fiyat listesi mi? Bir musteriye atanmamissa bu liste kullanilir.
    /// </summary>
    public bool IsDefault { get; set; }

    /// <summary>
    /// Oncelik sirasi (dusuk deger = yuksek oncelik).
    /// </summary>
    public int Priority { get; set; } = 100;

    /// <summary>
    /// Fiyat listesinin bagli oldugu musteri tipi.
    /// Null ise tum musteri tipleri icin gecerli.
    /// </summary>
    public string? CustomerTypeFilter { get; set; }

    /// <summary>
    /// Liste fiyatlari KDV dahil mi? true ise tüm fiyatlar KDV dahil hesaplanir.
    /// </summary>
    public bool IsTaxInclusive { get; set; }

    // Navigation properties
    public virtual ICollection<PriceListItem> Items { get; set; } = new List<PriceListItem>();
    /// <summary>
    /// Navigation for CurrencyId; the lines fall back to this currency when their own is null.
    /// </summary>
    public virtual Currency? Currency { get; set; }
    /// <summary>
    /// Null when the list is a general, shared list.
    /// </summary>
    public virtual BusinessPartner? CustomerOwner { get; set; }
    /// <summary>
    /// The history is reachable both from the list and from each line, because PriceListId is
    /// denormalised.
    /// </summary>
    public virtual ICollection<PriceListItemHistory> PriceHistories { get; set; } = new List<PriceListItemHistory>();
    /// <summary>
    /// The customers this list is assigned to, separate from the single owning customer.
    /// </summary>
    public virtual ICollection<BusinessPartner> Customers { get; set; } = new List<BusinessPartner>();
}
