/*
 * Holds one barcode prefix row for display, copied from a domain BarcodePrefix entity. Derived
 * read-only properties build status, capacity and prefix text from the stored fields. The entity
 * constructor does not fill the slot counts.
 */
namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>
/// Barkod ön ek listesi UI modeli.
/// </summary>
public class BarcodePrefixListItem
{
    public int Id { get; set; }
    public string PrefixCode { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// This default stays only when the parameterless constructor is used; the entity constructor
    /// overwrites it.
    /// </summary>
    public string CountryCode { get; set; } = "869";
    public string? Notes { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedDate { get; set; }

    /// <summary>Bu prefix'e atanmış ve aktif marka sayısı.</summary>
    public int BrandCount { get; set; }

    /// <summary>Bu prefix'e atanmış ve aktif markaların adları (virgülle ayrılmış). Boş ise atama yok.</summary>
    public string AssignedBrands { get; set; } = string.Empty;

    /// <summary>Örnek tam barkod (ülke kodu + prefix + XXXXX + check)</summary>
    public string SampleBarcode { get; set; } = string.Empty;

    public int KullanilanSlot { get; set; }
    public int ToplamSlot { get; set; }

    /// <summary>
    /// Clamped at zero, so 120 used of 100 gives 0.
    /// </summary>
    public int KalanSlot => Math.Max(0, ToplamSlot - KullanilanSlot);
    /// <summary>
    /// A zero total yields 0 instead of dividing by zero; 25 of 200 gives 12.5.
    /// </summary>
    public double DolulukYuzdesi => ToplamSlot > 0 ? (double)KullanilanSlot * 100.0 / ToplamSlot : 0;
    public bool KapasiteVar => ToplamSlot > 0;
    public string DolulukMetni => KapasiteVar ? $"{KullanilanSlot:N0} / {ToplamSlot:N0}" : "—";

    public string StatusText => IsActive ? "Aktif" : "Pasif";
    public string FullPrefix => CountryCode + PrefixCode;

    public BarcodePrefixListItem() { }

    public BarcodePrefixListItem(Domain.Entities.MDM.BarcodePrefix prefix)
    {
        Id = prefix.Id;
        PrefixCode = prefix.PrefixCode;
        Description = prefix.Description;
        CountryCode = prefix.CountryCode;
        Notes = prefix.Notes;
        IsActive = prefix.IsActive;
        CreatedDate = prefix.CreatedDate;
        // Only configs both active and not deleted count; a null collection gives 0.
        BrandCount = prefix.BrandBarcodeConfigs?.Count(c => c.IsActive && !c.IsDeleted) ?? 0;
        // A brand without a name shows as "?"; a null collection joins to an empty string.
        AssignedBrands = string.Join(", ", prefix.BrandBarcodeConfigs?
            .Where(c => c.IsActive && !c.IsDeleted)
            .Select(c => c.Brand?.BrandName ?? "?") ?? Array.Empty<string>());
        // Runs after CountryCode is assigned, so "869" plus "1234" gives "8691234XXXXX-C".
        SampleBarcode = CountryCode + PrefixCode + "XXXXX-C";
    }
}
