using System.ComponentModel.DataAnnotations;

namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// One entry per change to a line's unit price; the old and new prices are kept so the price at an
/// earlier time can be rebuilt.
/// </summary>
public class PriceListItemHistory : BaseEntity
{
    /// <summary>Bagli oldugu liste kalemi.</summary>
    public int PriceListItemId { get; set; }

    /// <summary>Denormalized alan: sorgu performansi icin.</summary>
    public int PriceListId { get; set; }

    /// <summary>Denormalized alan: sorgu performansi icin.</summary>
    public int ProductId { get; set; }

    /// <summary>Eski fiyat.</summary>
    public decimal OldUnitPrice { get; set; }

    /// <summary>Yeni fiyat.</summary>
    public decimal NewUnitPrice { get; set; }

    /// <summary>Değişikliği yapan kullanici (opsiyonel).</summary>
    public int? ChangedByUserId { get; set; }

    /// <summary>Serbest metin açıklama: neden değiştirildi.</summary>
    public string? ChangeNote { get; set; }

    /// <summary>Fiyat değişikliğinin tarihi.</summary>
    public DateTime ChangeDate { get; set; } = DateTime.UtcNow;

    // Navigation
    public virtual PriceListItem? PriceListItem { get; set; }
    /// <summary>
    /// Denormalised navigations; they must match the values on PriceListItem.
    /// </summary>
    public virtual PriceList? PriceList { get; set; }
    /// <summary>
    /// Navigation for the denormalised ProductId.
    /// </summary>
    public virtual Product? Product { get; set; }
}
